using System.ComponentModel;

namespace AtmelAPI.Common
{
    public enum Format
    {
        [Description("bin")]
        BIN = 0
    }
}
