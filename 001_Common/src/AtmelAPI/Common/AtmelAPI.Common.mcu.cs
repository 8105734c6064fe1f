/*
 * Lists the target device choices passed to every operation. Each member carries a Description
 * string identical to its own name.
 */
using System.ComponentModel;

namespace AtmelAPI.Common
{
    public enum ChipType
    {
        [Description("ATSAME54P20A")]
        ATSAME54P20A = 0,
        [Description("ATSAME54P19A")]
        ATSAME54P19A = 1,
        [Description("ATSAMD51J18A")]
        ATSAMD51J18A = 2,
        [Description("ATSAME51J18A")]
        ATSAME51J18A = 3,
        [Description("ATSAMD51J19A")]
        ATSAMD51J19A = 4,
        [Description("ATSAMC21N18A")]
        ATSAMC21N18A = 5,
    }   
}
