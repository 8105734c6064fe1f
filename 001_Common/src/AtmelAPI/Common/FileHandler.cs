/*
 * Gives the programmer executable path: the ATPROGRAM environment variable if it is set, otherwise
 * a fixed install path.
 */
namespace AtmelAPI.Common
{
    internal static class FileHandler
    {
        internal static string AtmelExecutablePath
        {
            get => Environment.GetEnvironmentVariable("ATPROGRAM") ?? @"""C:\Program Files (x86)\Atmel\Studio\7.0\atbackend\atprogram.exe""";
        }
    }
}
