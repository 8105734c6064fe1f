/*
 * Declares serial port operations: byte reads and writes with timeouts, opening, closing and
 * disposal.
 */
namespace SerialLibrary.Port.Interfaces;

public interface ISerialPort
{
	public int WriteTimeout { get; set; }
	public int ReadTimeout { get; set; }

	int Read(byte[] readBuffer, int expectedSize);
	void Write(byte[] bytes, int expectedSize);
	void Open();
	void Close();

	void Dispose();
}
