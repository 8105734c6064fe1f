/*
 * Tests the model's Atmel programming steps. Each test sets ATPROGRAM_CHIP to a chip name, calls
 * the model, and compares the lines in the log file named by ATPROGRAM_LOG with the steps it
 * expects. The constructor writes one-byte fuse and bootloader files and a manifest with four
 * bootloaders for two hardware IDs.
 */
using CRCLibrary;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Models;

namespace TelteVex.Tests;

public class AtmelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own log file, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _log = Path.Combine(Path.GetTempPath(), $"atprogram-{Guid.NewGuid()}.log");
    private readonly TelteVexModel _model;

    public AtmelTests()
    {
        Environment.SetEnvironmentVariable("ATPROGRAM_LOG", _log);

        foreach (string fuses in new[] { "ProgramATSAME54PFuses.hex", "CompleteATSAME54PFuses.hex", "ProgramATSAMD51JFuses.hex", "CompleteATSAMD51JFuses.hex" })
            TestBinaries.WriteFile("Fuses", fuses, [0]);

        foreach (string bootloader in new[] { "E54_2_09.bin", "D51_3_00.bin", "E54_2_10.bin", "D51_2_00.bin" })
            TestBinaries.WriteFile("Bootloader", bootloader, [0]);

        TestBinaries.WriteManifest(bootloaderBinaries: string.Join(",",
            TestBinaries.Entry("E54_2_09.bin", 0, "SAME54", "ID64K", 2, 9),
            TestBinaries.Entry("D51_3_00.bin", 0, "SAMD51v2", "ID64K", 3, 0),
            TestBinaries.Entry("E54_2_10.bin", 0, "SAME54", "ID64K", 2, 10),
            TestBinaries.Entry("D51_2_00.bin", 0, "SAMD51v2", "ID64K", 2, 0)));

        _model = new TelteVexModel(new FileService(), new MIDALORLibrary(), new CRCOperations());
    }

    public void Dispose()
    {
        File.Delete(_log);
    }

    /// <summary>
    /// A missing file means nothing was logged, and reads as an empty array.
    /// </summary>
    private string[] Log => File.Exists(_log) ? File.ReadAllLines(_log) : [];

    /// <summary>
    /// The newest bootloader is listed second for SAME54 (2.10 after 2.09) and first for SAMD51v2
    /// (3.0 before 2.0), so taking the first or the last entry of the list fails one of the two
    /// cases.
    /// </summary>
    [Theory]
    [InlineData(HardwareID.SAME54, "ATSAME54P20A", "E54_2_10.bin", "ATSAME54P")]
    [InlineData(HardwareID.SAMD51v2, "ATSAMD51J19A", "D51_3_00.bin", "ATSAMD51J")]
    public void FlashBootloaderProgramsFusesErasesFlashesTheNewestBootloaderAndCompletesFuses(HardwareID hardwareID, string chip, string bootloader, string fuses)
    {
        Environment.SetEnvironmentVariable("ATPROGRAM_CHIP", chip);

        _model.ATMELFlashBootloader(hardwareID);

        // Assert.Equal also fails on any extra or reordered line: program fuses, erase, bootloader
        // at 0x0, then complete fuses.
        Assert.Equal(new[]
        {
            $"{chip}: programmed {Path.Combine(TestBinaries.Directory, "Fuses", $"Program{fuses}Fuses.hex")} (hex) at 0x804000, fuses",
            $"{chip}: erased",
            $"{chip}: programmed {Path.Combine(TestBinaries.Directory, "Bootloader", bootloader)} (hex) at 0x0, flash",
            $"{chip}: programmed {Path.Combine(TestBinaries.Directory, "Fuses", $"Complete{fuses}Fuses.hex")} (hex) at 0x804000, fuses",
        }, Log);
    }

    [Fact]
    public void EraseChipErasesTheChipFoundForTheHardwareID()
    {
        Environment.SetEnvironmentVariable("ATPROGRAM_CHIP", "ATSAMC21N18A");

        _model.ATMELEraseChip(HardwareID.SAMC21);

        Assert.Equal(new[] { "ATSAMC21N18A: erased" }, Log);
    }

    [Theory]
    [InlineData(HardwareID.ID190872_1M, "ATSAME54P20A", "Could not map hardware ID to chip type")]
    [InlineData(HardwareID.SAMD51v3, "ATSAME54P20A", "Could not connect to any chips related to the specified hardware ID")]
    public void EraseChipWithNoChipForTheHardwareIDFails(HardwareID hardwareID, string chip, string error)
    {
        Environment.SetEnvironmentVariable("ATPROGRAM_CHIP", chip);

        Assert.Equal(error, Assert.Throws<Exception>(() => _model.ATMELEraseChip(hardwareID)).Message);
        // The log stays empty, so the failure comes before any programming step.
        Assert.Empty(Log);
    }
}
