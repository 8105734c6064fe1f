/*
 * Finds the files kept in the Binaries folder beside the application. It reads
 * BinariesManifest.json into BinariesManifest, reads firmware and bootloader images from their own
 * subfolders, and builds the paths of the fuse hex files and the user guide. BinariesManifest
 * stays an empty definition until LoadRequiredFiles has run.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using TelteVex.Definitions.BinariesManifest;

namespace TelteVex.Infrastructure.Services.MultiLayer
{
    public class FileService
    {
        private static readonly string _binariesDirectory = Path.Combine(AppContext.BaseDirectory, "Binaries");

        /// <summary>
        /// Fields are serialized as well as properties, and enums are read and written by name
        /// rather than by number.
        /// </summary>
        private static readonly JsonSerializerOptions _manifestOptions = new()
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public BinariesManifestDefinition BinariesManifest { get; private set; } = new();

        public string ProgramATSAME54PFusesHexFilePath => Path.Combine(_binariesDirectory, "Fuses", "ProgramATSAME54PFuses.hex");
        public string CompleteATSAME54PFusesHexFilePath => Path.Combine(_binariesDirectory, "Fuses", "CompleteATSAME54PFuses.hex");
        public string ProgramATSAMD51JFusesHexFilePath => Path.Combine(_binariesDirectory, "Fuses", "ProgramATSAMD51JFuses.hex");
        public string CompleteATSAMD51JFusesHexFilePath => Path.Combine(_binariesDirectory, "Fuses", "CompleteATSAMD51JFuses.hex");

        public string UserGuideFilePath => Path.Combine(AppContext.BaseDirectory, "UserGuide.md");

        public void LoadRequiredFiles()
        {
            string manifest = File.ReadAllText(Path.Combine(_binariesDirectory, "BinariesManifest.json"));

            // If the file is missing, ReadAllText throws before this assignment, so
            // BinariesManifest keeps its earlier value.
            BinariesManifest = JsonSerializer.Deserialize<BinariesManifestDefinition>(manifest, _manifestOptions)!;
        }

        public byte[] OpenFirmware(string fileName)
        {
            return ReadBytes(Path.Combine(_binariesDirectory, "Firmware", fileName));
        }

        public string GetBootloaderFilePath(string fileName)
        {
            return Path.Combine(_binariesDirectory, "Bootloader", fileName);
        }

        public byte[] OpenBootloader(string fileName)
        {
            return ReadBytes(GetBootloaderFilePath(fileName));
        }

        public byte[] ReadBytes(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
