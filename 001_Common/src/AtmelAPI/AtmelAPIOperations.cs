/*
 * Wraps a command-line programmer executable. Each method builds one argument string from the
 * tool, interface and chip enums and runs it through ProcessLibrary.RunCommand, which blocks until
 * the process ends. The write and erase methods throw on any nonzero exit code, while the
 * connection check returns it as false. No state is kept between calls.
 */
using System;

using AtmelAPI.Common;
using ExtensionsLibrary;

namespace AtmelAPI
{
    public static class AtmelAPIOperations
    {
        public static void ProgramFuses(string fusesFilePath, Tool tool, Interface physicalInterface, ChipType chipType, Format format, int hexOffset) 
        {
            // This is the same command as FlashBinary with a trailing -fs flag added. The file
            // path is quoted so that a path containing spaces stays one argument.
            int exitCode = ProcessLibrary.RunCommand(FileHandler.AtmelExecutablePath, $"-t {tool.GetDescription()} -i {physicalInterface.GetDescription()} -d {chipType.GetDescription()} program --format {format.GetDescription()} -o 0x{hexOffset} -f \"{fusesFilePath}\" -fs");

            if (exitCode != 0)
            {
                throw new Exception($"Exited with code {exitCode}");
            }
        }

        public static void FlashBinary(string binaryFilePath, Tool tool, Interface physicalInterface, ChipType chipType, Format format, int hexOffset = 0)
        {
            int exitCode = ProcessLibrary.RunCommand(FileHandler.AtmelExecutablePath, $"-t {tool.GetDescription()} -i {physicalInterface.GetDescription()} -d {chipType.GetDescription()} program --format {format.GetDescription()} -o 0x{hexOffset} -f \"{binaryFilePath}\"");

            if (exitCode != 0)
            {
                throw new Exception($"Exited with code {exitCode}");
            }
        }

        public static void EraseChip(Tool tool, Interface physicalInterface, ChipType chipType) 
        {
            int exitCode = ProcessLibrary.RunCommand(FileHandler.AtmelExecutablePath, $"-t {tool.GetDescription()} -i {physicalInterface.GetDescription()} -d {chipType.GetDescription()} chiperase");

            if (exitCode != 0)
            {
                throw new Exception($"Exited with code {exitCode}");
            }
        }

        public static bool IsConnectedToChipType(Tool tool, Interface physicalInterface, ChipType chipType) 
        {
            int exitCode = ProcessLibrary.RunCommand(FileHandler.AtmelExecutablePath, $"-t {tool.GetDescription()} -i {physicalInterface.GetDescription()} -d {chipType.GetDescription()} info");

            // A nonzero exit from the info command is returned as false rather than thrown, so
            // every failure of the tool reads as not connected.
            return exitCode == 0;            
        }
    }
}
