/*
 * Starts an executable with the given argument string in a hidden window, waits for it to exit and
 * returns its exit code. Callers treat zero as success.
 */
using System.Diagnostics;

namespace AtmelAPI
{
    internal static class ProcessLibrary
    {
        internal static int RunCommand(string executablePath, string arguments)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(
                executablePath,
                arguments) 
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using Process process = new Process()
            {
                StartInfo = processStartInfo
            };

            process.Start();
            // There is no timeout here, so a process that never exits blocks the caller
            // indefinitely.
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
