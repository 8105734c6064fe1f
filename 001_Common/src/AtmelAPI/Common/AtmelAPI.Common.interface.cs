/*
 * Defines the physical interface choice; SWD is its only member.
 */
using System.ComponentModel;

namespace AtmelAPI.Common
{
    public enum Interface
    {
        [Description("SWD")]
        SWD = 0,
    }
}
