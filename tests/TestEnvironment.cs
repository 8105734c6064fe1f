using System.Runtime.CompilerServices;

namespace TelteVex.Tests;

internal static class TestEnvironment
{
    // The board stand-in and the WMI stand-in meet in a device folder of the test run's own
    [ModuleInitializer]
    internal static void Initialize()
    {
        // The process ID keeps concurrent test runs in separate device folders.
        Environment.SetEnvironmentVariable("WMI_DEVICES", Path.Combine(Path.GetTempPath(), $"teltevex-tests-{Environment.ProcessId}"));

        // AtmelAPI runs the atprogram stand-in
        Environment.SetEnvironmentVariable("ATPROGRAM", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/atprogram/atprogram")));
    }
}
