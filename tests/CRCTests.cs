/*
 * Checks that CRC16Reversed over the first 62 bytes of an empty 64-byte packet gives the listed
 * CRC for each packet type and protocol version. The versions differ only in their protocol
 * version byte, and the last two bytes are the CRC's own place.
 */
using CRCLibrary;
using ExtensionsLibrary;
using ProtocolsLibrary.MIDALOR;

namespace TelteVex.Tests;

public class CRCTests
{
    [Theory]
    [InlineData(PacketType.IDRequestPacket, 2, 60409)]
    [InlineData(PacketType.IDRequestPacket, 3, 11012)]
    [InlineData(PacketType.FirmwareReboot, 2, 61178)]
    [InlineData(PacketType.FirmwareReboot, 3, 11783)]
    [InlineData(PacketType.BootloaderReboot, 2, 43512)]
    [InlineData(PacketType.BootloaderReboot, 3, 26885)]
    public void HardCodedPacketCRCsComeOutOfCRC16Reversed(PacketType packetType, byte protocolVersion, ushort hardCodedCRC)
    {
        byte[] packet = protocolVersion == 2
            ? new MIDALORVersion2.Packet { PacketType = packetType, ProtocolVersion = 2 }.ToBytes()
            : new MIDALORVersion3.Packet { PacketType = packetType, ProtocolVersion = 3 }.ToBytes();

        // Both struct layouts must marshal to 64 bytes, or the 62-byte span would not be the part
        // the CRC covers.
        Assert.Equal(64, packet.Length);
        Assert.Equal(hardCodedCRC, new CRCOperations().CRC16Reversed(packet.Take(62).ToArray()));
    }
}
