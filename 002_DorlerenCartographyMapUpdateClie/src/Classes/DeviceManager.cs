namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Classes
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Dorleren.Cartography.DeviceInteraction;
	using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
	using PortableDeviceApiLib;

	/// <summary>
	/// Keeps the list of attached units: mass-storage drives, MTP units and Dorleren-mode USB units.
	/// </summary>
	public static class DeviceManager
	{
		/// <summary>
		/// Device interface class of the Dorleren-mode USB driver. The real value is not known from the files;
		/// this one is a placeholder.
		/// </summary>
		private static readonly Guid DorlerenUsbInterface = new Guid("2abea866-1b80-4f3d-a12e-e31d5f27949d");

		private static readonly object m_Lock = new object();

		private static List<DorlerenDevice> m_AttachedDevices = new List<DorlerenDevice>();

		/// <summary>
		/// Units found by their MTP device id or USB interface path, so a unit still attached keeps its instance.
		/// </summary>
		private static Dictionary<string, DorlerenDevice> m_DevicesByPath = new Dictionary<string, DorlerenDevice>();

		/// <summary>
		/// Raised on the scanning thread after a rescan changed the list or the update target.
		/// </summary>
		public static event DeviceChange DevicesChanged;

		/// <summary>
		/// Gets the attached units. Never null; each rescan replaces the list, so it can be enumerated while a rescan runs.
		/// </summary>
		public static List<DorlerenDevice> AttachedDevices
		{
			get { return m_AttachedDevices; }
		}

		/// <summary>
		/// Looks for the attached units and points <see cref="RmuConfig.UpdateTarget"/> at the chosen unit, or at null when it is gone.
		/// </summary>
		public static void UpdateAttachedDevices()
		{
			bool isChanged;
			lock (m_Lock)
			{
				var old = m_AttachedDevices;
				var found = new List<DorlerenDevice>();
				var byPath = new Dictionary<string, DorlerenDevice>();

				foreach (var drive in DriveInfo.GetDrives())
				{
					try
					{
						if (drive.IsReady && File.Exists(Path.Combine(drive.Name, @"Dorleren\DorlerenDevice.xml")))
						{
							var kept = old.OfType<MassStorageDevice>().FirstOrDefault(x => x.Drive == drive.Name && x.IsDeviceConnected);
							found.Add(kept ?? new MassStorageDevice(drive.Name));
						}
					}
					catch (Exception ex)
					{
						RmuLogger.Log("Unable to read drive " + drive.Name);
						RmuLogger.Log(ex);
					}
				}

				try
				{
					// A count of 0 asks for the number of units; the interop's ref string holds one id, so one is asked for.
					var manager = new PortableDeviceManagerClass();
					manager.RefreshDeviceList();
					uint count = 0;
					string deviceId = null;
					manager.GetDevices(ref deviceId, ref count);
					if (count > 0)
					{
						count = 1;
						manager.GetDevices(ref deviceId, ref count);
						AddDevice(deviceId, found, byPath, () => new MtpDevice(deviceId));
					}
				}
				catch (Exception ex)
				{
					RmuLogger.Log("Unable to list MTP devices");
					RmuLogger.Log(ex);
				}

				foreach (var devicePath in NativeMethods.GetDeviceInterfacePaths(DorlerenUsbInterface))
				{
					AddDevice(devicePath, found, byPath, () => new DorlerenModeDevice(devicePath));
				}

				foreach (var gone in m_DevicesByPath.Where(x => !byPath.ContainsKey(x.Key)).Select(x => x.Value).OfType<IDisposable>())
				{
					gone.Dispose();
				}

				m_DevicesByPath = byPath;
				m_AttachedDevices = found;

				var target = RmuConfig.UpdateTarget;
				if (!RmuConfig.IsStandalone)
				{
					RmuConfig.UpdateTarget = found.FirstOrDefault(x => x.UnitID == RmuConfig.UpdateTargetId);
				}

				isChanged = found.Count != old.Count || found.Except(old).Any() || target != RmuConfig.UpdateTarget;
			}

			RmuLogger.Log("{0} device(s) attached", m_AttachedDevices.Count);
			if (isChanged && DevicesChanged != null)
			{
				DevicesChanged();
			}
		}

		/// <summary>
		/// Adds the unit at an MTP device id or USB interface path, keeping the instance of a unit still attached.
		/// A Dorleren-mode unit that is not switched on is left out.
		/// </summary>
		private static void AddDevice(string path, List<DorlerenDevice> found, Dictionary<string, DorlerenDevice> byPath, Func<DorlerenDevice> create)
		{
			try
			{
				DorlerenDevice device;
				if (!m_DevicesByPath.TryGetValue(path, out device))
				{
					device = create();
				}

				var dorlerenModeDevice = device as DorlerenModeDevice;
				if (dorlerenModeDevice != null && !dorlerenModeDevice.IsDeviceOn())
				{
					dorlerenModeDevice.Dispose();
					return;
				}

				byPath[path] = device;
				found.Add(device);
			}
			catch (Exception ex)
			{
				RmuLogger.Log("Unable to open device " + path);
				RmuLogger.Log(ex);
			}
		}
	}
}
