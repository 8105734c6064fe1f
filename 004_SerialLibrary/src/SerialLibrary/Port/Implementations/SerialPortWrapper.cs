/*
 * Adapts System.IO.Ports.SerialPort to ISerialPort. Each call and both timeout properties are
 * forwarded to a single SerialPort, which is created from a port name and baud rate.
 */
using SerialLibrary.Port.Interfaces;
using System.IO.Ports;

namespace SerialLibrary.Port.Implementations;

public class SerialPortWrapper : ISerialPort
{
	private readonly SerialPort _serialPort;

	public int WriteTimeout { get => _serialPort.WriteTimeout; set => _serialPort.WriteTimeout = value; }
	public int ReadTimeout { get => _serialPort.ReadTimeout; set => _serialPort.ReadTimeout = value; }

	public SerialPortWrapper(string portName, int baudRate)
	{
		_serialPort = new SerialPort(portName, baudRate);
	}

	/// <summary>
	/// Fills the buffer starting at index 0 and returns the number of bytes actually read, which
	/// may be fewer than expectedSize.
	/// </summary>
	public int Read(byte[] readBuffer, int expectedSize)
	{
		return _serialPort.Read(readBuffer, 0, expectedSize);
	}

	public void Write(byte[] bytes, int expectedSize)
	{
		_serialPort.Write(bytes, 0, expectedSize);
	}

	public void Open()
	{
		_serialPort.Open();
	}
	public void Close()
	{
		_serialPort.Close();
	}

	public void Dispose()
	{
		_serialPort.Dispose();
	}
}
