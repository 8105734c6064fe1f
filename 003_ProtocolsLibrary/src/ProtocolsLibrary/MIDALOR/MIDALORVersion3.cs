/*
 * Defines the binary layouts for version 3 of the MIDALOR protocol, matching MIDALORVersion2 field
 * for field; only the ProtocolVersion constant differs, 3 instead of 2. The nested structs are
 * still separate types from their version 2 counterparts, so a value of one cannot be assigned to
 * the other without copying fields or re-marshalling the bytes. Each struct is sequential with
 * Pack = 1, so its marshalled size is the sum of its fields, and byte-backed enums take one byte
 * each.
 */
using System;
using System.Runtime.InteropServices;

namespace ProtocolsLibrary.MIDALOR
{
    public static class MIDALORVersion3
    {
        #region PRIMARY PROTOCOL DEFINITION

        /// <summary>
        /// Sets this layout set apart from version 2; Packet's constructor leaves
        /// Packet.ProtocolVersion at 0 rather than this value.
        /// </summary>
        public const byte ProtocolVersion = 3;
        public const byte ModelIDLength = 16;
        /// <summary>
        /// Declared as int, while the HeaderVersion fields are bytes, so comparing one with the
        /// other widens the byte.
        /// </summary>
        public const int BootloaderHeaderVersion = 1;

        /// <summary>
        /// A 64-byte frame: type byte, version byte, 60 payload bytes, and the CRC in the final two
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Packet
        {
            public PacketType PacketType;
            public byte ProtocolVersion;

            /// <summary>
            /// The marshaller always writes and reads 60 bytes here; an array of any other length
            /// no longer matches the frame size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] Data;

            public ushort CRC;   

            /// <summary>
            /// Runs only through an explicit new Packet(); default values and array elements skip
            /// it and leave Data null.
            /// </summary>
            public Packet()
            {
                PacketType       = PacketType.ProtocolVersionPacket;
                ProtocolVersion  = 0;
                CRC              = 0; 
                Data             = new byte[60];
            }
        }

        #endregion

        #region ID RESPONSE

        /// <summary>
        /// Totals 33 marshalled bytes: seventeen single-byte fields, then a 16-byte model ID
        /// string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IDResponse
        {
            public BinaryType RunningBinaryType;        // 1
            public HardwareID AppFirmwareHardwareID;    // 2
            public BinaryType AppFirmwareBinaryType;    // 3
            public byte AppFirmwareMajorVer;            // 4
            public byte AppFirmwareMinorVer;            // 5
            public ModelID AppModelID;                  // 6
            public byte AppModelMajorVersion;           // 7
            public byte AppModelMinorVersion;           // 8
            public byte AppModelItemMapVersion;         // 9
            public byte AppMRAMMapVersion;              // 10

            public HardwareID BootloaderHardwareID;     // 11
            public BinaryType BootloaderBinaryType;     // 12
            public byte BootloaderFirmwareMajorVer;     // 13
            public byte BootloaderFirmwareMinorVer;     // 14
            public BootloaderModelID BootloaderModelID; // 15
            public byte BootloaderModelMajorVer;        // 16
            public byte BootloaderModelMinorVer;        // 17

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ModelIDLength)]
            public byte[] ModelIDString;


            public IDResponse()
            {
                RunningBinaryType = BinaryType.Invalid;
                AppFirmwareHardwareID = HardwareID.Invalid;
                AppFirmwareBinaryType = BinaryType.Invalid;
                AppFirmwareMajorVer = 0;
                AppFirmwareMinorVer = 0;

                AppModelID = ModelID.IDInvalid;
                AppModelMajorVersion = 0;
                AppModelMinorVersion = 0;
                AppModelItemMapVersion = 0;
                AppMRAMMapVersion = 0;

                BootloaderHardwareID = HardwareID.Invalid;
                BootloaderBinaryType = BinaryType.Invalid;
                BootloaderFirmwareMajorVer = 0;
                BootloaderFirmwareMinorVer = 0;
                BootloaderModelID = BootloaderModelID.Invalid;
                BootloaderModelMajorVer = 0;
                BootloaderModelMinorVer = 0;

                // Sized from ModelIDLength so the array agrees with the SizeConst above; a default
                // IDResponse keeps it null.
                ModelIDString = new byte[ModelIDLength];
            }
        }

        #endregion

        #region BOOTLOADER HEADER

       
        /// <summary>
        /// A 16-byte header; the numbers on the right are the byte totals after each field, with
        /// the Future bytes filling offsets 1 to 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BootloaderHeader
        {
            public byte HeaderVersion;                      // 1
            public byte Future1;                            // 2
            public byte Future2;                            // 3
            public byte Future3;                            // 4
            public UInt32 BootloaderFlashAddress;           // 8
            public UInt32 BootloaderSize;                   // 12
            public UInt16 BootloaderCRC;                    // 14
            public UInt16 HeaderCRC;                        // 16
        }

        #endregion

        #region FIRMWARE HEADER

        /// <summary>
        /// Uses the same 16 bytes and offsets as BootloaderHeader, naming the fields for the
        /// application firmware.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FirmwareHeader
        {
            public byte HeaderVersion;
            public byte Future1;
            public byte Future2;
            public byte Future3;
            public UInt32 AppFirmwareFlashAddress;
            public UInt32 AppFirmwareSize;
            public UInt16 AppFirmwareCRC;
            public UInt16 HeaderCRC;
        }

        #endregion

        #region VERIFY BOOTLOADER RESPONSE

        /// <summary>
        /// An 18-byte reply: a full BootloaderHeader followed by a two-byte CalcCRC.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VerifyBootloaderResponse
        {
            public BootloaderHeader BootloaderDefHeader;
            public UInt16 CalcCRC;
        }

        #endregion
    }
}
