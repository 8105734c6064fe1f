// Stand-in for a MIDALOR board on USB serial, off Windows; see Board.cs and README.
// dotnet run --project stubs/MIDALORBoard -- [2|3] [firmware|bootloader]
using System.Runtime.InteropServices;

using MIDALORBoard;
using ProtocolsLibrary.MIDALOR;

int protocolVersion = args.Length > 0 ? int.Parse(args[0]) : 2;
BinaryType runningBinaryType = args.Length > 1 && args[1] == "bootloader" ? BinaryType.Bootloader : BinaryType.FirmwareAppCode;

using Board board = new(protocolVersion, runningBinaryType);
using ManualResetEventSlim stopped = new();
using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); });
using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });

Console.WriteLine($"MIDALOR board stand-in, protocol {protocolVersion}, {runningBinaryType}, on {board.PortName}");

stopped.Wait();
