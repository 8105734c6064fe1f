/*
 * Holds a manifest's firmware and bootloader binary lists, both starting empty rather than null.
 */
namespace TelteVex.Definitions.BinariesManifest
{
    public class BinariesManifestDefinition
    {
        public List<FirmwareBinaryDefinition> FirmwareBinaries { get; set; } = new();
        public List<BootloaderBinaryDefinition> BootloaderBinaries { get; set; } = new();
    }
}
