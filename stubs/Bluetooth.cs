// Stand-in for the 32feet.NET 3.x Bluetooth library, the radio and the devices in range: only
// the members that WiiKoonekt calls. The devices in range are the lines of the text file that
// the environment variable BLUETOOTH_DEVICES names, "address;name", with a third field "paired"
// for a device that the radio remembers from an earlier pairing. The file is read afresh on each
// search and Refresh, so deleting a line is a device switched off, and deleting the file the
// radio turned off.
using System;
using System.Collections.Generic;
using System.IO;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Bluetooth
{
	public enum RadioMode { Connectable }

	public class BluetoothRadio
	{
		// What the radio remembers: the services enabled on each address it has seen, and the
		// addresses connected now.
		internal static Dictionary<string, List<Guid>> Services = new Dictionary<string, List<Guid>>();
		internal static List<string> Connections = new List<string>();

		public static BluetoothRadio PrimaryRadio
		{
			get
			{
				if (Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES") == null)
					throw new InvalidOperationException("(pas de radio : BLUETOOTH_DEVICES n'est pas défini)");
				return new BluetoothRadio();
			}
		}

		public RadioMode Mode { get; set; }

		// Each device in range as { address, name }.
		internal static List<string[]> DevicesInRange()
		{
			List<string[]> devices = new List<string[]>();
			foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES")))
			{
				string[] fields = line.Split(';');
				if (fields.Length < 2) continue;
				if (!Services.ContainsKey(fields[0]))
				{
					Services[fields[0]] = new List<Guid>();
					if (fields.Length > 2 && fields[2] == "paired")
						Services[fields[0]].Add(BluetoothService.HumanInterfaceDevice);
				}
				devices.Add(fields);
			}
			return devices;
		}
	}

	public static class BluetoothSecurity
	{
		public static void RemoveDevice(string address)
		{
			BluetoothRadio.Services[address] = new List<Guid>();
			BluetoothRadio.Connections.Remove(address);
		}
	}

	public static class BluetoothService
	{
		public static readonly Guid HumanInterfaceDevice = new Guid("00001124-0000-1000-8000-00805F9B34FB");
	}
}

namespace InTheHand.Net.Sockets
{
	public class BluetoothClient
	{
		// The search returns at once; the second argument is not used.
		public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, int inquiryLength)
		{
			List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
			foreach (string[] device in BluetoothRadio.DevicesInRange())
				if (found.Count < maxDevices)
					found.Add(new BluetoothDeviceInfo(device[0], device[1]));
			return found.ToArray();
		}
	}

	public class BluetoothDeviceInfo
	{
		internal BluetoothDeviceInfo(string address, string name)
		{
			DeviceAddress = address;
			DeviceName = name;
			Connected = BluetoothRadio.Connections.Contains(address);
		}

		public string DeviceAddress { get; private set; }
		public string DeviceName { get; private set; }
		public bool Connected { get; private set; }

		public Guid[] InstalledServices
		{
			get { return BluetoothRadio.Services[DeviceAddress].ToArray(); }
		}

		// A device out of range loses its connection.
		public void Refresh()
		{
			Connected = false;
			foreach (string[] device in BluetoothRadio.DevicesInRange())
				if (device[0] == DeviceAddress)
				{
					DeviceName = device[1];
					Connected = BluetoothRadio.Connections.Contains(DeviceAddress);
				}
			if (!Connected)
				BluetoothRadio.Connections.Remove(DeviceAddress);
		}

		// Enabling HID connects the device, as long as HID wasn't enabled already: a remembered
		// pairing has to be removed first. Disabling it disconnects.
		public void SetServiceState(Guid service, bool state)
		{
			List<Guid> services = BluetoothRadio.Services[DeviceAddress];
			bool wasEnabled = services.Remove(service);
			if (state)
				services.Add(service);
			if (service != BluetoothService.HumanInterfaceDevice)
				return;
			if (!state)
				BluetoothRadio.Connections.Remove(DeviceAddress);
			else if (!wasEnabled)
				BluetoothRadio.Connections.Add(DeviceAddress);
		}

		// Two infos of one address are the same device.
		public override bool Equals(object obj)
		{
			BluetoothDeviceInfo other = obj as BluetoothDeviceInfo;
			return other != null && other.DeviceAddress == DeviceAddress;
		}

		public override int GetHashCode()
		{
			return DeviceAddress.GetHashCode();
		}
	}
}
