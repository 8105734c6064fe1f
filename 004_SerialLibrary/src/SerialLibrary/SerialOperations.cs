/*
 * Static helpers for Windows serial work. They find ports by USB PID through WMI queries, run IO
 * under one shared single-slot semaphore that opens and closes the port around a caller's action,
 * write packets and read back raw bytes or a marshaled struct, and pass device-change
 * notifications to registered async callbacks. Send and SendReceive expect an already open port,
 * so they are meant to run inside a RunIO action. The callback dictionaries and the watcher are
 * shared static state. The watcher is created on the first registration and torn down once both
 * dictionaries are empty.
 */
using ExtensionsLibrary;
using SerialLibrary.Port.Implementations;
using SerialLibrary.Port.Interfaces;
using System.Collections.Concurrent;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SerialLibrary;

public static class SerialOperations
{
	/// <summary>
	/// One slot, so at most one RunIO body runs at a time across all callers and ports.
	/// </summary>
	public static SemaphoreSlim IOSemaphore { get; private set; } = new(1, 1);

	private static ManagementEventWatcher _usbEventWatcher;

	private static readonly SemaphoreSlim _eventProcessingSemaphore = new(1, 1);

	private static ConcurrentDictionary<Guid, Func<Task>> _connectedActionsByGuid = new();

	private static ConcurrentDictionary<Guid, Func<Task>> _disconnectedActionsByGuid = new();

	private static SerialEventType _lastProcessedEvent;

	/// <summary>
	/// Blocking callers wait for the slot; non-blocking callers fail at once with
	/// SemaphoreAcquisitionException. The port is opened only after the slot is held and is closed
	/// afterwards. Unlike the non-generic overload, this one lets a Close failure propagate and
	/// does not dispose the port.
	/// </summary>
	public static async Task<T> RunIO<T>(Func<Task<T>> action, ISerialPort port, bool isBlocking = false)
	{
		if (isBlocking)
			await IOSemaphore.WaitAsync();
		else
		{
			// A zero timeout makes Wait return false immediately instead of waiting when another
			// IO holds the slot.
			var couldAcquire = IOSemaphore.Wait(0);

			if (!couldAcquire)
				throw new SemaphoreAcquisitionException("Could not acquire semaphore");
		}

		try
		{
			port.Open();

			return await action.Invoke();
		}
		catch
		{
			throw;
		}
		finally
		{
			try
			{
				port.Close();
			}
			catch
			{
				throw;
			}
			finally
			{
				// Nested finally releases the slot even if Close throws; otherwise every later
				// RunIO would wait or throw indefinitely.
				IOSemaphore.Release();
			}
		}
	}

	/// <summary>
	/// Run blocking or non-blocking IO operation with transactional management.
	/// </summary>
	/// <param name="action">Action to perform.</param>
	/// <param name="isBlocking">Flag to indicate whether the operation should block while performing IO.</param>
	public static async Task RunIO(Func<Task> action, ISerialPort port, bool isBlocking = false)
	{
		if (isBlocking)
			await IOSemaphore.WaitAsync();
		else
		{
			var couldAcquire = IOSemaphore.Wait(0);

			if (!couldAcquire)
				throw new SemaphoreAcquisitionException("Could not acquire semaphore");
		}

		try
		{
			port.Open();

			await action.Invoke();
		}
		catch
		{
			throw;
		}
		finally
		{
			try
			{
				// Close errors are swallowed here so that Dispose still runs on the port after
				// each call.
				try
				{
					port.Close();
				}
				catch
				{
				}

				port.Dispose();
			}
			finally
			{
				IOSemaphore.Release();
			}
		}
	}

	/// <summary>
	/// Finds serial ports based on a device's USB PID and assembles a list of port wrapper objects for those devices with the specified baud rate.
	/// </summary>
	/// <param name="pid">USB PID</param>
	/// <param name="baudRate">Rate to communicate on port.</param>
	/// <returns>A list of port wrapper objects.</returns>
	public static List<ISerialPort> GetSerialPorts(string pid, int baudRate)
	{
		List<ISerialPort> ports = new();

		// Targets the WMI cimv2 namespace of the local machine.
		ManagementScope managementScope = new(@"\\" + Environment.MachineName + @"\root\cimv2");

		ObjectQuery objectQuery = new("Select * from Win32_SerialPort");

		EnumerationOptions options = new();

		// Enumeration gives up after one second; with ReturnImmediately false, the query runs to
		// completion before iteration.
		options.Timeout = TimeSpan.FromSeconds(1);
		options.ReturnImmediately = false;

		using ManagementObjectSearcher searcher = new(managementScope, objectQuery, options);

		using ManagementObjectCollection deviceCollection = searcher.Get();


		foreach (ManagementObject device in deviceCollection)
		{
			// A device whose properties throw is skipped so the rest of the scan continues.
			try
			{
				// The capture stops at the next backslash, so "USB\VID_1234&PID_ABCD\5&0" yields
				// "ABCD". "PID_ABCD&MI_00\..." yields "ABCD&MI_00", which fails the exact,
				// case-sensitive comparison below.
				var pidMatch = Regex.Match(device["PNPDeviceID"]?.ToString() ?? string.Empty, @"PID_([^\\]+)");

				if (pidMatch.Success)
				{
					string matchingPid = pidMatch.Groups[1].Value;

					if (matchingPid == pid)
					{
						string portName = device["DeviceID"].ToString() ?? string.Empty;

						ports.Add(new SerialPortWrapper(portName, baudRate));
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Each enumerated WMI object is disposed whether or not it matched.
				device.Dispose();
			}
		}

		return ports;
	}

	/// <summary>
	/// Check if serial port exists based on device's USB PID.
	/// </summary>
	/// <param name="pid">USB PID</param>
	/// <returns>Returns true if serial port exists, else false.</returns>
	public static bool PortExists(string pid)
	{
		var portFound = false;

		ManagementScope managementScope = new(@"\\" + Environment.MachineName + @"\root\cimv2");

		// Queries all PnP entities rather than Win32_SerialPort, so any device with a matching PID
		// counts, serial or not.
		ObjectQuery objectQuery = new("Select * from Win32_PnPEntity");

		EnumerationOptions options = new();

		options.Timeout = TimeSpan.FromSeconds(1);
		options.ReturnImmediately = false;

		using ManagementObjectSearcher searcher = new(managementScope, objectQuery, options);

		using ManagementObjectCollection deviceCollection = searcher.Get();

		foreach (ManagementObject device in deviceCollection.Cast<ManagementObject>())
		{
			using (device)
			{
				var pidMatch = Regex.Match(device["PNPDeviceID"]?.ToString() ?? string.Empty, @"PID_([^\\]+)");

				if (pidMatch.Success)
				{
					string matchingPid = pidMatch.Groups[1].Value;

					if (matchingPid == pid)
					{
						portFound = true;
						// Stops at the first match; the using block still disposes the current
						// device.
						break;
					}
				}
			}
		}

		return portFound;
	}

	/// <summary>
	/// Acquire data response to a byte after writing.
	/// 
	/// Port should be opened before calling this method.
	/// </summary>
	public static async Task<byte[]> SendReceive(ISerialPort port, byte[] packetData, int millisecondsTimeout = 0)
	{
		// Reads in 64-byte chunks until the running total reaches 64. For example, reads of 40 and
		// then 30 bytes end the loop and return all 70 bytes.
		var readBuffer = new byte[64];

		List<byte> completeBuffer = new();

		var totalBytesRead = 0;

		await Task.Run(() =>
		{
			try
			{
				if (IsPortValid(port) == false)
					throw new Exception("Port is invalid");

				port.WriteTimeout = millisecondsTimeout;
				port.ReadTimeout = millisecondsTimeout;

				port.Write(packetData, packetData.Length);

				do
				{
					var bytesRead = port.Read(readBuffer, readBuffer.Length);

					totalBytesRead += bytesRead;

					completeBuffer.AddRange(readBuffer.Take(bytesRead));
				}
				while (totalBytesRead < readBuffer.Length);
			}
			catch (TimeoutException)
			{
				// Timeouts are rethrown as a plain Exception with a fixed message, so callers
				// cannot catch TimeoutException specifically.
				throw new Exception("The operation timed out.");
			}
			catch (Exception)
			{
				throw;
			}
		});

		return completeBuffer.ToArray();
	}

	/// <summary>
	/// Acquire data response to a struct after writing.
	/// 
	/// Port should be opened before calling this method.
	/// </summary>
	public static async Task<T> SendReceive<T>(ISerialPort port, byte[] packetData, int millisecondsTimeout = 0) where T : struct
	{
		var readBuffer = new byte[64];

		List<byte> completeBuffer = new();

		// The loop reads until at least the marshaled size of T has arrived. For a 12-byte struct,
		// a single read returning 20 bytes ends it with 20 bytes buffered.
		var expectedDataSize = Marshal.SizeOf<T>();

		await Task.Run(() =>
		{
			try
			{
				if (IsPortValid(port) == false)
					throw new Exception("Port is invalid");

				port.WriteTimeout = millisecondsTimeout;
				port.ReadTimeout = millisecondsTimeout;

				port.Write(packetData, packetData.Length);

				do
				{
					var bytesRead = port.Read(readBuffer, readBuffer.Length);

					completeBuffer.AddRange(readBuffer.Take(bytesRead));
				}
				while (completeBuffer.Count < expectedDataSize);
			}
			catch (TimeoutException)
			{
				throw new Exception("The operation timed out.");
			}
			catch (Exception)
			{
				throw;
			}
		});

		// Conversion is delegated to ToStructure from ExtensionsLibrary.
		return completeBuffer.ToStructure<T>();
	}

	/// <summary>
	/// Send data without response after writing.
	/// 
	/// Port should be opened before calling this method.
	/// </summary>
	public static async Task Send(ISerialPort port, byte[] packetData, int millisecondsTimeout = 0)
	{
		await Task.Run(() =>
		{
			try
			{
				if (IsPortValid(port) == false)
					throw new Exception("Port is invalid");

				port.WriteTimeout = millisecondsTimeout;

				port.Write(packetData, packetData.Length);
			}
			catch (Exception)
			{
				// Every failure, including a null port or a timeout, becomes a generic Exception
				// with this fixed message; the original is not attached.
				throw new Exception("An error occurred sending data");
			}
		});
	}

	/// <summary>
	/// Register action to execute upon trigger of a device disconnected or device connected event.
	/// </summary>
	/// <returns>Guid tied to device event.</returns>
	public static Guid RegisterSerialEvent(SerialEventType eventType, Func<Task> deviceEvent)
	{
		// The watcher is created only when none exists. Fresh dictionaries are made at the same
		// time, so handlers registered before a full teardown are not carried over.
		if (_usbEventWatcher == null)
		{
			_usbEventWatcher = new ManagementEventWatcher();

			_usbEventWatcher.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");

			_disconnectedActionsByGuid = new ConcurrentDictionary<Guid, Func<Task>>();
			_connectedActionsByGuid = new ConcurrentDictionary<Guid, Func<Task>>();

			_usbEventWatcher.EventArrived += (sender, e) =>
			{
				// Handling moves to the thread pool so the WMI callback returns immediately;
				// ordering between events relies on _eventProcessingSemaphore.
				Task.Run(() => HandleEventActionsAsync(e));
			};

			_usbEventWatcher.Start();
		}

		// Stays Guid.Empty, with nothing registered, for any event type other than the two
		// members.
		var guid = Guid.Empty;

		if (eventType == SerialEventType.DeviceDisconnected)
		{
			guid = Guid.NewGuid();

			_disconnectedActionsByGuid.TryAdd(guid, deviceEvent);
		}
		else if (eventType == SerialEventType.DeviceConnected)
		{
			guid = Guid.NewGuid();

			_connectedActionsByGuid.TryAdd(guid, deviceEvent);
		}

		return guid;
	}

	/// <summary>
	/// Unregister device event via guid provided during registration.
	/// </summary>
	public static void UnregisterSerialEvent(Guid guid)
	{
		// A guid lives in only one dictionary, but the caller need not say which, so removal is
		// tried in both.
		lock (_connectedActionsByGuid)
		{
			_connectedActionsByGuid.TryRemove(guid, out _);
		}

		lock (_disconnectedActionsByGuid)
		{
			_disconnectedActionsByGuid.TryRemove(guid, out _);
		}

		// Once no callbacks remain, the watcher is stopped and released; the next registration
		// builds a new one.
		if (_connectedActionsByGuid.Count == 0 && _disconnectedActionsByGuid.Count == 0)
		{
			_usbEventWatcher?.Stop();

			_usbEventWatcher?.Dispose();

			_usbEventWatcher = null;
		}
	}

	private static async Task HandleEventActionsAsync(EventArrivedEventArgs e)
	{
		// Serializes event processing so callback batches never overlap and _lastProcessedEvent is
		// updated by one task at a time.
		await _eventProcessingSemaphore.WaitAsync();

		try
		{
			var eventTypeValue = Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);

			// Only EventType codes matching SerialEventType members are handled; others are
			// ignored.
			if (Enum.IsDefined(typeof(SerialEventType), eventTypeValue))
			{
				SerialEventType eventType = Enum.Parse<SerialEventType>(eventTypeValue.ToString());

				if (eventType == SerialEventType.DeviceDisconnected)
				{
					// Repeated events of the same type are dropped until the opposite type
					// arrives. Two consecutive connect events run the connect callbacks once. The
					// initial default of 0 matches neither member, so the first event of either
					// type always runs.
					if (_lastProcessedEvent != SerialEventType.DeviceDisconnected)
					{
						_lastProcessedEvent = SerialEventType.DeviceDisconnected;

						foreach (var guidAction in _disconnectedActionsByGuid.Values)
						{
							// Callbacks are awaited one after another, so a slow callback delays
							// the rest.
							await guidAction.Invoke();
						}
					}
				}
				else if (eventType == SerialEventType.DeviceConnected)
				{
					if (_lastProcessedEvent != SerialEventType.DeviceConnected)
					{
						_lastProcessedEvent = SerialEventType.DeviceConnected;

						foreach (var guidAction in _connectedActionsByGuid.Values)
						{
							await guidAction.Invoke();
						}
					}
				}
			}
		}
		finally
		{
			_eventProcessingSemaphore.Release();
		}
	}

	private static bool IsPortValid(ISerialPort port)
	{
		return port != null;
	}
}

/// <summary>
/// The numeric values are the EventType codes compared in HandleEventActionsAsync, so changing them
/// changes which notifications are recognized.
/// </summary>
public enum SerialEventType
{
	DeviceConnected = 2,
	DeviceDisconnected = 3,
}
