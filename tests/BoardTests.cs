using CRCLibrary;
using MIDALORBoard;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using ProtocolsLibrary.Reporter;
using SerialLibrary;
using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Models;

namespace TelteVex.Tests;

public class BoardTests
{
    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    public async Task ConnectionDataIsTheBoardsIdentity(int protocolVersion)
    {
        TestBinaries.WriteManifest();
        using Board board = new(protocolVersion, BinaryType.FirmwareAppCode);
        TelteVexModel model = new(new FileService(), new MIDALORLibrary(), new CRCOperations());

        MIDALORConnectionData connectionData = await model.GetConnectionData();

        Assert.Equal(protocolVersion, connectionData.ProtocolVersion);
        Assert.Equal("FSC-120-B", connectionData.ModelFullName);
        // The versions and IDs asserted here are the fixed values in the board's ID answer; the
        // protocol version is the one the board was created with.
        Assert.Equal((1, 5), connectionData.FirmwareVersion);
        Assert.Equal(HardwareID.SAME54, connectionData.FirmwareHardwareID);
        Assert.Equal(ModelID.IDFSC120B, connectionData.FirmwareModelID);
        Assert.Equal((2, 1), connectionData.BootloaderVersion);
        Assert.Equal(HardwareID.SAME54, connectionData.BootloaderHardwareID);
        Assert.Equal(BootloaderModelID.ID64K, connectionData.BootloaderModelID);
        Assert.Equal(BinaryType.FirmwareAppCode, connectionData.RunningBinaryType);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    public async Task UpdateFirmwareFromTheManifestOnABoardRunningFirmware(int protocolVersion)
    {
        // The manifest entry carries the real CRC of this image, so the model's check on the file
        // passes.
        byte[] image = TestBinaries.Image(1000, 2);
        TestBinaries.WriteFile("Firmware", "FSC-120-B_1_06.bin", image);
        TestBinaries.WriteManifest(TestBinaries.Entry("FSC-120-B_1_06.bin", TestBinaries.CRC(image), "SAME54", "IDFSC120B", 1, 6));
        using Board board = new(protocolVersion, BinaryType.FirmwareAppCode);
        FileService fileService = new();
        TelteVexModel model = new(fileService, new MIDALORLibrary(), new CRCOperations());
        List<ProgressReport> reports = new();

        // Single also fails unless fileService's BinariesManifest holds exactly one firmware
        // entry, which shows that the manifest was loaded.
        await model.WriteFirmware(fileService.BinariesManifest.FirmwareBinaries.Single(), new ProgressReporter(reports.Add));

        // The board accepts firmware writes only while it runs its bootloader, so ending with the
        // whole image and running firmware again shows that the model rebooted it both ways. The
        // last progress report must be 100.
        Assert.Equal(image, board.Firmware);
        Assert.Equal(BinaryType.FirmwareAppCode, board.RunningBinaryType);
        Assert.Equal(100, reports.Last().Progress);
    }

    [Fact]
    public async Task WriteCustomFirmwareFromAPath()
    {
        TestBinaries.WriteManifest();
        byte[] image = TestBinaries.Image(500, 3);
        string path = TestBinaries.WriteFile("Custom", "firmware.bin", image);
        using Board board = new(2, BinaryType.Bootloader);
        TelteVexModel model = new(new FileService(), new MIDALORLibrary(), new CRCOperations());

        // This board starts in bootloader mode and must still end up running firmware.
        await model.WriteFirmware(path, new ProgressReporter(_ => { }));

        Assert.Equal(image, board.Firmware);
        Assert.Equal(BinaryType.FirmwareAppCode, board.RunningBinaryType);
    }

    [Fact]
    public async Task UpdateBootloaderFromTheManifestLeavesOutItsFirst0x2000Bytes()
    {
        // The image is 0x2000 + 700 bytes, and only the 700 bytes after the first 0x2000 may reach
        // the board.
        byte[] image = TestBinaries.Image(0x2000 + 700, 4);
        TestBinaries.WriteFile("Bootloader", "Bootloader64K_2_02.bin", image);
        TestBinaries.WriteManifest(bootloaderBinaries: TestBinaries.Entry("Bootloader64K_2_02.bin", TestBinaries.CRC(image), "SAME54", "ID64K", 2, 2));
        using Board board = new(2, BinaryType.FirmwareAppCode);
        FileService fileService = new();
        TelteVexModel model = new(fileService, new MIDALORLibrary(), new CRCOperations());

        await model.WriteBootloader(fileService.BinariesManifest.BootloaderBinaries.Single(), new ProgressReporter(_ => { }));

        Assert.Equal(image[0x2000..], board.Bootloader);
        // The board accepts bootloader writes only while it runs firmware, and it must still be in
        // firmware afterwards.
        Assert.Equal(BinaryType.FirmwareAppCode, board.RunningBinaryType);
    }

    [Fact]
    public async Task WriteCustomBootloaderFromAPathOnABoardInBootloaderMode()
    {
        TestBinaries.WriteManifest();
        byte[] image = TestBinaries.Image(0x2000 + 300, 5);
        string path = TestBinaries.WriteFile("Custom", "bootloader.bin", image);
        using Board board = new(3, BinaryType.Bootloader);
        TelteVexModel model = new(new FileService(), new MIDALORLibrary(), new CRCOperations());

        // A board in bootloader mode refuses bootloader writes, so the model has to reboot it into
        // firmware before writing; it must end there.
        await model.WriteBootloader(path, new ProgressReporter(_ => { }));

        Assert.Equal(image[0x2000..], board.Bootloader);
        Assert.Equal(BinaryType.FirmwareAppCode, board.RunningBinaryType);
    }

    [Theory]
    [InlineData(BinaryType.FirmwareAppCode, BinaryType.Bootloader)]
    [InlineData(BinaryType.Bootloader, BinaryType.FirmwareAppCode)]
    public async Task RebootSwitchesTheRunningBinary(BinaryType runningBinaryType, BinaryType rebootInto)
    {
        TestBinaries.WriteManifest();
        using Board board = new(3, runningBinaryType);
        TelteVexModel model = new(new FileService(), new MIDALORLibrary(), new CRCOperations());

        // Each case reboots into the other binary. The second assert checks that the model sees
        // the new mode once the board's device file has reappeared.
        await (rebootInto == BinaryType.Bootloader ? model.RebootIntoBootloaderMode() : model.RebootIntoFirmwareMode());

        Assert.Equal(rebootInto, board.RunningBinaryType);
        Assert.Equal(rebootInto, (await model.GetConnectionData()).RunningBinaryType);
    }

    [Fact]
    public void PortExistsForThePluggedPIDOnly()
    {
        using Board board = new(2, BinaryType.FirmwareAppCode);

        // The board's PnP ID carries PID_B114, so B114 matches and B115 does not.
        Assert.True(SerialOperations.PortExists("B114"));
        Assert.False(SerialOperations.PortExists("B115"));
    }

    [Fact]
    public async Task RegisteredActionsRunWhenABoardPlugsInAndUnplugs()
    {
        TaskCompletionSource connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // RunContinuationsAsynchronously stops the awaiting test code from running inline on the
        // thread that calls TrySetResult.
        TaskCompletionSource disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Guid? registeredWhileProcessing = null;
        // On its first call, this handler registers another one while a connect event is being
        // handled; the connected handler below must still run. The ??= keeps later arrivals from
        // adding more handlers.
        Guid registeringGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, () =>
        {
            registeredWhileProcessing ??= SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, () => Task.CompletedTask);
            return Task.CompletedTask;
        });
        Guid connectedGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, () => Task.FromResult(connected.TrySetResult()));
        Guid disconnectedGuid = SerialOperations.RegisterSerialEvent(SerialEventType.DeviceDisconnected, () => Task.FromResult(disconnected.TrySetResult()));

        try
        {
            // The board is not in a using block because it has to be disposed in the middle of the
            // test. Dispose deletes its device file, which raises the disconnect event.
            Board board = new(2, BinaryType.FirmwareAppCode);
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(disconnected.Task.IsCompleted);

            board.Dispose();
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Registrations are static in SerialOperations, so they are removed even when a wait
            // times out, or they would keep firing in later tests.
            SerialOperations.UnregisterSerialEvent(registeringGuid);
            SerialOperations.UnregisterSerialEvent(registeredWhileProcessing ?? Guid.Empty);
            SerialOperations.UnregisterSerialEvent(connectedGuid);
            SerialOperations.UnregisterSerialEvent(disconnectedGuid);
        }
    }

    [Fact]
    public async Task WithNoBoardThereIsNoConnection()
    {
        TestBinaries.WriteManifest();
        TelteVexModel model = new(new FileService(), new MIDALORLibrary(), new CRCOperations());

        // With no board, connection data comes back with protocol version 0 rather than throwing,
        // while a reboot or a firmware write throws.
        Assert.Equal(0, (await model.GetConnectionData()).ProtocolVersion);

        Exception error = await Assert.ThrowsAsync<Exception>(model.RebootIntoFirmwareMode);
        Assert.Equal("Could not establish a connection", error.Message);

        string path = TestBinaries.WriteFile("Custom", "firmware.bin", TestBinaries.Image(500, 6));
        error = await Assert.ThrowsAsync<Exception>(() => model.WriteFirmware(path, new ProgressReporter(_ => { })));
        Assert.Equal("Could not establish a connection", error.Message);
    }
}
