// Stand-in for WMI (System.Management) off Windows, with only what SerialLibrary calls.
// Its devices are files in one folder (WMI_DEVICES, else wmi-devices in the temp folder), each holding
// "DeviceID=<port path>" and "PNPDeviceID=<PnP device ID>" lines; a file's creation is a device arrival
// (EventType 2) and its deletion a removal (EventType 3). Only the event watcher holds anything to dispose.
using System.Collections;

namespace System.Management;

internal static class Devices
{
	internal static string Folder =>
		Environment.GetEnvironmentVariable("WMI_DEVICES") ?? Path.Combine(Path.GetTempPath(), "wmi-devices");

	internal static IEnumerable<ManagementObject> Read()
	{
		if (!Directory.Exists(Folder))
			yield break;

		foreach (var file in Directory.GetFiles(Folder))
		{
			string[] lines;

			try
			{
				lines = File.ReadAllLines(file);
			}
			catch (IOException)
			{
				// Unplugged while it was read.
				continue;
			}

			var properties = new Dictionary<string, object?>();

			foreach (var line in lines)
			{
				var separator = line.IndexOf('=');

				if (separator > 0)
					properties[line[..separator]] = line[(separator + 1)..];
			}

			yield return new ManagementObject(properties);
		}
	}
}

public class ManagementScope
{
	public ManagementScope(string path)
	{
	}
}

public class ObjectQuery
{
	public ObjectQuery(string queryString)
	{
	}
}

public class WqlEventQuery
{
	public WqlEventQuery(string queryOrEventClassName)
	{
	}
}

public class EnumerationOptions
{
	public TimeSpan Timeout { get; set; }
	public bool ReturnImmediately { get; set; }
}

public class PropertyData
{
	public object? Value { get; }

	internal PropertyData(object? value)
	{
		Value = value;
	}
}

public class PropertyDataCollection
{
	private readonly Dictionary<string, object?> _properties;

	internal PropertyDataCollection(Dictionary<string, object?> properties)
	{
		_properties = properties;
	}

	/// <summary>
	/// Unlike WMI, which throws a ManagementException for a property the object does not have, this
	/// stub returns a PropertyData whose Value is null.
	/// </summary>
	public PropertyData this[string propertyName] => new(_properties.GetValueOrDefault(propertyName));
}

public class ManagementBaseObject : IDisposable
{
	private readonly Dictionary<string, object?> _properties;

	internal ManagementBaseObject(Dictionary<string, object?> properties)
	{
		_properties = properties;
	}

	public PropertyDataCollection Properties => new(_properties);

	public object? this[string propertyName] => _properties.GetValueOrDefault(propertyName);

	public void Dispose()
	{
	}
}

public class ManagementObject : ManagementBaseObject
{
	internal ManagementObject(Dictionary<string, object?> properties) : base(properties)
	{
	}
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
	private readonly List<ManagementObject> _objects;

	internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
	{
		_objects = objects.ToList();
	}

	public IEnumerator GetEnumerator()
	{
		return _objects.GetEnumerator();
	}

	public void Dispose()
	{
	}
}

public class ManagementObjectSearcher : IDisposable
{
	public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
	{
	}

	public ManagementObjectCollection Get()
	{
		// The scope, query and options given to the constructor are ignored, so every device file
		// is returned, where WMI would run the query.
		return new ManagementObjectCollection(Devices.Read());
	}

	public void Dispose()
	{
	}
}

public class EventArrivedEventArgs : EventArgs
{
	public ManagementBaseObject NewEvent { get; }

	internal EventArrivedEventArgs(int eventType)
	{
		NewEvent = new ManagementBaseObject(new Dictionary<string, object?> { ["EventType"] = eventType });
	}
}

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

public class ManagementEventWatcher : IDisposable
{
	private FileSystemWatcher? _watcher;

	public WqlEventQuery? Query { get; set; }

	public event EventArrivedEventHandler? EventArrived;

	public void Start()
	{
		Directory.CreateDirectory(Devices.Folder);

		_watcher = new FileSystemWatcher(Devices.Folder);
		// Every created file raises EventType 2 and every deleted file EventType 3, whatever Query
		// holds, where WMI would deliver only the events its query selects.
		_watcher.Created += (sender, e) => EventArrived?.Invoke(this, new EventArrivedEventArgs(2));
		_watcher.Deleted += (sender, e) => EventArrived?.Invoke(this, new EventArrivedEventArgs(3));
		_watcher.EnableRaisingEvents = true;
	}

	public void Stop()
	{
		_watcher?.Dispose();
		_watcher = null;
	}

	public void Dispose()
	{
		Stop();
	}
}
