/*
 * Updates the firmware and bootloader of a device reached over a serial port using the MIDALOR
 * packet protocol, and reboots it between its firmware and bootloader modes. Each public operation
 * opens a fresh connection through InternalCreateConnection, reads which protocol version and
 * binary type the device reports, and branches into matching Version2 or Version3 packets. A flash
 * update first moves the device into the other mode, then sends a header, an erase request, the
 * image in 48-byte chunks and a verify request, and finally reboots it back into the mode it
 * should end in. The only shared state is the injected CRC helper, used to checksum headers,
 * packets and whole images.
 */
using CRCLibrary;
using ExtensionsLibrary;
using ProtocolsLibrary.Reporter;
using SerialLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ProtocolsLibrary.MIDALOR.Implementation
{
    /// <summary>
    /// Stateless apart from the CRC helper, so every call builds and drops its own connection
    /// objects; a device reboot ends one connection, and callers rely on the next
    /// InternalCreateConnection finding the port again.
    /// </summary>
    public class MIDALOROperations
    {
        /// <summary>
        /// Passed to every MIDALORConnection created here and used for each CRC16Reversed checksum,
        /// so it must be set before any operation runs.
        /// </summary>
        private readonly CRCOperations _CRCOperationsLibrary;

        /// <summary>
        /// Keeps the CRC helper as given; no connection is opened until an operation is called.
        /// </summary>
        public MIDALOROperations(CRCOperations crcOperationsLibrary)
        {
            _CRCOperationsLibrary = crcOperationsLibrary;
        }

        #region Get Collections Functions

        /// <summary>
        /// Opens a new connection and wraps it; an invalid connection is wrapped too rather than
        /// raising, because InternalCreateConnection does not throw on failure.
        /// </summary>
        public async Task<MIDALORConnectionData> GetConnectionData()
        {
            MIDALORConnection connection = await InternalCreateConnection();

            return new MIDALORConnectionData(connection);
        }

        #endregion Get Collections Functions

        #region Functions

        /// <summary>
        /// Writes application firmware, which is only possible from bootloader mode, and leaves the
        /// device running the new firmware.
        /// </summary>
        public async Task UpdateFirmware(IEnumerable<byte> firmwareBytes, ProgressReporter? progressReporter = null)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            // A device already in the bootloader skips the reboot and goes straight to writing;
            // any other binary type also skips it.
            if (connection.RunningBinaryType == BinaryType.FirmwareAppCode)
            {
                progressReporter?.Report("Rebooting into Bootloader Mode", 1f);

                // The 5000 ms is the send timeout for the reboot packet; the wait for the device
                // to come back is the separate polling loop inside the helper.
                await InternalRebootIntoBootloaderMode(5000);
            }

            // InternalWriteFirmware sets progressReporter.Total, so this later report at Total
            // marks the write as finished.
            await InternalWriteFirmware(firmwareBytes, progressReporter);

            // With a null reporter the whole call is skipped, including the progressReporter.Total
            // argument, so this line cannot throw a NullReferenceException.
            progressReporter?.Report("Rebooting into Firmware Mode", progressReporter.Total);

            // Throws a TimeoutException if the device does not come back as firmware or demo
            // firmware within the polling window.
            await InternalRebootIntoFirmwareMode(MIDALORConnection.PacketTimeout);
        }

        /// <summary>
        /// Writes a new bootloader from firmware mode, then reboots twice: into the bootloader so
        /// the new image is loaded, and back into firmware so the device ends up running its
        /// application.
        /// </summary>
        public async Task UpdateBootloader(IEnumerable<byte> bootloaderBytes, ProgressReporter? progressReporter = null)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            // The bootloader cannot be rewritten while it is running, so a device found in
            // bootloader mode is first sent to firmware mode.
            if (connection.RunningBinaryType == BinaryType.Bootloader)
            {
                progressReporter?.Report("Rebooting into Firmware Mode", 1f);

                await InternalRebootIntoFirmwareMode(1000);
            }

            // The bootloader image is written through the running firmware, which accepts the
            // WriteBootloaderDef and bootloader update packets.
            await InternalWriteBootloader(bootloaderBytes, progressReporter);

            progressReporter?.Report("Rebooting to Load New Bootloader", progressReporter.Total);

            // This reboot only succeeds if the newly written bootloader starts and reports
            // BinaryType.Bootloader while the polling runs.
            await InternalRebootIntoBootloaderMode(5000);

            progressReporter?.Report("Rebooting into Firmware Mode", progressReporter.Total);

            await InternalRebootIntoFirmwareMode(1000);
        }

        /// <summary>
        /// Public entry point with a fixed 5000 ms send timeout; it throws if no connection can be
        /// made or the device never reports firmware.
        /// </summary>
        public async Task RebootIntoFirmwareMode()
        {
            await InternalRebootIntoFirmwareMode(5000);
        }

        /// <summary>
        /// Public entry point with a fixed 5000 ms send timeout; it throws if no connection can be
        /// made or the device never reports the bootloader.
        /// </summary>
        public async Task RebootIntoBootloaderMode()
        {
            await InternalRebootIntoBootloaderMode(5000);
        }

        #endregion Functions

        #region Helper Functions

        /// <summary>
        /// Sends a reboot packet only when the device is not already running firmware, then polls
        /// new connections until it reports firmware or demo firmware. The timeout applies only to
        /// sending; a device already in firmware mode gets no packet and passes the first poll.
        /// </summary>
        private async Task InternalRebootIntoFirmwareMode(int millisecondsTimeout = 0)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            if (connection.IsValid)
            {
                // The send runs inside SerialOperations.RunIO for this port, and the polling below
                // starts only after it completes.
                await SerialOperations.RunIO(async () =>
                {
                    // Version 2 and Version 3 packets differ only in type and fixed CRC; a device
                    // that reports neither version gets no packet, and the polling then runs out
                    // and throws.
                    if (connection.ProtocolVersion == MIDALORVersion2.ProtocolVersion)
                    {
                        // Firmware and demo firmware are treated differently here: only
                        // FirmwareAppCode skips the send, while the polling below accepts either.
                        if (connection.RunningBinaryType != BinaryType.FirmwareAppCode)
                        {
                            //Structure that has no effect it'll just reboot into firmware (length is 64)
                            MIDALORVersion2.Packet rebootPacket = new MIDALORVersion2.Packet
                            {
                                PacketType = PacketType.FirmwareReboot,
                                ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                                Data = new byte[60],
                                CRC = 61178
                            };

                            // Send does not wait for a reply, since the device resets and drops
                            // the link instead of answering.
                            await SerialOperations.Send(connection.Port!, rebootPacket.ToBytes(), millisecondsTimeout);
                        }
                    }
                    else if (connection.ProtocolVersion == MIDALORVersion3.ProtocolVersion && connection.RunningBinaryType != BinaryType.FirmwareAppCode)
                    {
                        // Version 3 reboot packet with the same 60 zero data bytes; its CRC is a
                        // fixed literal, not computed by the CRC helper like the packets in the
                        // write methods.
                        MIDALORVersion3.Packet rebootPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.FirmwareReboot,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                            Data = new byte[60],
                            CRC = 11783
                        };

                        await SerialOperations.Send(connection.Port!, rebootPacket.ToBytes(), millisecondsTimeout);
                    }
                }, connection.Port!);

                // Up to 40 fresh connections are tried, each followed by a 500 ms pause, so the
                // device gets at least 20 seconds plus connection time to come back.
                int attemptsLeft = 40;
                MIDALORConnection reconnectConnection;

                do
                {
                    reconnectConnection = await InternalCreateConnection();
                    // The pause comes after each attempt, so even a successful first attempt costs
                    // 500 ms before the method returns.
                    await Task.Delay(500);
                    attemptsLeft--;
                } while (attemptsLeft > 0 && (reconnectConnection.RunningBinaryType != BinaryType.FirmwareAppCode && reconnectConnection.RunningBinaryType != BinaryType.DemoFirmwareAppCode));

                // Checks the last attempt again because the loop also stops when attempts run out;
                // only a firmware or demo-firmware result counts as success.
                if (reconnectConnection.RunningBinaryType != BinaryType.FirmwareAppCode && reconnectConnection.RunningBinaryType != BinaryType.DemoFirmwareAppCode)
                {
                    throw new TimeoutException("Firmware reboot took to long to respond");
                }
            }
            else
            {
                // Reached when the first connection is invalid, before any packet is sent.
                throw new Exception("Could not establish a connection");
            }
        }

        /// <summary>
        /// Mirror of InternalRebootIntoFirmwareMode for the bootloader: it sends a reboot packet
        /// only when the bootloader is not already running, then polls until the device reports
        /// BinaryType.Bootloader. Demo firmware counts as a running application here and gets the
        /// reboot packet.
        /// </summary>
        private async Task InternalRebootIntoBootloaderMode(int millisecondsTimeout = 0)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            if (connection.IsValid)
            {
                await SerialOperations.RunIO(async () =>
                {
                    if (connection.ProtocolVersion == MIDALORVersion2.ProtocolVersion)
                    {
                        // Any binary type other than the bootloader, demo firmware included,
                        // triggers the reboot packet.
                        if (connection.RunningBinaryType != BinaryType.Bootloader)
                        {
                            //Structure that has no effect it'll just reboot into bootloader (length is 64)
                            MIDALORVersion2.Packet rebootPacket = new MIDALORVersion2.Packet
                            {
                                PacketType = PacketType.BootloaderReboot,
                                ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                                Data = new byte[60],
                                CRC = 43512,
                            };

                            // No reply is read, because the device resets on this packet.
                            await SerialOperations.Send(connection.Port!, rebootPacket.ToBytes(), millisecondsTimeout);
                        }
                    }
                    else if (connection.ProtocolVersion == MIDALORVersion3.ProtocolVersion && connection.RunningBinaryType != BinaryType.Bootloader)
                    {
                        // The Version 3 packet keeps the same layout as Version 2 with its own
                        // fixed CRC literal.
                        MIDALORVersion3.Packet rebootPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.BootloaderReboot,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                            Data = new byte[60],
                            CRC = 26885,
                        };

                        await SerialOperations.Send(connection.Port!, rebootPacket.ToBytes(), millisecondsTimeout);
                    }
                }, connection.Port!);

                // Same 40 × 500 ms polling window as the firmware reboot; unlike that method, only
                // one binary type ends the loop early.
                int attemptsLeft = 40;
                MIDALORConnection reconnectConnection;

                do
                {
                    reconnectConnection = await InternalCreateConnection();
                    await Task.Delay(500);
                    attemptsLeft--;
                } while (attemptsLeft > 0 && reconnectConnection.RunningBinaryType != BinaryType.Bootloader);

                // Re-tests the final attempt so that running out of attempts and a late success
                // are told apart.
                if (reconnectConnection.RunningBinaryType != BinaryType.Bootloader)
                {
                    throw new TimeoutException("Bootloader reboot took to long to respond");
                }
            }
            else
            {
                // Reached only when the initial connection is invalid.
                throw new Exception("Could not establish a connection");
            }
        }

        /// <summary>
        /// Sends a whole firmware image to a device already in bootloader mode. The steps are:
        /// header with size and CRC, erase, chunked write, then verification against the image CRC.
        /// Any mismatch throws, so the caller's reboot into firmware does not happen.
        /// </summary>
        private async Task InternalWriteFirmware(IEnumerable<byte> firmwareBytes, ProgressReporter? progressReporter)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            // Fails before RunIO so no serial work starts on an invalid port.
            if (!connection.IsValid)
            {
                throw new Exception("Could not establish a connection");
            }

            await SerialOperations.RunIO(async () =>
            {
                //Entire Flash Binary
                byte[] binaryBytes = firmwareBytes.ToArray();

                uint flashStartAddress = 0x10000; //If bootloader starts at 0x10000 (64k), firmware must start here
                // Each write packet carries 48 image bytes after a 5-byte prefix (4-byte address
                // plus 1-byte length), so 53 of the 60 data bytes are used.
                int binaryBytesPerPacket = 48;
                // The whole image is written as given, starting at flashStartAddress; nothing is
                // skipped, unlike the bootloader path.
                int flashSize = binaryBytes.Length;

                // The CRC covers the whole image and is checked twice: it goes into the header,
                // and later it must equal the CRC the device computes in its verify reply.
                ushort binaryCRC = _CRCOperationsLibrary.CRC16Reversed(binaryBytes);

                //These next two could have a +1 but since I range for less than the ceiling they aren't needed
                int totalProgressSteps = 10 + flashSize / binaryBytesPerPacket + 2;
                // Total is assigned only here, so reports made before this call see whatever Total
                // the caller set. For a 100-byte image, 10 + 100 / 48 + 2 gives 14 steps.
                if (progressReporter != null)
                {
                    progressReporter.Total = totalProgressSteps;
                }

                // Progress is reported at fixed steps (0, 4, 5, 6), then 7 + packet number during
                // the write, then 8 + totalPackets and 9 + totalPackets for verification.
                progressReporter?.Report("Starting Write", 0);

                // Separate if blocks, not else-if, for the two versions; a device reporting
                // another version gets nothing sent and this method returns without error.
                if (connection.ProtocolVersion == MIDALORVersion2.ProtocolVersion)
                {
                    #region Send Flash Definitions Data

                    MIDALORVersion2.Packet firmwareHeaderPacket = new MIDALORVersion2.Packet()
                    {
                        PacketType = PacketType.WriteAppDef,
                        ProtocolVersion = MIDALORVersion2.ProtocolVersion
                    };

                    // The header tells the device where the firmware goes, how long it is and its
                    // CRC; the Future fields are sent as zero and HeaderCRC is filled in
                    // afterwards.
                    MIDALORVersion2.FirmwareHeader firmwareHeader = new MIDALORVersion2.FirmwareHeader()
                    {
                        HeaderVersion = 1,
                        Future1 = 0,
                        Future2 = 0,
                        Future3 = 0,
                        AppFirmwareFlashAddress = flashStartAddress,
                        AppFirmwareSize = Convert.ToUInt32(flashSize),
                        AppFirmwareCRC = binaryCRC,
                    };

                    // HeaderCRC is computed over the first 14 serialized header bytes only, so it
                    // does not cover itself, and it must be set before the header is copied into
                    // the packet.
                    firmwareHeader.HeaderCRC = _CRCOperationsLibrary.CRC16Reversed(firmwareHeader.ToBytes().Take(14).ToArray());

                    // The header is copied into the packet's Data from offset 0, and only after
                    // HeaderCRC is set, so the packet carries the finished header.
                    firmwareHeader.ToBytes().CopyTo(firmwareHeaderPacket.Data, 0);

                    // The packet CRC is taken over the first 62 serialized bytes and must be
                    // computed after Data is filled, or it would cover the empty payload.
                    firmwareHeaderPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(firmwareHeaderPacket.ToBytes().Take(62).ToArray());

                    progressReporter?.Report("Writing Header", 4);

                    // SendReceive waits for a reply within PacketTimeout and deserializes it as a
                    // Version 2 packet.
                    MIDALORVersion2.Packet writeHeaderPacket = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port!, firmwareHeaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                    // The device is expected to echo the header packet, so only the CRCs are
                    // compared; a different CRC means the header was corrupted or refused.
                    if (writeHeaderPacket.CRC != firmwareHeaderPacket.CRC)
                    {
                        throw new Exception("Header sent did not match header received");
                    }

                    #endregion Send Flash Definitions Data

                    #region Erase Flash Memory

                    // Erasing uses the header just accepted, which is why the erase comes after
                    // the header exchange and before any write.
                    progressReporter?.Report("Starting Firmware Update, Erasing Flash", 5);

                    MIDALORVersion2.Packet eraseFlashPacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.EraseApp,
                        ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                    };

                    eraseFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(eraseFlashPacket.ToBytes().Take(62).ToArray());

                    // Erase gets a fixed 8000 ms reply timeout instead of PacketTimeout.
                    MIDALORVersion2.Packet flashErasePacket = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port!, eraseFlashPacket.ToBytes(), 8000);

                    // As with the header, a matching CRC on the reply is taken to mean the erase
                    // was done.
                    if (flashErasePacket.CRC != eraseFlashPacket.CRC)
                    {
                        throw new Exception("Failed to erase flash");
                    }

                    #endregion Erase Flash Memory

                    #region Write Binary to Flash

                    progressReporter?.Report("Writing Binary to Flash", 6);

                    // Rounds up to whole packets: 100 bytes gives 100 / 48 = 2 full packets plus a
                    // remainder of 4, so totalPackets becomes 3 and lastPacketSize 4; an exact
                    // multiple such as 96 keeps 2 packets of 48.
                    int totalPackets = flashSize / binaryBytesPerPacket;
                    int lastPacketSize = binaryBytesPerPacket;

                    // An empty image gives totalPackets 0, so the loop sends nothing and the flow
                    // goes straight to verification.
                    if (flashSize % binaryBytesPerPacket > 0)
                    {
                        lastPacketSize = flashSize % binaryBytesPerPacket;
                        totalPackets++;
                    }

                    //Write as much flash as you want to the controller, this is managed in settings.h PARTITION_1_SIZE
                    MIDALORVersion2.Packet writeToFlashPacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.WriteFlashBuf,
                        ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                        CRC = 0
                    };

                    // One packet object is reused for every chunk, so each iteration must rewrite
                    // Data and CRC completely before sending.
                    for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                    {
                        //Because we need it to fill bytes 4 - 54
                        Array.Fill(writeToFlashPacket.Data, (byte)255);

                        //My breakout is 48 bytes, just do it more often if we need too
                        byte[] offsetAddress = BitConverter.GetBytes(
                            flashStartAddress +
                            Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));

                        // The address bytes come from BitConverter in the host's byte order,
                        // little-endian on the usual platforms. Packet 1 targets 0x10000, packet 2
                        // 0x10030 and packet 3 0x10060, each 48 bytes past the last.
                        writeToFlashPacket.Data[0] = offsetAddress[0];
                        writeToFlashPacket.Data[1] = offsetAddress[1];
                        writeToFlashPacket.Data[2] = offsetAddress[2];
                        writeToFlashPacket.Data[3] = offsetAddress[3];

                        // The length byte is always 48, even for a short final chunk; the bytes
                        // after the last image byte stay 255 from the fill.
                        writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                        // Only the final packet copies lastPacketSize bytes; copying a full 48
                        // there would read past the end of binaryBytes and BlockCopy would throw.
                        if (packetNumber == totalPackets)
                        {
                            Buffer.BlockCopy(binaryBytes
                                , binaryBytesPerPacket * (packetNumber - 1)
                                , writeToFlashPacket.Data
                                , dstOffset: 5 //This number is only valid for Version2 - (4 byte offset address + 1 byte length = 5 bytes)
                                , count: lastPacketSize);
                        }
                        else
                        {
                            Buffer.BlockCopy(binaryBytes
                                , binaryBytesPerPacket * (packetNumber - 1)
                                , writeToFlashPacket.Data
                                , dstOffset: 5 //This number is only valid for Version2
                                , count: binaryBytesPerPacket);
                        }

                        // Recomputed per chunk because address and payload change each time; the
                        // earlier CRC = 0 only sets the starting value.
                        writeToFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(writeToFlashPacket.ToBytes().Take(62).ToArray());

                        // Chunks are sent without waiting for any reply, so write errors show up
                        // only in the final verify CRC.
                        await SerialOperations.Send(connection.Port!, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // For a 3-packet image this reports 8, 9 and 10.
                        progressReporter?.Report("Writing Binary to Flash", 7 + packetNumber);
                    }

                    #endregion Write Binary to Flash

                    #region Verify & Protect Written Flash Memory

                    // The device is asked to checksum what it now holds; its reply is read as a
                    // VerifyBootloaderResponse structure even on this firmware path.
                    progressReporter?.Report("Verifying Firmware", 8 + totalPackets);

                    MIDALORVersion2.Packet verifyFirmwarePacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.VerifyApp,
                        ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                    };

                    verifyFirmwarePacket.CRC = _CRCOperationsLibrary.CRC16Reversed(verifyFirmwarePacket.ToBytes().Take(62).ToArray());

                    MIDALORVersion2.Packet verifyFirmwarePacketResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port!, verifyFirmwarePacket.ToBytes(), MIDALORConnection.PacketTimeout);

                    // ToStructure maps the reply's Data bytes onto the response layout so CalcCRC
                    // can be read.
                    MIDALORVersion2.VerifyBootloaderResponse verifyFirmwareData = verifyFirmwarePacketResponse.Data.ToStructure<MIDALORVersion2.VerifyBootloaderResponse>();

                    // Success requires the device-side CRC to equal the CRC of the image computed
                    // before sending; otherwise this throws and UpdateFirmware never reboots into
                    // firmware.
                    if (verifyFirmwareData.CalcCRC == binaryCRC)
                    {
                        progressReporter?.Report("Flash Complete", 9 + totalPackets);
                    }
                    else
                    {
                        throw new Exception("Controller firmware CRC did not match firmware flashed CRC");
                    }
                    #endregion Verify & Protect Written Flash Memory
                }

                // Version 3 follows the exact sequence, offsets and timeouts of the Version 2
                // block, using Version 3 packet and header types.
                if (connection.ProtocolVersion == MIDALORVersion3.ProtocolVersion)
                {
                    #region Send Flash Definitions Data

                    MIDALORVersion3.Packet firmwareHeaderPacket = new MIDALORVersion3.Packet()
                    {
                        PacketType = PacketType.WriteAppDef,
                        ProtocolVersion = MIDALORVersion3.ProtocolVersion
                    };

                    // Same header content as Version 2; HeaderCRC is likewise filled in after the
                    // other fields.
                    MIDALORVersion3.FirmwareHeader firmwareHeader = new MIDALORVersion3.FirmwareHeader()
                    {
                        HeaderVersion = 1,
                        Future1 = 0,
                        Future2 = 0,
                        Future3 = 0,
                        AppFirmwareFlashAddress = flashStartAddress,
                        AppFirmwareSize = Convert.ToUInt32(flashSize),
                        AppFirmwareCRC = binaryCRC,
                    };

                    // Same 14-byte header CRC rule as Version 2.
                    firmwareHeader.HeaderCRC = _CRCOperationsLibrary.CRC16Reversed(firmwareHeader.ToBytes().Take(14).ToArray());

                    firmwareHeader.ToBytes().CopyTo(firmwareHeaderPacket.Data, 0);

                    firmwareHeaderPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(firmwareHeaderPacket.ToBytes().Take(62).ToArray());

                    progressReporter?.Report("Writing Header", 4);

                    // The header reply is read as a Version 3 packet and checked by CRC echo.
                    MIDALORVersion3.Packet writeHeaderPacket = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port!, firmwareHeaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                    if (writeHeaderPacket.CRC != firmwareHeaderPacket.CRC)
                    {
                        throw new Exception("Header sent did not match header received");
                    }

                    #endregion Send Flash Definitions Data

                    #region Erase Flash Memory

                    progressReporter?.Report("Starting Firmware Update, Erasing Flash", 5);

                    MIDALORVersion3.Packet eraseFlashPacket = new MIDALORVersion3.Packet
                    {
                        PacketType = PacketType.EraseApp,
                        ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                    };

                    eraseFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(eraseFlashPacket.ToBytes().Take(62).ToArray());

                    // The erase reply timeout is again a fixed 8000 ms.
                    MIDALORVersion3.Packet flashErasePacket = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port!, eraseFlashPacket.ToBytes(), 8000);

                    if (flashErasePacket.CRC != eraseFlashPacket.CRC)
                    {
                        throw new Exception("Failed to erase flash");
                    }

                    #endregion Erase Flash Memory

                    #region Write Binary to Flash

                    progressReporter?.Report("Writing Binary to Flash", 6);

                    // Same rounding as Version 2: the remainder becomes the short final packet.
                    int totalPackets = flashSize / binaryBytesPerPacket;
                    int lastPacketSize = binaryBytesPerPacket;

                    if (flashSize % binaryBytesPerPacket > 0)
                    {
                        lastPacketSize = flashSize % binaryBytesPerPacket;
                        totalPackets++;
                    }

                    //Write as much flash as you want to the controller, this is managed in settings.h PARTITION_1_SIZE
                    MIDALORVersion3.Packet writeToFlashPacket = new MIDALORVersion3.Packet
                    {
                        PacketType = PacketType.WriteFlashBuf,
                        ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                        CRC = 0
                    };

                    // The same reused packet with the same 5-byte prefix before the 48-byte chunk.
                    for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                    {
                        //Because we need it to fill bytes 4 - 54
                        Array.Fill(writeToFlashPacket.Data, (byte)255);

                        //My breakout is 48 bytes, just do it more often if we need too
                        byte[] offsetAddress = BitConverter.GetBytes(
                            flashStartAddress +
                            Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));

                        writeToFlashPacket.Data[0] = offsetAddress[0];
                        writeToFlashPacket.Data[1] = offsetAddress[1];
                        writeToFlashPacket.Data[2] = offsetAddress[2];
                        writeToFlashPacket.Data[3] = offsetAddress[3];

                        writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                        if (packetNumber == totalPackets)
                        {
                            Buffer.BlockCopy(binaryBytes
                                , binaryBytesPerPacket * (packetNumber - 1)
                                , writeToFlashPacket.Data
                                , dstOffset: 5 //(4 byte offset address + 1 byte length = 5 bytes)
                                , count: lastPacketSize);
                        }
                        else
                        {
                            Buffer.BlockCopy(binaryBytes
                                , binaryBytesPerPacket * (packetNumber - 1)
                                , writeToFlashPacket.Data
                                , dstOffset: 5
                                , count: binaryBytesPerPacket);
                        }

                        // The CRC is recomputed for every chunk after its payload is in place.
                        writeToFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(writeToFlashPacket.ToBytes().Take(62).ToArray());

                        await SerialOperations.Send(connection.Port!, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // Progress values match the Version 2 path, so the same Total fits both.
                        progressReporter?.Report("Writing Binary to Flash", 7 + packetNumber);
                    }

                    #endregion Write Binary to Flash

                    #region Verify & Protect Written Flash Memory

                    progressReporter?.Report("Verifying Firmware", 8 + totalPackets);

                    MIDALORVersion3.Packet verifyFirmwarePacket = new MIDALORVersion3.Packet
                    {
                        PacketType = PacketType.VerifyApp,
                        ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                    };

                    verifyFirmwarePacket.CRC = _CRCOperationsLibrary.CRC16Reversed(verifyFirmwarePacket.ToBytes().Take(62).ToArray());

                    MIDALORVersion3.Packet verifyFirmwarePacketResponse = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port!, verifyFirmwarePacket.ToBytes(), MIDALORConnection.PacketTimeout);

                    // The verify reply is decoded with the Version 3 response layout.
                    MIDALORVersion3.VerifyBootloaderResponse verifyFirmwareData = verifyFirmwarePacketResponse.Data.ToStructure<MIDALORVersion3.VerifyBootloaderResponse>();

                    // A CRC mismatch throws here as well, stopping the update before any reboot.
                    if (verifyFirmwareData.CalcCRC == binaryCRC)
                    {
                        progressReporter?.Report("Flash Complete", 9 + totalPackets);
                    }
                    else
                    {
                        throw new Exception("Controller firmware CRC did not match firmware flashed CRC");
                    }
                    #endregion Verify & Protect Written Flash Memory
                }
            }, connection.Port!);
        }

        /// <summary>
        /// Writes a bootloader image through the running firmware. The leading bytes of the input
        /// file below the bootloader address are dropped, then the header, begin-update request,
        /// chunked write and end-update request follow. The end-update reply must return the image
        /// CRC.
        /// </summary>
        private async Task InternalWriteBootloader(IEnumerable<byte> bootloaderBytes, ProgressReporter? progressReporter)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            // An invalid connection throws at the end of the method without starting any serial
            // work.
            if (connection.IsValid)
            {
                await SerialOperations.RunIO(async () =>
                {
                    #region Data Initialization

                    // Used both as the number of leading file bytes to discard and as the flash
                    // address of the first chunk.
                    uint flashStartAddress = 0x2000; //If bootloader starts at 0x2000, bootloader must start here
                    int binaryBytesPerPacket = 48;

                    //Entire Flash Binary
                    byte[] binaryBytes = bootloaderBytes.ToArray();
                    // The length is read before stripping so it can be reduced by the same 0x2000
                    // below.
                    int flashSize = binaryBytes.Length;

                    //Strip extra data from partition 0 as defined by the boot code partition configuration
                    binaryBytes = binaryBytes.Skip(Convert.ToInt32(flashStartAddress)).ToArray();
                    // The input must be at least 0x2000 bytes long. A shorter one makes flashSize
                    // negative, and Convert.ToUInt32 then throws OverflowException when the header
                    // is built.
                    flashSize -= Convert.ToInt32(flashStartAddress);

                    // The CRC is taken over the stripped image only, matching what is sent and
                    // what the device checks.
                    ushort binaryCRC = _CRCOperationsLibrary.CRC16Reversed(binaryBytes);

                    //These next two could have a +1 but since I range for less than the ceiling they aren't needed
                    int totalProgressSteps = 8 + flashSize / binaryBytesPerPacket + 1;
                    // For a file of 0x2000 + 100 bytes, flashSize is 100 and Total becomes 8 + 2 +
                    // 1 = 11.
                    if (progressReporter != null)
                    {
                        progressReporter.Total = totalProgressSteps;
                    }

                    progressReporter?.Report("Starting Write", 0);

                    #endregion Data Initialization

                    // Separate if blocks again; an unrecognised protocol version leaves the method
                    // with nothing sent and no error.
                    if (connection.ProtocolVersion == MIDALORVersion2.ProtocolVersion)
                    {
                        #region Send Bootloader Definitions Data

                        MIDALORVersion2.Packet bootloaderHeaderPacket = new MIDALORVersion2.Packet()
                        {
                            PacketType = PacketType.WriteBootloaderDef,
                            ProtocolVersion = MIDALORVersion2.ProtocolVersion
                        };

                        // HeaderVersion comes from the protocol constant here, unlike the literal
                        // 1 in the firmware header; HeaderCRC starts at 0 and is replaced next.
                        MIDALORVersion2.BootloaderHeader bootloaderHeader = new MIDALORVersion2.BootloaderHeader()
                        {
                            HeaderVersion = MIDALORVersion2.BootloaderHeaderVersion,
                            Future1 = 0,
                            Future2 = 0,
                            Future3 = 0,
                            BootloaderFlashAddress = flashStartAddress,
                            BootloaderSize = Convert.ToUInt32(flashSize),
                            BootloaderCRC = binaryCRC,
                            HeaderCRC = 0
                        };

                        // The header CRC is over its first 14 bytes, computed before the header is
                        // copied into the packet.
                        bootloaderHeader.HeaderCRC = _CRCOperationsLibrary.CRC16Reversed(bootloaderHeader.ToBytes().Take(14).ToArray());

                        bootloaderHeader.ToBytes().CopyTo(bootloaderHeaderPacket.Data, 0);

                        // The packet CRC is computed only after the header bytes are in Data.
                        bootloaderHeaderPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(bootloaderHeaderPacket.ToBytes().Take(62).ToArray());

                        progressReporter?.Report("Writing Header", 3);

                        MIDALORVersion2.Packet writeBootloaderDefPacket = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port!, bootloaderHeaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // The device must echo the definitions packet unchanged, judged by its
                        // CRC.
                        if (writeBootloaderDefPacket.CRC != bootloaderHeaderPacket.CRC)
                        {
                            throw new Exception("Header sent did not match header received");
                        }

                        #endregion Send Bootloader Definitions Data

                        #region Erase Flash Memory

                        progressReporter?.Report("Starting Bootloader Update, Erasing Flash", 4);

                        // BeginBootloaderUpdate takes the place of EraseApp and uses PacketTimeout
                        // rather than the 8000 ms of the firmware erase.
                        MIDALORVersion2.Packet eraseFlashPacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.BeginBootloaderUpdate,
                            ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                        };

                        eraseFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(eraseFlashPacket.ToBytes().Take(62).ToArray());

                        MIDALORVersion2.Packet flashErasePacket = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port!, eraseFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // A reply with any other CRC aborts the update before any bootloader bytes
                        // are sent.
                        if (flashErasePacket.CRC != eraseFlashPacket.CRC)
                        {
                            throw new Exception("Failed to erase flash");
                        }

                        #endregion Erase Flash Memory

                        #region Write Binary to Flash

                        progressReporter?.Report("Writing Binary to Flash", 5);

                        // Same round-up: 100 bytes gives 3 packets with lastPacketSize 4.
                        int totalPackets = flashSize / binaryBytesPerPacket;
                        int lastPacketSize = binaryBytesPerPacket;

                        if (flashSize % binaryBytesPerPacket > 0)
                        {
                            lastPacketSize = flashSize % binaryBytesPerPacket;
                            totalPackets++;
                        }

                        MIDALORVersion2.Packet writeToFlashPacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.WriteFlashBuf,
                            ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                            CRC = 0
                        };

                        // Chunk addresses start at 0x2000, so packet 2 targets 0x2030, matching
                        // where the stripped bytes sat in the input file.
                        for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                        {
                            //Because we need it to fill bytes 4 - 54
                            Array.Fill(writeToFlashPacket.Data, (byte)255);

                            //My breakout is 48 bytes, just do it more often if we need too
                            byte[] offsetAddress = BitConverter.GetBytes(
                                flashStartAddress +
                                Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));

                            // The four address bytes are copied as BitConverter produced them.
                            writeToFlashPacket.Data[0] = offsetAddress[0];
                            writeToFlashPacket.Data[1] = offsetAddress[1];
                            writeToFlashPacket.Data[2] = offsetAddress[2];
                            writeToFlashPacket.Data[3] = offsetAddress[3];

                            // The fixed length byte of 48 is sent on every chunk, the last one
                            // included.
                            writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                            // The final chunk copies only the remainder so the read stays inside
                            // binaryBytes.
                            if (packetNumber == totalPackets)
                            {
                                Buffer.BlockCopy(binaryBytes
                                    , binaryBytesPerPacket * (packetNumber - 1)
                                    , writeToFlashPacket.Data
                                    , dstOffset: 5 //This number is only valid for Version2 - (4 byte offset address + 1 byte length = 5 bytes)
                                    , count: lastPacketSize);
                            }
                            else
                            {
                                Buffer.BlockCopy(binaryBytes
                                    , binaryBytesPerPacket * (packetNumber - 1)
                                    , writeToFlashPacket.Data
                                    , dstOffset: 5 //This number is only valid for Version2
                                    , count: binaryBytesPerPacket);
                            }

                            // The CRC is recomputed for every chunk, after the fill, address and
                            // payload are set.
                            writeToFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(writeToFlashPacket.ToBytes().Take(62).ToArray());

                            // No reply is awaited per chunk; problems are caught only by the
                            // end-update CRC check.
                            await SerialOperations.Send(connection.Port!, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                            // Reports 6 + packet number, so a 3-packet image reports 7, 8 and 9.
                            progressReporter?.Report("Writing binary to flash", 6 + packetNumber);
                        }

                        #endregion Write Binary to Flash

                        #region Verify & Protect Written Flash Memory

                        // EndBootloaderUpdate closes the update, and its reply carries the
                        // device's CRC of what was written.
                        MIDALORVersion2.Packet endBootloaderPacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.EndBootloaderUpdate,
                            ProtocolVersion = MIDALORVersion2.ProtocolVersion,
                            CRC = 0
                        };

                        endBootloaderPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(endBootloaderPacket.ToBytes().Take(62).ToArray());

                        // The reply is read within PacketTimeout; a missing reply fails inside
                        // SendReceive before any CRC check.
                        MIDALORVersion2.Packet endBootloaderPacketResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port!, endBootloaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        MIDALORVersion2.VerifyBootloaderResponse endBootloaderData = endBootloaderPacketResponse.Data.ToStructure<MIDALORVersion2.VerifyBootloaderResponse>();

                        // On a mismatch this throws, so UpdateBootloader never reaches the reboot
                        // that would load the new bootloader.
                        if (endBootloaderData.CalcCRC == binaryCRC)
                        {
                            progressReporter?.Report("Flash Complete", 9 + totalPackets);
                        }
                        else
                        {
                            throw new Exception("Controller bootloader CRC did not match bootloader flashed CRC");
                        }

                        #endregion Verify & Protect Written Flash Memory
                    }

                    // Version 3 repeats the Version 2 bootloader sequence with Version 3 packets
                    // and header.
                    if (connection.ProtocolVersion == MIDALORVersion3.ProtocolVersion)
                    {
                        #region Send Bootloader Definitions Data

                        MIDALORVersion3.Packet bootloaderHeaderPacket = new MIDALORVersion3.Packet()
                        {
                            PacketType = PacketType.WriteBootloaderDef,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion
                        };

                        MIDALORVersion3.BootloaderHeader bootloaderHeader = new MIDALORVersion3.BootloaderHeader()
                        {
                            HeaderVersion = MIDALORVersion3.BootloaderHeaderVersion,
                            Future1 = 0,
                            Future2 = 0,
                            Future3 = 0,
                            BootloaderFlashAddress = flashStartAddress,
                            BootloaderSize = Convert.ToUInt32(flashSize),
                            BootloaderCRC = binaryCRC,
                            HeaderCRC = 0
                        };

                        // Same 14-byte header CRC, filled in after the other header fields.
                        bootloaderHeader.HeaderCRC = _CRCOperationsLibrary.CRC16Reversed(bootloaderHeader.ToBytes().Take(14).ToArray());

                        bootloaderHeader.ToBytes().CopyTo(bootloaderHeaderPacket.Data, 0);

                        bootloaderHeaderPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(bootloaderHeaderPacket.ToBytes().Take(62).ToArray());

                        progressReporter?.Report("Writing Header", 3);

                        MIDALORVersion3.Packet writeBootloaderDefPacket = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port!, bootloaderHeaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // Header acceptance is judged by the echoed CRC, as for Version 2.
                        if (writeBootloaderDefPacket.CRC != bootloaderHeaderPacket.CRC)
                        {
                            throw new Exception("Header sent did not match header received");
                        }

                        #endregion Send Bootloader Definitions Data

                        #region Erase Flash Memory

                        progressReporter?.Report("Starting Bootloader Update, Erasing Flash", 4);

                        MIDALORVersion3.Packet eraseFlashPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.BeginBootloaderUpdate,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                        };

                        eraseFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(eraseFlashPacket.ToBytes().Take(62).ToArray());

                        // Begin-update reply within PacketTimeout, checked by echoed CRC.
                        MIDALORVersion3.Packet flashErasePacket = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port!, eraseFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        if (flashErasePacket.CRC != eraseFlashPacket.CRC)
                        {
                            throw new Exception("Failed to erase flash");
                        }

                        #endregion Erase Flash Memory

                        #region Write Binary to Flash

                        progressReporter?.Report("Writing Binary to Flash", 5);

                        // Same chunk count and remainder rule as the other three write loops.
                        int totalPackets = flashSize / binaryBytesPerPacket;
                        int lastPacketSize = binaryBytesPerPacket;

                        if (flashSize % binaryBytesPerPacket > 0)
                        {
                            lastPacketSize = flashSize % binaryBytesPerPacket;
                            totalPackets++;
                        }

                        MIDALORVersion3.Packet writeToFlashPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.WriteFlashBuf,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                            CRC = 0
                        };

                        // The reused packet is refilled with 255 on each pass so no bytes from the
                        // previous chunk leak into a short last chunk.
                        for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                        {
                            //Because we need it to fill bytes 4 - 54
                            Array.Fill(writeToFlashPacket.Data, (byte)255);

                            //My breakout is 48 bytes, just do it more often if we need too
                            byte[] offsetAddress = BitConverter.GetBytes(
                                flashStartAddress +
                                Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));

                            writeToFlashPacket.Data[0] = offsetAddress[0];
                            writeToFlashPacket.Data[1] = offsetAddress[1];
                            writeToFlashPacket.Data[2] = offsetAddress[2];
                            writeToFlashPacket.Data[3] = offsetAddress[3];

                            writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                            if (packetNumber == totalPackets)
                            {
                                Buffer.BlockCopy(binaryBytes
                                    , binaryBytesPerPacket * (packetNumber - 1)
                                    , writeToFlashPacket.Data
                                    , dstOffset: 5 //(4 byte offset address + 1 byte length = 5 bytes)
                                    , count: lastPacketSize);
                            }
                            else
                            {
                                Buffer.BlockCopy(binaryBytes
                                    , binaryBytesPerPacket * (packetNumber - 1)
                                    , writeToFlashPacket.Data
                                    , dstOffset: 5
                                    , count: binaryBytesPerPacket);
                            }

                            // The per-chunk CRC is taken over the same first 62 serialized bytes.
                            writeToFlashPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(writeToFlashPacket.ToBytes().Take(62).ToArray());

                            // The chunks are sent in order without replies, as in the Version 2
                            // loop.
                            await SerialOperations.Send(connection.Port!, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                            progressReporter?.Report("Writing binary to flash", 6 + packetNumber);
                        }

                        #endregion Write Binary to Flash

                        #region Verify & Protect Written Flash Memory

                        MIDALORVersion3.Packet endBootloaderPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.EndBootloaderUpdate,
                            ProtocolVersion = MIDALORVersion3.ProtocolVersion,
                            CRC = 0
                        };

                        endBootloaderPacket.CRC = _CRCOperationsLibrary.CRC16Reversed(endBootloaderPacket.ToBytes().Take(62).ToArray());

                        // The end-update reply is decoded below with the Version 3 response
                        // layout.
                        MIDALORVersion3.Packet endBootloaderPacketResponse = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port!, endBootloaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        MIDALORVersion3.VerifyBootloaderResponse endBootloaderData = endBootloaderPacketResponse.Data.ToStructure<MIDALORVersion3.VerifyBootloaderResponse>();

                        // Success needs the device CRC to equal the CRC of the stripped image.
                        if (endBootloaderData.CalcCRC == binaryCRC)
                        {
                            progressReporter?.Report("Flash Complete", 9 + totalPackets);
                        }
                        else
                        {
                            throw new Exception("Controller bootloader CRC did not match bootloader flashed CRC");
                        }

                        #endregion Verify & Protect Written Flash Memory
                    }
                }, connection.Port!);
            }
            else
            {
                // Thrown when the initial connection is invalid; no serial I/O has happened.
                throw new Exception("Could not establish a connection");
            }
        }

        /// <summary>
        /// Builds a connection by scanning ports and then reading device info, and never throws.
        /// Callers must check IsValid, since a failure only shows there.
        /// </summary>
        private async Task<MIDALORConnection> InternalCreateConnection(bool isBlocking = false)
        {
            // Every connection gets the shared CRC helper for its own packet checks.
            MIDALORConnection connection = new MIDALORConnection(_CRCOperationsLibrary);

            try
            {
                // isBlocking is passed through to both connection calls; every caller in this
                // class uses the default false.
                bool successfullyRequeriedPorts = await connection.RequeryPorts(isBlocking);

                bool successfullyPopulatedConnectionInfo = false;

                // Device info is requested only when a port was found, so a failed scan leaves the
                // info flag false.
                if (successfullyRequeriedPorts)
                {
                    successfullyPopulatedConnectionInfo = await connection.GetConnectionInfoAsync(isBlocking);
                }

                // Valid only when both steps succeeded; either failing gives a connection whose
                // other fields callers should not trust.
                connection.IsValid = successfullyRequeriedPorts && successfullyPopulatedConnectionInfo;
            }
            catch
            {
                // On any exception the connection is returned without this method having set
                // IsValid, so its value is whatever the connection held before.
                return connection;
            }
            
            // Returns the same object either way; the reboot polling loops rely on this to keep
            // retrying while the device is absent.
            return connection;
        }

        #endregion Helper Functions
    }
}
