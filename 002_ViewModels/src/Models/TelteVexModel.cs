/*
 * Coordinates device programming over two routes: MIDALOR library operations that push firmware or
 * bootloader images and switch device modes, and direct AtmelAPI calls through a SAM-ICE probe
 * over SWD. The constructor loads required files through the file service and reads the build
 * configuration and file version from the executing assembly. Manifest-based writes compare a
 * CRC16 of the opened image with the manifest value before sending it, while path-based writes
 * send the raw bytes with no comparison. Atmel operations map a hardware ID to candidate chips,
 * probe which one is connected, and then act on that chip.
 */
using AtmelAPI;
using AtmelAPI.Common;
using CRCLibrary;
using TelteVex.Definitions.BinariesManifest;
using TelteVex.Infrastructure.Services.MultiLayer;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using ProtocolsLibrary.Reporter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace TelteVex.Models
{
    public class TelteVexModel
    {
        private readonly FileService _fileService;
        private readonly MIDALORLibrary _MIDALORLibrary;
        private readonly CRCOperations _CRCLibrary;


        public Configuration BuildType { get; }
        public (int, int, int, int) Version { get; }

        public TelteVexModel(FileService fileService, MIDALORLibrary midalorLibrary, CRCOperations crcLibrary)
        {
            _CRCLibrary = crcLibrary;
            _MIDALORLibrary = midalorLibrary;
            _fileService = fileService;
            // Files are loaded here, before any other member uses the file service's manifest or
            // paths.
            _fileService.LoadRequiredFiles();

            var configuration =
                Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;

            BuildType = Enum.Parse<Configuration>(configuration);

            var version =
                Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version.Split(".")
                    .Select(int.Parse);

            Version = (
                version?.ElementAt(0) ?? -1,
                version?.ElementAt(1) ?? -1,
                version?.ElementAt(2) ?? -1,
                version?.ElementAt(3) ?? -1);
        }

        public async Task<MIDALORConnectionData> GetConnectionData()
        {
            return await PrivateGetConnectionData();
        }

        public async Task WriteFirmware(FirmwareBinaryDefinition firmwareBinary, ProgressReporter progressReporter)
        {
            var firmware = _fileService.OpenFirmware(firmwareBinary.FileName);
            var calculatedCRC = _CRCLibrary.CRC16Reversed(firmware);

            // Writing proceeds only when the manifest CRC equals the CRC16Reversed of the bytes
            // read from disk; a mismatch throws before anything reaches the device.
            if (firmwareBinary.CRC == calculatedCRC)
                await _MIDALORLibrary.Operations.UpdateFirmware(firmware, progressReporter);
            else throw new Exception("Invalid CRC. Cannot update firmware");
        }

        /// <summary>
        /// Reads an arbitrary file and sends it as-is, with no manifest entry or CRC comparison.
        /// </summary>
        public async Task WriteFirmware(string binaryPath, ProgressReporter progressReporter)
        {
            var firmware = _fileService.ReadBytes(binaryPath);
            await _MIDALORLibrary.Operations.UpdateFirmware(firmware, progressReporter);
        }

        public async Task RebootIntoFirmwareMode()
        {
            await _MIDALORLibrary.Operations.RebootIntoFirmwareMode();
        }

        public async Task WriteBootloader(BootloaderBinaryDefinition bootloaderBinary, ProgressReporter progressReporter)
        {
            var bootloader = _fileService.OpenBootloader(bootloaderBinary.FileName);
            var calculatedCRC = _CRCLibrary.CRC16Reversed(bootloader);

            if (bootloaderBinary.CRC == calculatedCRC)
                await _MIDALORLibrary.Operations.UpdateBootloader(bootloader, progressReporter);
            else throw new Exception("Invalid CRC. Cannot update bootloader");
        }

        public async Task WriteBootloader(string binaryPath, ProgressReporter progressReporter)
        {
            var bootloader = _fileService.ReadBytes(binaryPath);
            await _MIDALORLibrary.Operations.UpdateBootloader(bootloader, progressReporter);
        }

        public async Task RebootIntoBootloaderMode()
        {
            await _MIDALORLibrary.Operations.RebootIntoBootloaderMode();
        }

        public void ATMELFlashBootloader(HardwareID hardwareID)
        {
            // Chooses the highest-versioned bootloader for this hardware ID, comparing the first
            // version component and then the second; First throws if the manifest has no entry for
            // the ID.
            var bootloaderBinaryDefinition = _fileService.BinariesManifest.BootloaderBinaries
                .Where(bootloader => bootloader.HardwareID == hardwareID)
                .OrderByDescending(bootloader => bootloader.Version.Item1)
                .ThenByDescending(bootloader => bootloader.Version.Item2).First();

            var chipTypes = PrivateMapHardwareIDToATMELChipTypes(bootloaderBinaryDefinition.HardwareID);
            var chipType = PrivateGetConnectedChip(chipTypes);

            string programFusePath;
            string completeFusePath;

            // SAMC21 shares the ATSAME54P fuse files; any other chip has no fuse files and aborts
            // before any fuse, erase or flash step runs.
            switch (chipType)
            {
                case ChipType.ATSAME54P20A:
                case ChipType.ATSAMC21N18A:
                    programFusePath = _fileService.ProgramATSAME54PFusesHexFilePath;
                    completeFusePath = _fileService.CompleteATSAME54PFusesHexFilePath;
                    break;
                case ChipType.ATSAMD51J18A:
                case ChipType.ATSAMD51J19A:
                    programFusePath = _fileService.ProgramATSAMD51JFusesHexFilePath;
                    completeFusePath = _fileService.CompleteATSAMD51JFusesHexFilePath;
                    break;
                default:
                    throw new Exception("Could find selected chips fuse files");
            }

            // The sequence programs the initial fuse file, erases the chip, flashes the bootloader
            // hex, then programs the completion fuse file, each against the detected chip.
            AtmelAPIOperations.ProgramFuses(programFusePath, Tool.SAMICE, Interface.SWD, chipType, Format.Hex, 804000);
            AtmelAPIOperations.EraseChip(Tool.SAMICE, Interface.SWD, chipType);
            AtmelAPIOperations.FlashBinary(_fileService.GetBootloaderFilePath(bootloaderBinaryDefinition.FileName), Tool.SAMICE, Interface.SWD,
                chipType, Format.Hex);
            AtmelAPIOperations.ProgramFuses(completeFusePath, Tool.SAMICE, Interface.SWD, chipType, Format.Hex,
                804000);
        }

        public void ATMELEraseChip(HardwareID hardwareID)
        {
            // Erases whichever mapped chip is detected first, without flashing anything
            // afterwards.
            var chipTypes = PrivateMapHardwareIDToATMELChipTypes(hardwareID);
            var chipType = PrivateGetConnectedChip(chipTypes);

            AtmelAPIOperations.EraseChip(Tool.SAMICE, Interface.SWD, chipType);
        }

        private async Task<MIDALORConnectionData> PrivateGetConnectionData()
        {
            return await _MIDALORLibrary.Operations.GetConnectionData();
        }

        /// <summary>
        /// Tries each candidate in order and stops at the first that reports connected, throwing if
        /// none does.
        /// </summary>
        private ChipType PrivateGetConnectedChip(IEnumerable<ChipType> chipTypes)
        {
            var result = false;
            var index = 0;
            do
            {
                result = AtmelAPIOperations.IsConnectedToChipType(Tool.SAMICE, Interface.SWD, chipTypes.ElementAt(index));
                index++;
            } while (result == false && index < chipTypes.Count());

            if (!result) throw new Exception("Could not connect to any chips related to the specified hardware ID");

            // Index was incremented after the successful probe, so the match is one back: with
            // [J18A, J19A] where only J19A answers, index ends at 2 and element 1 is returned.
            return chipTypes.ElementAt(index - 1);
        }

        private IEnumerable<ChipType> PrivateMapHardwareIDToATMELChipTypes(HardwareID hardwareID)
        {
            var chipTypes = new List<ChipType>();

            switch (hardwareID)
            {
                // SAME54 and SAMD51 both map to the single ATSAME54P20A chip, while the v2 to v4
                // IDs yield two candidates probed in list order.
                case HardwareID.SAME54:
                case HardwareID.SAMD51:
                    chipTypes.Add(ChipType.ATSAME54P20A);
                    break;
                case HardwareID.SAMC21:
                    chipTypes.Add(ChipType.ATSAMC21N18A);
                    break;
                case HardwareID.SAMD51v2:
                case HardwareID.SAMD51v3:
                case HardwareID.SAMD51v4:
                    chipTypes.Add(ChipType.ATSAMD51J18A);
                    chipTypes.Add(ChipType.ATSAMD51J19A);
                    break;
                default:
                    throw new Exception("Could not map hardware ID to chip type");
            }

            return chipTypes;
        }
    }
}
