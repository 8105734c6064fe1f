// Stand-in for a MIDALOR board on USB serial, off Windows (Linux). Its serial port is the slave side of a
// pseudo-terminal, plugged in as a device file in the WMI stand-in's folder (WMI_DEVICES, else wmi-devices in
// the temp folder). It answers the packets that MIDALORConnection and MIDALOROperations send and keeps the
// firmware and bootloader images written to it. Versions 2 and 3 share one packet layout, so both are read
// and answered through the MIDALORVersion2 structs with the board's own protocol version.
using System.Runtime.InteropServices;
using System.Text;

using CRCLibrary;
using ExtensionsLibrary;
using ProtocolsLibrary.MIDALOR;

namespace MIDALORBoard;

public sealed class Board : IDisposable
{
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const short POLLIN = 1;

    private readonly CRCOperations _CRCLibrary = new();
    private readonly int _master;
    private readonly int _slave;
    private readonly string _deviceFile;
    private readonly string _deviceDescription;
    private readonly Thread _thread;
    private volatile bool _isStopping;

    private MIDALORVersion2.FirmwareHeader _firmwareHeader;
    private MIDALORVersion2.BootloaderHeader _bootloaderHeader;

    public int ProtocolVersion { get; }
    public BinaryType RunningBinaryType { get; private set; }
    public string PortName { get; }
    public byte[] Firmware { get; private set; } = [];
    public byte[] Bootloader { get; private set; } = [];

    public Board(int protocolVersion, BinaryType runningBinaryType)
    {
        ProtocolVersion = protocolVersion;
        RunningBinaryType = runningBinaryType;

        _master = posix_openpt(O_RDWR | O_NOCTTY);

        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException($"Could not open a pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");

        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;

        // Held open so that the host's close after each operation never hangs up the master
        _slave = open(PortName, O_RDWR | O_NOCTTY);

        string name = "MIDALOR" + Path.GetFileName(PortName);
        string deviceFolder = Environment.GetEnvironmentVariable("WMI_DEVICES") ?? Path.Combine(Path.GetTempPath(), "wmi-devices");
        _deviceFile = Path.Combine(deviceFolder, name);
        _deviceDescription = $"DeviceID={PortName}\nPNPDeviceID=USB\\VID_03EB&PID_B114\\{name}\n";

        Directory.CreateDirectory(deviceFolder);
        File.WriteAllText(_deviceFile, _deviceDescription);

        _thread = new Thread(Run) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        _isStopping = true;
        _thread.Join();

        File.Delete(_deviceFile);
        close(_slave);
        close(_master);
    }

    private void Run()
    {
        byte[] request = new byte[64];
        int received = 0;
        PollFd pollFd = new() { Fd = _master, Events = POLLIN };

        while (!_isStopping)
        {
            if (poll(ref pollFd, 1, 100) <= 0)
                continue;

            nint count = read(_master, ref request[received], request.Length - received);

            if (count <= 0)
                continue;

            received += (int)count;

            if (received < request.Length)
                continue;

            received = 0;

            // A packet whose CRC is wrong is ignored
            if (BitConverter.ToUInt16(request, 62) != _CRCLibrary.CRC16Reversed(request[..62]))
                continue;

            byte[]? answer = Answer(request);

            if (answer != null)
                write(_master, answer, answer.Length);
        }
    }

    private byte[]? Answer(byte[] request)
    {
        MIDALORVersion2.Packet packet = request.ToStructure<MIDALORVersion2.Packet>();
        bool isInBootloader = RunningBinaryType == BinaryType.Bootloader;

        switch (packet.PacketType)
        {
            case PacketType.ProtocolVersionPacket:
                return Reply(PacketType.ProtocolVersionPacket, []);

            case PacketType.IDRequestPacket:
                return Reply(PacketType.IDRequestPacket, Identity().ToBytes());

            case PacketType.BootloaderReboot:
                Reboot(BinaryType.Bootloader);
                return null;

            case PacketType.FirmwareReboot:
                Reboot(BinaryType.FirmwareAppCode);
                return null;

            case PacketType.WriteAppDef when isInBootloader:
                _firmwareHeader = packet.Data.ToStructure<MIDALORVersion2.FirmwareHeader>();
                Firmware = new byte[_firmwareHeader.AppFirmwareSize];
                return request;

            case PacketType.EraseApp when isInBootloader:
                Array.Fill(Firmware, (byte)0xFF);
                return request;

            case PacketType.WriteFlashBuf when isInBootloader:
                Flash(Firmware, packet.Data, _firmwareHeader.AppFirmwareFlashAddress);
                return null;

            case PacketType.VerifyApp when isInBootloader:
                return Reply(PacketType.VerifyApp, new MIDALORVersion2.VerifyBootloaderResponse
                {
                    CalcCRC = _CRCLibrary.CRC16Reversed(Firmware)
                }.ToBytes());

            case PacketType.WriteBootloaderDef when !isInBootloader:
                _bootloaderHeader = packet.Data.ToStructure<MIDALORVersion2.BootloaderHeader>();
                Bootloader = new byte[_bootloaderHeader.BootloaderSize];
                return request;

            case PacketType.BeginBootloaderUpdate when !isInBootloader:
                Array.Fill(Bootloader, (byte)0xFF);
                return request;

            case PacketType.WriteFlashBuf:
                Flash(Bootloader, packet.Data, _bootloaderHeader.BootloaderFlashAddress);
                return null;

            case PacketType.EndBootloaderUpdate when !isInBootloader:
                return Reply(PacketType.EndBootloaderUpdate, new MIDALORVersion2.VerifyBootloaderResponse
                {
                    BootloaderDefHeader = _bootloaderHeader,
                    CalcCRC = _CRCLibrary.CRC16Reversed(Bootloader)
                }.ToBytes());

            default:
                // Not valid in this mode: no answer, the host times out
                return null;
        }
    }

    private byte[] Reply(PacketType packetType, byte[] data)
    {
        MIDALORVersion2.Packet packet = new()
        {
            PacketType = packetType,
            ProtocolVersion = (byte)ProtocolVersion
        };

        data.CopyTo(packet.Data, 0);
        packet.CRC = _CRCLibrary.CRC16Reversed(packet.ToBytes()[..62]);

        return packet.ToBytes();
    }

    private MIDALORVersion2.IDResponse Identity()
    {
        MIDALORVersion2.IDResponse identity = new()
        {
            RunningBinaryType = RunningBinaryType,
            AppFirmwareHardwareID = HardwareID.SAME54,
            AppFirmwareBinaryType = BinaryType.FirmwareAppCode,
            AppFirmwareMajorVer = 1,
            AppFirmwareMinorVer = 5,
            AppModelID = ModelID.IDFSC120B,
            AppModelMajorVersion = 1,
            AppModelMinorVersion = 5,
            BootloaderHardwareID = HardwareID.SAME54,
            BootloaderBinaryType = BinaryType.Bootloader,
            BootloaderFirmwareMajorVer = 2,
            BootloaderFirmwareMinorVer = 1,
            BootloaderModelID = BootloaderModelID.ID64K,
            BootloaderModelMajorVer = 2,
            BootloaderModelMinorVer = 1
        };

        Encoding.ASCII.GetBytes("FSC-120-B").CopyTo(identity.ModelIDString, 0);

        return identity;
    }

    // Data: a 4-byte flash address, a length byte, then the bytes to write there
    private static void Flash(byte[] image, byte[] data, uint flashAddress)
    {
        long offset = BitConverter.ToUInt32(data, 0) - (long)flashAddress;
        long length = Math.Min(data[4], image.Length - offset);

        if (offset >= 0 && length > 0)
            Array.Copy(data, 5, image, offset, length);
    }

    // Re-enumerates as a real board does: unplugs, switches its running binary, plugs in again
    private void Reboot(BinaryType binaryType)
    {
        File.Delete(_deviceFile);
        Thread.Sleep(100);

        RunningBinaryType = binaryType;
        File.WriteAllText(_deviceFile, _deviceDescription);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(ref PollFd fds, nuint count, int timeout);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, ref byte buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);
}
