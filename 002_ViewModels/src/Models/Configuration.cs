/*
 * Build configurations, each with a Description attribute giving its display text.
 */
using System.ComponentModel;

namespace TelteVex.Models
{
    public enum Configuration
    {
        [Description("Debug")]
        Debug = 0,
        [Description("Release")]
        Release = 1,
    }
}
