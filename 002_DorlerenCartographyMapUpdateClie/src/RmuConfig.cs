namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml.Linq;
	using Dorleren.Cartography.DeviceInteraction;
	using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;

	/// <summary>
	/// State of the update session, shared by the screens and worker threads.
	/// </summary>
	public static class RmuConfig
	{
		private static volatile DorlerenDevice m_UpdateTarget;

		/// <summary>
		/// Gets or sets a value indicating whether the downloaded map files are kept (-saveFiles).
		/// </summary>
		public static bool IsSavingFiles { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the registry asks to keep the map files (SaveMapFiles=1).
		/// </summary>
		public static bool IsForceSave { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether a map DVD is present.
		/// </summary>
		public static bool IsInstallFromDvd { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the unit is chosen by serial number, without a device.
		/// </summary>
		public static bool IsStandalone { get; set; }

		/// <summary>
		/// Gets or sets the licence texts by provider ("Dorleren", "Navteq" or an EULA code).
		/// </summary>
		public static Dictionary<string, string> EulaTexts { get; set; }

		/// <summary>
		/// Gets or sets the unit to update; null while it is unplugged. Setting a unit also sets <see cref="UpdateTargetId"/>.
		/// </summary>
		public static DorlerenDevice UpdateTarget
		{
			get
			{
				return m_UpdateTarget;
			}

			set
			{
				m_UpdateTarget = value;
				if (value != null)
				{
					UpdateTargetId = value.UnitID;
				}
			}
		}

		/// <summary>
		/// Gets or sets the unit id of the unit to update.
		/// </summary>
		public static uint UpdateTargetId { get; set; }

		/// <summary>
		/// Gets or sets the description of the unit found by serial number.
		/// </summary>
		public static string UpdateTargetStandaloneDesc { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the update target is a locked data card.
		/// </summary>
		public static bool IsCardLocked { get; set; }

		/// <summary>
		/// Gets or sets the id of the locked data card.
		/// </summary>
		public static uint UpdateCardId { get; set; }

		/// <summary>
		/// Gets or sets the unlock codes of the maps already on this computer.
		/// </summary>
		public static List<string> ComputerUnlockCodes { get; set; }

		/// <summary>
		/// Gets or sets the map updates the unit can get.
		/// </summary>
		public static List<MapUpdateVersionResponse> AvailableMapInfo { get; set; }

		/// <summary>
		/// Gets or sets the measured bandwidth in Kb/s; 0 until measured.
		/// </summary>
		public static double Bandwidth { get; set; }

		/// <summary>
		/// Gets or sets the chosen update; null until the product key is known.
		/// </summary>
		public static MapUpdateVersionResponse UpdateInfo { get; set; }

		/// <summary>
		/// Gets or sets the answer of the activation.
		/// </summary>
		public static MapUpdateActivatorResponse ActivateServiceResponse { get; set; }

		/// <summary>
		/// Gets or sets the region to install, one of the activation's allowable regions.
		/// </summary>
		public static GetMapRegionInfo SelectedRegion { get; set; }

		/// <summary>
		/// Gets or sets where the map is installed.
		/// </summary>
		public static InstallLocations InstallLocation { get; set; }

		/// <summary>
		/// Gets or sets the folder of the computer install.
		/// </summary>
		public static string ComputerInstallPath { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the user accepted to install on the SD card.
		/// </summary>
		public static bool IsSdInstallOk { get; set; }

		/// <summary>
		/// Gets or sets the Lifetime Updater configuration to write to <see cref="LmuFilePath"/>.
		/// </summary>
		public static XElement LifetimeConfig { get; set; }

		/// <summary>
		/// Gets the path of the Lifetime Updater configuration (lmuconfig.xml).
		/// </summary>
		public static string LmuFilePath
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dorleren\Lifetime Updater\lmuconfig.xml");
			}
		}
	}
}
