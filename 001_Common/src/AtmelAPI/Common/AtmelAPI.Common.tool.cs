/*
 * Defines the programmer tool choice; SAMICE, labelled samice, is its only member.
 */
using System.ComponentModel;

namespace AtmelAPI.Common
{
    public enum Tool
    {
        [Description("samice")]
        SAMICE = 0,
    }
}
