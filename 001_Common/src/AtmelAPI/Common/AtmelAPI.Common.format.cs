/*
 * Lists the image file formats for writes, labelled bin and hex.
 */
using System.ComponentModel;

namespace AtmelAPI.Common
{
    public enum Format
    {
        [Description("bin")]
        BIN = 0,
        [Description("hex")]
        Hex = 1
    }
}
