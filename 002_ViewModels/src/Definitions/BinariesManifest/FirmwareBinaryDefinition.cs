/*
 * Describes one firmware binary: its file name, a 16-bit CRC, the hardware and model it targets,
 * and its version.
 */
using ProtocolsLibrary.MIDALOR;

namespace TelteVex.Definitions.BinariesManifest
{
    public class FirmwareBinaryDefinition
    {
        public string FileName { get; set; } = string.Empty;
        public ushort CRC { get; set; }
        public HardwareID HardwareID { get; set; }
        public ModelID ModelID { get; set; }
        public (int Major, int Minor) Version { get; set; }
    }
}
