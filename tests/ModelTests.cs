/*
 * Checks that the model refuses a firmware or a bootloader whose file CRC differs from the CRC in
 * its definition, before anything is sent to the board.
 */
using CRCLibrary;
using MIDALORBoard;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using TelteVex.Definitions.BinariesManifest;
using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Models;

namespace TelteVex.Tests;

public class ModelTests
{
    [Fact]
    public async Task ManifestBinaryWhoseCRCDiffersIsRefused()
    {
        TestBinaries.WriteManifest();
        byte[] image = TestBinaries.Image(0x2100, 1);
        TestBinaries.WriteFile("Firmware", "changed.bin", image);
        TestBinaries.WriteFile("Bootloader", "changed.bin", image);
        using Board board = new(2, BinaryType.FirmwareAppCode);
        TelteVexModel model = new(new FileService(), new MIDALORLibrary(), new CRCOperations());
        // Adding one makes the expected CRC wrong; if the real CRC is 0xFFFF, the cast wraps the
        // sum to 0, which still differs.
        ushort otherCRC = (ushort)(TestBinaries.CRC(image) + 1);

        Exception firmwareError = await Assert.ThrowsAsync<Exception>(() =>
            model.WriteFirmware(new FirmwareBinaryDefinition { FileName = "changed.bin", CRC = otherCRC }, new(_ => { })));
        Exception bootloaderError = await Assert.ThrowsAsync<Exception>(() =>
            model.WriteBootloader(new BootloaderBinaryDefinition { FileName = "changed.bin", CRC = otherCRC }, new(_ => { })));

        Assert.Equal("Invalid CRC. Cannot update firmware", firmwareError.Message);
        Assert.Equal("Invalid CRC. Cannot update bootloader", bootloaderError.Message);
        // Both images stay empty, so no definition packet reached the board, which would have
        // sized them.
        Assert.Empty(board.Firmware);
        Assert.Empty(board.Bootloader);
    }
}
