/*
 * Finds a serial device among ports that match a list of product IDs, then reads its protocol
 * version and identity using fixed 64-byte packets. RequeryPorts rebuilds the port list under the
 * shared IO semaphore and picks the first port. Port is set only there, so RequeryPorts must run
 * before GetConnectionInfoAsync. GetConnectionInfoAsync sends a zero-filled probe to read the
 * protocol version, then a version-specific ID request whose reply fills the model, firmware and
 * bootloader properties. Both methods report failure as false instead of throwing.
 */
using CRCLibrary;
using ExtensionsLibrary;
using SerialLibrary;
using SerialLibrary.Port.Interfaces;
namespace ProtocolsLibrary.MIDALOR.Implementation
{
    internal class MIDALORConnection
    {
        /// <summary>
        /// This field is static, and every constructor assigns a new list to it, so all instances
        /// share the last assigned list.
        /// </summary>
        internal static IEnumerable<string> PIDs;
        /// <summary>
        /// This value is the timeout passed to every SendReceive call in this class.
        /// </summary>
        internal static int PacketTimeout => 2000;
        internal int ProtocolVersion { get; private set; }
        internal string ModelFullName { get; private set; }
        internal (int Major, int Minor) FirmwareVersion { get; private set; }
        internal HardwareID FirmwareHardwareID { get; private set; }
        internal ModelID FirmwareModelID { get; private set; }
        internal (int Major, int Minor) BootloaderVersion { get; private set; }
        internal HardwareID BootloaderHardwareID { get; private set; }
        internal BootloaderModelID BootloaderModelID { get; private set; }
        internal BinaryType RunningBinaryType { get; private set; }
        /// <summary>
        /// This has a public setter and nothing in this class assigns it.
        /// </summary>
        internal bool IsValid { get; set; }
        internal ISerialPort Port { get; private set; }
        private readonly List<ISerialPort> _serialPorts;
        private readonly int _baudRate = 115200;
        private readonly CRCOperations _CRCLibrary;
        internal MIDALORConnection(CRCOperations crcLibrary)
        {
            _CRCLibrary = crcLibrary;
            _serialPorts = new();
            PIDs = new List<string> { "B114", "B115" };
        }
        internal async Task<bool> GetConnectionInfoAsync(bool isBlocking = false)
        {
            try
            {
                return await SerialOperations.RunIO(async () =>
                {
                    // Version check step 1
                    List<byte> request = new(new byte[62]);
                    // The probe is 62 zero bytes plus a CRC16Reversed of them, appended in
                    // BitConverter's machine byte order, which makes a 64-byte packet.
                    byte[] reqCRCBytes = BitConverter.GetBytes(_CRCLibrary.CRC16Reversed(request.ToArray()));
                    request.AddRange(reqCRCBytes);

                    byte[] responsePacket = await SerialOperations.SendReceive(Port, request.ToArray(), PacketTimeout);
                    List<byte> fullResponse;
                    // Any reply length other than 64 throws, and the outer catch turns that into a
                    // false result.
                    if (responsePacket.Length == 64)
                    {   // Versions 2 and 3 only
                        fullResponse = responsePacket.ToList();
                        // The last two bytes are the received CRC, and they are checked against
                        // the CRC of the first 62 bytes.
                        var responseCrc = BitConverter.ToUInt16(fullResponse.Skip(62).Take(2).ToArray());
                        var calculatedResponseCrc = _CRCLibrary.CRC16Reversed(fullResponse.Take(62).ToArray());
                        if (responseCrc == calculatedResponseCrc)
                        {
                            // Byte index 1 of a valid reply holds the protocol version. It is
                            // stored before the later steps, so it can stay updated even when the
                            // method returns false.
                            ProtocolVersion = fullResponse.Skip(1).Take(1).Single(); // Version 2/3
                        }
                        else
                        {
                            throw new Exception("Protocol version packet response CRC did not match");
                        }
                    }
                    else
                    {
                        throw new Exception("Protocol version could not be read");
                    }

                    // Version check step 2
                    if (ProtocolVersion == MIDALORVersion2.ProtocolVersion)
                    {
                        // The CRC is a fixed constant here and is not computed from the packet
                        // contents.
                        var requestPacket = new MIDALORVersion2.Packet()
                        {
                            PacketType = PacketType.IDRequestPacket,
                            ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                            CRC = 60409 // Hard coded for this packet
                        };
                        var response = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(Port, requestPacket.ToBytes(), PacketTimeout);
                        // In version 2 the reply data is parsed before the CRC check. Version 3
                        // parses it only after the check passes.
                        var responseStructure = response.Data.ToStructure<MIDALORVersion2.IDResponse>();
                        // The reply is serialized again and its first 62 bytes are hashed, so the
                        // check depends on ToBytes reproducing the received layout.
                        if (response.CRC == _CRCLibrary.CRC16Reversed(response.ToBytes().Take(62).ToArray()))
                        {   // Version 2
                            ModelFullName = responseStructure.ModelIDString.ToNullTerminatedString();
                            FirmwareVersion = (responseStructure.AppModelMajorVersion, responseStructure.AppModelMinorVersion);
                            FirmwareHardwareID = responseStructure.AppFirmwareHardwareID;
                            FirmwareModelID = responseStructure.AppModelID;

                            BootloaderVersion = (responseStructure.BootloaderFirmwareMajorVer, responseStructure.BootloaderFirmwareMinorVer);
                            BootloaderHardwareID = responseStructure.BootloaderHardwareID;
                            BootloaderModelID = responseStructure.BootloaderModelID;

                            RunningBinaryType = responseStructure.RunningBinaryType;
                        }
                        else
                        {
                            throw new Exception("Full packet not received or no packet at all");
                        }
                    }
                    else if (ProtocolVersion == MIDALORVersion3.ProtocolVersion)
                    {
                        var requestPacket = new MIDALORVersion3.Packet()
                        {
                            PacketType = PacketType.IDRequestPacket,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                            Data = new byte[60],
                            CRC = 11012 // Hard coded for this packet
                        };
                        var response = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(Port, requestPacket.ToBytes(), PacketTimeout);

                        if (response.CRC == _CRCLibrary.CRC16Reversed(response.ToBytes().Take(62).ToArray()))
                        {   // Version 3
                            var responseStructure = response.Data.ToStructure<MIDALORVersion3.IDResponse>();
                            ModelFullName = responseStructure.ModelIDString.ToNullTerminatedString();
                            FirmwareVersion = (responseStructure.AppModelMajorVersion, responseStructure.AppModelMinorVersion);
                            FirmwareHardwareID = responseStructure.AppFirmwareHardwareID;
                            FirmwareModelID = responseStructure.AppModelID;

                            BootloaderVersion = (responseStructure.BootloaderFirmwareMajorVer, responseStructure.BootloaderFirmwareMinorVer);
                            BootloaderHardwareID = responseStructure.BootloaderHardwareID;
                            BootloaderModelID = responseStructure.BootloaderModelID;

                            RunningBinaryType = responseStructure.RunningBinaryType;
                        }
                        else
                        {
                            throw new Exception("Full packet not received or no packet at all");
                        }
                    }
                    else
                    {
                        // Any version other than 2 or 3 is rejected, and the method returns false.
                        throw new Exception("Protocol version not supported");
                    }

                    // The method reaches true only after both the version probe and the ID
                    // exchange pass their CRC checks.
                    return true;
                }, Port, isBlocking);
            }
            catch (Exception)
            {
                // Every exception, including a CRC mismatch or an unsupported version, becomes
                // false. Properties assigned before the failure keep their new values.
                return false;
            }
        }
        internal async Task<bool> RequeryPorts(bool isBlocking = false)
        {
            var isAcquired = false;
            if (isBlocking)
            {
                // Blocking mode waits until the shared IO semaphore is free.
                await SerialOperations.IOSemaphore.WaitAsync();
                isAcquired = true;
            }
            else
            {
                // Non-blocking mode tries once with a zero timeout. If the semaphore is busy, the
                // method returns false without touching the port list.
                isAcquired = SerialOperations.IOSemaphore.Wait(0);
            }
            if (isAcquired)
            {
                // Port enumeration runs on the thread pool, and the semaphore is released only
                // after it finishes.
                await Task.Run(() =>
                {
                    try
                    {
                        _serialPorts.Clear();
                        // Port is cleared before enumeration starts, so an exception part-way
                        // through leaves Port null.
                        Port = null;

                        foreach (var pid in PIDs)
                        {
                            // Ports are appended in PIDs order. For example, a B114 port comes
                            // before any B115 port.
                            _serialPorts.AddRange(SerialOperations.GetSerialPorts(pid, _baudRate));
                        }

                        // The first port found becomes Port, or null if no port matched any PID.
                        Port = _serialPorts.FirstOrDefault();
                    }
                    catch (Exception)
                    {
                    }
                });
                // The semaphore is released only when this call acquired it.
                SerialOperations.IOSemaphore.Release();
            }
            // The result reports only whether the semaphore was acquired, not whether a port was
            // found.
            return isAcquired;
        }
    }
}
