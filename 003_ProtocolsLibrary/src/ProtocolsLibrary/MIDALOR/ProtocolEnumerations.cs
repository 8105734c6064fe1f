/*
 * Lists the byte-sized codes carried in MIDALOR packets and ID responses: packet types, binary
 * types, bootloader model IDs, hardware IDs and model IDs. Every enum is backed by byte, so each
 * fills exactly one byte in the packed structs. Every enum except PacketType puts a Description
 * attribute on each member, giving display text that can be read through reflection or
 * TypeDescriptor.
 */
using System.ComponentModel;

namespace ProtocolsLibrary.MIDALOR
{
    /// <summary>
    /// Values 2 and 6 have no member; a byte holding one of them still casts to PacketType, but
    /// Enum.IsDefined returns false and it matches no named case.
    /// </summary>
    public enum PacketType : byte
    {
        ProtocolVersionPacket = 0,
        IDRequestPacket = 1,
        BootloaderReboot = 3,
        FirmwareReboot = 4,
        WriteAppDef = 5,
        WriteFlashBuf = 7,
        EraseApp = 8,
        VerifyApp = 9,
        WriteBootloaderDef = 10,
        BeginBootloaderUpdate = 11,
        EndBootloaderUpdate = 12,
    }

    /// <summary>
    /// Invalid is 0, so a zeroed byte or a default BinaryType reads as Invalid; the same holds for
    /// BootloaderModelID, HardwareID and ModelID.
    /// </summary>
    public enum BinaryType : byte
    {
        [Description("Invalid")]
        Invalid = 0,

        [Description("Bootloader")]
        Bootloader = 1,

        [Description("Firmware")]
        FirmwareAppCode = 2,

        [Description("Demo Firmware")]
        DemoFirmwareAppCode = 3,
    }

    public enum BootloaderModelID : byte
    {
        [Description("Invalid")]
        Invalid = 0,

        [Description("32K")]
        ID32K = 1,

        [Description("64K")]
        ID64K = 2,

        [Description("FSC-120-B 64K")]
        IDFSCB64K = 3,
    }

    /// <summary>
    /// Codes run without gaps from 0 to 14.
    /// </summary>
    public enum HardwareID : byte
    {
        [Description("Invalid")]
        Invalid = 0,

        [Description("1M Main")]
        ID190872_1M = 1,

        [Description("256K D")]
        ID190875 = 2,

        [Description("512K Main")]
        ID190872_512K = 3,

        [Description("256K T")]
        ID190874 = 4,

        [Description("256K R")]
        ID190884 = 5,

        [Description("1M FSC (A)")]
        ID190879_A = 6,

        [Description("SAME54")]
        SAME54 = 7,

        [Description("SAMD51")]
        SAMD51 = 8,

        [Description("SAMC21")]
        SAMC21 = 9,

        [Description("SAMD51 v2")]
        SAMD51v2 = 10,

        [Description("SAMD51 v3")]
        SAMD51v3 = 11,

        [Description("SAMD51 v4")]
        SAMD51v4 = 12,

        [Description("ATACM v1.0")]
        ATACMv10 = 13,

        [Description("ATACM v2.0")]
        ATACMv20 = 14,
    }

    /// <summary>
    /// Codes are sparse, reaching 100 with gaps such as 5, 9 and 11; a byte with no member still
    /// casts to ModelID but matches no name.
    /// </summary>
    public enum ModelID : byte
    {
        [Description("Invalid")]
        IDInvalid = 0,
        [Description("OBVATO-Test")]
        IDTest = 1,
        [Description("DBoard")]
        IDDBOARD = 2,
        [Description("TBoard")]
        IDTBOARD = 3,
        [Description("EVDEFEN-D4B")]
        IDJCD4B = 4,
        [Description("EVDEFEN-VLM-2")]
        IDJCVLM = 6,


        [Description("EVDEFEN-VLM-4")]
        IDJCVLM4 = 7,

        [Description("OBVATO-CD2")]
        IDJCCD2 = 8,

        [Description("OBVATO-10")]
        IDJC10 = 10,

        [Description("OBVATO-13")]
        IDJC13 = 13,

        [Description("OBVATO-15")]
        IDJC15 = 15,

        [Description("OBVATO-22")]
        IDJC22 = 22,

        /// <summary>
        /// Unlike its neighbours, this member's name has no ID prefix, so code that matches on
        /// member names must use JC23.
        /// </summary>
        [Description("OBVATO-23")]
        JC23 = 23,

        [Description("OBVATO-30")]
        IDJC30 = 30,

        [Description("OBVATO-33")]
        IDJC33 = 33,

        [Description("OBVATO-43")]
        IDJC43 = 43,

        [Description("FSC-120-B")]
        IDFSC120B = 47,

        [Description("Always Integrated Based ATACM Robot Controller")]
        ALWAYS_INTEGRATED_BASED_ATACM_ROBOT_CONTROLLER = 48,

        [Description("OBVATO-CD2-RIO")]
        IDJCCD2RIO = 100
    }
}
