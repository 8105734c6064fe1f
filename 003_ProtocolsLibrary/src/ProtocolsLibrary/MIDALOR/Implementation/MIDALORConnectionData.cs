/*
 * Holds a read-only record of a MIDALOR connection: protocol version, model name, firmware and
 * bootloader versions and IDs, and the running binary type. Each value is read from the connection
 * once, in the constructor, so reassigning a connection property afterwards leaves this record
 * unchanged.
 */
namespace ProtocolsLibrary.MIDALOR.Implementation;

public struct MIDALORConnectionData
{
    public int ProtocolVersion { get; }
    public string ModelFullName { get; }
    public (int Major, int Minor) FirmwareVersion { get; }
    public HardwareID FirmwareHardwareID { get; }
    public ModelID FirmwareModelID { get; }
    public (int Major, int Minor) BootloaderVersion { get; }
    public HardwareID BootloaderHardwareID { get; }
    public BootloaderModelID BootloaderModelID { get; }
    public BinaryType RunningBinaryType { get; }

    /// <summary>
    /// This constructor is internal, so only this assembly can build one.
    /// default(MIDALORConnectionData) bypasses it and leaves every property zero or null.
    /// </summary>
    internal MIDALORConnectionData(MIDALORConnection connection)
    {
        ProtocolVersion = connection.ProtocolVersion;
        ModelFullName = connection.ModelFullName;
        FirmwareVersion = connection.FirmwareVersion;
        FirmwareHardwareID = connection.FirmwareHardwareID;
        FirmwareModelID = connection.FirmwareModelID;
        BootloaderVersion = connection.BootloaderVersion;
        BootloaderHardwareID = connection.BootloaderHardwareID;
        BootloaderModelID = connection.BootloaderModelID;
        RunningBinaryType = connection.RunningBinaryType;
    }
}
