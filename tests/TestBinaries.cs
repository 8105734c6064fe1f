/*
 * Writes test fixtures into a Binaries folder beside the test output: a JSON manifest of firmware
 * and bootloader entries, and the image files those entries name. Entry formats one manifest
 * object, and callers comma-join several of them for WriteManifest. Image yields seeded
 * pseudo-random bytes, and CRC gives the checksum an entry should carry for those bytes.
 */
using CRCLibrary;

namespace TelteVex.Tests;

/// <summary>
/// Writes the manifest and binaries that FileService reads from Binaries/ beside the test assembly.
/// </summary>
internal static class TestBinaries
{
    public static string Directory => Path.Combine(AppContext.BaseDirectory, "Binaries");

    /// <summary>
    /// Arguments are spliced in verbatim, so the defaults give empty arrays and several entries
    /// must already be comma-joined.
    /// </summary>
    public static void WriteManifest(string firmwareBinaries = "", string bootloaderBinaries = "")
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(Path.Combine(Directory, "BinariesManifest.json"),
            $"{{\"FirmwareBinaries\":[{firmwareBinaries}],\"BootloaderBinaries\":[{bootloaderBinaries}]}}");
    }

    public static string Entry(string fileName, ushort crc, string hardwareID, string modelID, int major, int minor)
    {
        return $"{{\"FileName\":\"{fileName}\",\"CRC\":{crc},\"HardwareID\":\"{hardwareID}\",\"ModelID\":\"{modelID}\",\"Version\":{{\"Item1\":{major},\"Item2\":{minor}}}}}";
    }

    public static string WriteFile(string folder, string fileName, byte[] bytes)
    {
        string path = Path.Combine(Directory, folder, fileName);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static byte[] Image(int length, int seed)
    {
        byte[] bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public static ushort CRC(byte[] bytes)
    {
        return new CRCOperations().CRC16Reversed(bytes);
    }
}
