/*
 * Static helpers for a map update client that find and read the map DVD, call the map update
 * services, record the updated device for a later updater, and build small UI text pieces.
 * Version, activation and validation requests copy their results into RmuConfig.UpdateInfo.
 * Several checks read that shared object, including IsDvdMapCurrent, SaveStatus and
 * GetUpdateComponents, so a version or validation request (or ReadStatus) must run before them.
 * DVD facts are scanned and parsed once and kept in static fields. Status is saved to an encrypted
 * file with its key beside it and read back by ReadStatus.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Dorleren.Cartography.DeviceInteraction;
using Dorleren.Cartography.DeviceInteraction.Classes;
using Dorleren.Cartography.MapUpdate.Client.Core;
using Dorleren.Cartography.MapUpdate.Client.Core.DataClasses;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using Microsoft.Win32;

#endregion

namespace Dorleren.Cartography.MapUpdate.Client.Onetime {
	internal static class Utilities {
		/// <summary>
		/// Feature and flag values for CoInternetSetFeatureEnabled; within this class, SilenceIE is
		/// the only user and passes only FEATURE_DISABLE_NAVIGATION_SOUNDS with
		/// SET_FEATURE_ON_PROCESS.
		/// </summary>
		private const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
		private const int SET_FEATURE_ON_THREAD = 1;
		private const int SET_FEATURE_ON_PROCESS = 2;
		private const int SET_FEATURE_IN_REGISTRY = 4;
		private const int SET_FEATURE_ON_THREAD_LOCALMACHINE = 8;
		private const int SET_FEATURE_ON_THREAD_INTRANET = 16;
		private const int SET_FEATURE_ON_THREAD_TRUSTED = 32;
		private const int SET_FEATURE_ON_THREAD_INTERNET = 64;
		private const int SET_FEATURE_ON_THREAD_RESTRICTED = 128;

		/// <summary>
		///     Enables or disables an Internet Explorer feature control for the embedded browser controls
		/// </summary>
		[DllImport("urlmon.dll")]
		[return: MarshalAs(UnmanagedType.Error)]
		private static extern int CoInternetSetFeatureEnabled(int FeatureEntry, [MarshalAs(UnmanagedType.U4)] int dwFlags,
															  bool fEnable);


		/// <summary>
		///     Gets the Dorleren Map DVD drive if one is available
		/// </summary>
		private static DriveInfo m_DvdDrive;

		/// <summary>
		/// Scans drives only while no match has been cached; once a drive is found it is kept for
		/// the life of the process, but a miss returns null and the scan runs again on the next
		/// read.
		/// </summary>
		public static DriveInfo DvdDrive {
			get {
				if (m_DvdDrive == null) {
					foreach (var drive in DriveInfo.GetDrives()) {
						// A CD-ROM drive counts as the map DVD only when all three marker files
						// exist at its root; the nested checks stop at the first file that is
						// missing.
						if (drive.DriveType == DriveType.CDRom && File.Exists(drive.RootDirectory + @"Windows\Bootstrapper.exe")) {
							if (File.Exists(drive.RootDirectory + @"support\ProductInfo")) {
								if (File.Exists(drive.RootDirectory + @"support\Capabilities.plist")) {
									m_DvdDrive = drive;
									break;
								}
							}
						}
					}
				}

				return m_DvdDrive;
			}
		}

		/// <summary>
		///     Map year read from the DVD configuration
		/// </summary>
		private static int m_DvdYear;

		/// <summary>
		/// Zero means "not read yet", so a missing or non-numeric Year leaves 0 and the config file
		/// is read again on every access; reading throws when no DVD drive is found.
		/// </summary>
		public static int DvdYear {
			get {
				if (m_DvdYear == 0) {
					string version = GetValueFromDvdConfig("Year");
					Int32.TryParse(version, out m_DvdYear);
				}

				return m_DvdYear;
			}
		}

		/// <summary>
		///     Map version read from the DVD configuration
		/// </summary>
		private static int m_DvdVersion;

		/// <summary>
		/// Cached the same way as DvdYear: 0 triggers a fresh read, and a value that fails to parse
		/// stays 0.
		/// </summary>
		public static int DvdVersion {
			get {
				if (m_DvdVersion == 0) {
					string version = GetValueFromDvdConfig("Version");
					Int32.TryParse(version, out m_DvdVersion);
				}

				return m_DvdVersion;
			}
		}

		/// <summary>
		/// Not cached, so the config file is read on every access; an absent or non-boolean value
		/// gives false.
		/// </summary>
		public static bool IsDvdStandalone {
			get {
				bool returnValue;
				Boolean.TryParse(GetValueFromDvdConfig("IsStandalone"), out returnValue);
				return returnValue;
			}
		}

		private static string m_TempFile = null;

		/// <summary>
		/// Holds the path from the most recent GetBandwidth call, or null before it has run.
		/// </summary>
		public static string TempFile {
			get { return m_TempFile; }
		}

		/// <summary>
		///     Returns true if the DVD map information is the same as the CDN map information
		/// </summary>
		/// <returns>True/False</returns>
		public static bool IsDvdMapCurrent() {
			// UpdateInfo is filled by MakeVersionRequest, MakeRegCodeValidationRequest or
			// ReadStatus, so one of them has to run first.
			if(RmuConfig.UpdateInfo == null) {
				throw new Exception("The Get Version service must be called before IsDvdMapCurrent");
			}

			// Both year and version must match, e.g. a DVD of 2015.30 against a service answer of
			// 2015.40 counts as out of date.
			return DvdYear == RmuConfig.UpdateInfo.Year && DvdVersion == RmuConfig.UpdateInfo.Version;
		}


		/// <summary>
		///     Directory for a particular region on the DVD
		/// </summary>
		/// <param name="regionPartNum">Part number for the region</param>
		/// <returns>DirectoryInfo object</returns>
		internal static DirectoryInfo GetDvdRegionDirectory(string regionPartNum) {
			// RootDirectory.Name of a drive is its root such as "D:\", so the result is
			// "D:\IMG\<regionPartNum>".
			return new DirectoryInfo(Path.Combine(DvdDrive.RootDirectory.Name, "IMG", regionPartNum));
		}

		/// <summary>
		///     Returns the image for a particular region on the DVD
		/// </summary>
		internal static BitmapImage GetRegionImageFromDvd(string regionPartNumber) {
			// Builds an absolute file path of the form "D:\IMG\<part>\image.png" for the Uri; the
			// image is read from that path and not checked for existence here.
			return new BitmapImage(new Uri(DvdDrive.RootDirectory.Name + "IMG\\" + regionPartNumber + "\\image.png"));
		}

		/// <summary>
		///     Gets a value from the IxroZa configuration file on the DVD drive
		/// </summary>
		/// <param name="key">Key of the setting to return</param>
		/// <returns>Setting as string</returns>
		private static string GetValueFromDvdConfig(string key) {
			// Every DVD property above goes through here, so they all throw when no map DVD is
			// present.
			if(DvdDrive == null) {
				throw new Exception("No DVD drive found.");
			}

			var configFileLocation = Path.Combine(DvdDrive.RootDirectory.ToString(), "Windows\\IxroZa.exe.config");

			// Reads the application config from the DVD's Windows folder on every call; no parsed
			// copy is kept.
			var document = XElement.Load(configFileLocation, LoadOptions.None);

			// Searches only the <add> children of the first appSettings element by local name, so
			// namespaces are ignored, and the first matching key wins.
			foreach(var add in document.ElementAnyNS("appSettings").ElementsAnyNS("add")) {
				var keyAttrib = add.Attribute("key");

				if(keyAttrib.Value.Equals(key)) {
					string returnValue = add.Attribute("value").Value;

					return returnValue;
				}
			}

			// A missing key yields an empty string, which the callers' TryParse calls turn into 0
			// or false.
			return string.Empty;
		}

		/// <summary>
		///     Returns whether the DVD is configured for DVD only
		/// </summary>
		/// <returns>True/False</returns>
		internal static bool IsUpdateDvdOnly() {
			string dvdOnly = GetValueFromDvdConfig("IsDvdOnly");
			// The empty check comes first because Convert.ToBoolean throws a FormatException on
			// text that is not a boolean, including the empty string.
			return !string.IsNullOrWhiteSpace(dvdOnly) && Convert.ToBoolean(dvdOnly);
		}

		/// <summary>
		///     True when the map files come from a DVD configured DVD-only or holding the current map
		/// </summary>
		internal static bool IsDvdInstall {
			// Short-circuit order matters: IsDvdMapCurrent throws when UpdateInfo is null, and it
			// is only reached when the DVD is not DVD-only.
			get { return RmuConfig.IsInstallFromDvd && (IsUpdateDvdOnly() || IsDvdMapCurrent()); }
		}

		/// <summary>
		///     Returns whether a new PC version of the update client is required to proceed with the update
		/// </summary>
		/// <returns>True/False</returns>
		internal static bool IsNewClientNeeded() {
			// Compares this client's product version with the service's minimum part by part,
			// accepting '.' or ',' as separators.
			var newClientNeeded = false;

			var versionStrings = GetClientVersionString().Split(new[] { '.', ',' });

			var versionInts = RmuConfig.UpdateInfo.MinimumPcVersion.Split(new[] { '.', ',' });

			for(int i = 0; i < versionStrings.Length; i++) {
				if(versionInts.Length <= i) {
					//The AppUpdateSequence info is less than the client version.  If all those versions are the same, the client version is fine.
					//i.e. AppUpdate - 3.1.0.0 vs Client - 3.1.0.0.0
					return false;
				}

				// TryParse overwrites the initial 9 with 0 on failure, so a part that is not a
				// number compares as 0.
				Int32 clientVer = 9, minVer = 9;
				Int32.TryParse(versionStrings[i], out clientVer);
				Int32.TryParse(versionInts[i], out minVer);

				if(minVer != clientVer) {
					return minVer > clientVer;
				}
			}

			//If we made it this far, the minimum version is the same but the App update sequence has more
			//details about the mimimum version (i.e. AppUpdate - 3.1.0.1 vs Client - 3.1.0.0)
			if(versionInts.Length > versionStrings.Length) {
				return true;
			}

			return newClientNeeded;
		}

		/// <summary>
		///     Returns whether a lifetime version is needed
		/// </summary>
		/// <returns>True/False</returns>
		internal static bool IsLifetimeNeeded() {
			// Returns true when the lifetime updater is absent, its version cannot be checked, or
			// the service reports a newer version; it returns false only after a successful check
			// that finds no new version.
			var lifetimeNeeded = false;

			try {
				// Only a SecurityException from the registry is caught below; other failures
				// propagate to the caller.
				using(var lifetimeKey = Registry.LocalMachine.OpenSubKey("Software\\Dorleren\\Lifetime")) {
					if(lifetimeKey != null) {
						var installLocation = Convert.ToString(lifetimeKey.GetValue("InstallLocation"));
						if(!String.IsNullOrEmpty(installLocation)) {
							var lifetimeFilepath = Path.Combine(installLocation, "DorlerenLifetime.exe");
							// A registry entry whose executable is missing means lifetime must be
							// installed again.
							if(!File.Exists(lifetimeFilepath)) {
								return true;
							}

							var lifetimeInfo = FileVersionInfo.GetVersionInfo(lifetimeFilepath);

							// '*' in the product version is replaced with '0' so the service
							// receives a plain numeric version, the same way
							// GetClientVersionString does.
							var requestData = new GetApplicationUpdateRequest {
								CurrentVersion = lifetimeInfo.ProductVersion.Replace('*', '0'),
								IsPc = true
							};
							RmuLogger.Log(requestData);
							try {
								var response = ServiceInteraction.CheckForApplicationUpdate(requestData);
								RmuLogger.Log(response);
								// Any non-empty NewVersion means an update exists; a failed
								// service call is logged and leaves the result false.
								if(!String.IsNullOrEmpty(response.NewVersion)) {
									lifetimeNeeded = true;
								}
							}
							catch(Exception ex) {
								RmuLogger.Log("Error checking for lifetime application update:");
								RmuLogger.Log(ex);
							}

							return lifetimeNeeded;
						}
					}
				}
			}
			catch(System.Security.SecurityException) {
				// Registry access was refused, so the updater is looked for at its standard
				// Program Files (x86) path instead; the executable name there differs from the
				// registry path.
				RmuLogger.Log("Unable to access lifetime registry entry in IsLifetimeNeeded");
				//check for the standard install location after registry access fails.
				if(
					File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
					                         "Dorleren\\Lifetime Updater\\DorlerenLifetimeUpdater.exe"))) {
					var lifetimeInfo =
						FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
						                                            "Dorleren\\Lifetime Updater\\DorlerenLifetimeUpdater.exe"));
					var requestData = new GetApplicationUpdateRequest {
						CurrentVersion = lifetimeInfo.ProductVersion.Replace('*', '0'),
						IsPc = true
					};
					RmuLogger.Log(requestData);
					try {
						var response = ServiceInteraction.CheckForApplicationUpdate(requestData);
						RmuLogger.Log(response);
						if(!String.IsNullOrEmpty(response.NewVersion)) {
							lifetimeNeeded = true;
						}
					}
					catch(Exception ex) {
						RmuLogger.Log("Error checking for lifetime application update:");
						RmuLogger.Log(ex);
					}

					return lifetimeNeeded;
				}
			}

			//Error checking the lifetime installation, better safe than sorry.
			return true;
		}

		/// <summary>
		///     Returns whether Lifetime is installed on the system
		/// </summary>
		/// <returns>True/False</returns>
		internal static bool IsLifetimeInstalled() {
			// Uses the registry location when readable, and falls back to the standard install
			// path only when registry access throws a SecurityException.
			try {
				using(var lifetimeKey = Registry.LocalMachine.OpenSubKey("Software\\Dorleren\\Lifetime")) {
					if(lifetimeKey != null) {
						var installLocation = Convert.ToString(lifetimeKey.GetValue("InstallLocation"));
						if(!String.IsNullOrEmpty(installLocation)) {
							var lifetimeFilepath = Path.Combine(installLocation, "DorlerenLifetime.exe");
							// An InstallLocation whose executable is gone counts as not installed.
							return File.Exists(lifetimeFilepath);
						}
					}
				}
			}
			catch(System.Security.SecurityException) {
				RmuLogger.Log("Unable to access lifetime registry entry in IsLifetimeInstalled");
				//check for the standard install location after registry access fails.
				if(
					File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
					                         "Dorleren\\Lifetime Updater\\DorlerenLifetimeUpdater.exe"))) {
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Builds the config element that registers the just-updated device for the later updater;
		/// it returns the element without writing it, and returns null only when the existing file
		/// is not valid XML.
		/// </summary>
		internal static XElement SaveDeviceForLmu() {
			XElement lmuDoc = null;

			//Load (or create) an lmuconfig.xml file that holds the device that we just updated.
			//This lets Live Map Updater know that this device was doing map updates.
			try {
				// A missing file or folder leaves lmuDoc null after creating the folder, so the
				// branch below starts a new document.
				lmuDoc = XElement.Load(RmuConfig.LmuFilePath, LoadOptions.None);
			}
			catch(FileNotFoundException) {
				var file = new FileInfo(RmuConfig.LmuFilePath);
				file.Directory.Create();
			}
			catch(DirectoryNotFoundException) {
				var file = new FileInfo(RmuConfig.LmuFilePath);
				file.Directory.Create();
			}
			catch(XmlException) {
				//Invalid xml file...
				RmuLogger.Log("Could not parse lmuconfig.xml");
				return null;
			}

			var deviceNumber = 0;
			XElement devicesElement;

			// A new document gets empty Devices and Schedule sections, the current time in
			// round-trip ("o") format, and proxy settings that follow the system.
			if(lmuDoc == null) {
				// The file did not exit so make a new one.

				lmuDoc = new XElement("LmuConfig");
				devicesElement = new XElement("Devices");
				lmuDoc.Add(devicesElement);
				lmuDoc.Add(new XElement("Schedule"));
				lmuDoc.Add(new XElement("LastAppUpdateCheck", DateTime.Now.ToString("o")));
				var proxy = new ProxySettings {
					UseSystemSettings = true
				};
				lmuDoc.Add(new XElement(proxy.Serialize("Proxy")));
			}
			else {
				devicesElement = lmuDoc.ElementAnyNS("Devices");
				// ToList takes a copy first because removing elements while walking the live query
				// would disturb the enumeration.
				var deviceElements = devicesElement.ElementsAnyNS("Device").ToList();
				foreach(var deviceElement in deviceElements) {
					// Every existing device is counted, including one about to be removed, so with
					// three devices of which one is this unit the new entry gets Id 4.
					deviceNumber++;
					// Any earlier entry for this unit is dropped so re-running the update replaces
					// it instead of adding a duplicate.
					if(deviceElement.ElementAnyNS("UnitId").Value.Equals(RmuConfig.UpdateTargetId.ToString())) {
						deviceElement.Remove();
					}
				}
			}

			//Get the new lmu subscriptions for this unit...
			LmuGetSubscriptionsRequest request = new LmuGetSubscriptionsRequest {
				Language = Resources.Language,
				UnitId = RmuConfig.UpdateTargetId,
				MapPartNumbers = RmuConfig.UpdateTarget.MapPartNumbers,
			};
			RmuLogger.Log(request);
			var response = ServiceInteraction.GetLmuSubscriptions(request);
			RmuLogger.Log(response);
			// On each early return below the old entry for this unit has already been removed and
			// no new one is added.
			if(response == null || response.ActionCode == 0) {
				RmuLogger.Log("Unable to process lifetime subscription request for lifetime device");
				return lmuDoc;
			}

			if(response.ActionCode == 99) {
				RmuLogger.Log("No lifetime subscriptions for this device");
				return lmuDoc;
			}

			if(response.LmuSubscriptions.Count == 0) {
				RmuLogger.Log("No lifetime subscriptions came back with an OK device...");
				return lmuDoc;
			}

			// One Device entry is added per subscription returned by the service.
			foreach(var subscription in response.LmuSubscriptions) {
				if(RmuConfig.UpdateTarget is XmlDevice) {
					//Write the device to the LMU directory
					XmlDevice xmlDevice = (XmlDevice) RmuConfig.UpdateTarget;
					// For XML devices the device XML is saved as "<UnitId>.xml" beside the config
					// file; with several subscriptions the same file is written again each time.
					xmlDevice.DeviceXml.Save(Path.Combine(Path.GetDirectoryName(RmuConfig.LmuFilePath), String.Format("{0}.xml", RmuConfig.UpdateTargetId)));
				}

				var getMapInfoRequest = new GetMapInfoRequest {
					Language = Resources.Language,
					MapPartNumber = subscription.MapPartNumber
				};
				var getMapInfoResponse = ServiceInteraction.GetMapInfo(getMapInfoRequest);


				var deviceName = RmuConfig.UpdateTarget.Description;
				// Cuts the description at "Software Version", e.g. "Unit A Software Version 5.1"
				// becomes "Unit A " with its trailing space kept.
				if(deviceName.Contains("Software Version")) {
					deviceName = deviceName.Substring(0, deviceName.IndexOf("Software Version"));
				}
				var deviceFriendlyName = String.Format("{0} - {1}", deviceName, response.DeviceSerialNumber);

				var subscriptionNumber = subscription.SubscriptionName;

				// With more than one subscription the update area code is appended to both names
				// so the entries can be told apart, e.g. "Unit A - 123 (EU)".
				if(response.LmuSubscriptions.Count > 1) {
					deviceFriendlyName = String.Format("{0} ({1})", deviceFriendlyName, subscription.UpdateAreaCode);
					subscriptionNumber = String.Format("{0} ({1})", subscriptionNumber, subscription.UpdateAreaCode);
				}

				deviceNumber++;
				// An empty update response with no regions and an empty map is serialized into
				// each entry as a starting value.
				var updateResponse = new LmuGetUpdateResponse {
					AllowableMapRegions = new List<GetMapRegionInfo>(),
					Map = new LmuGetMap()
				};

				// AdditionsPartNumbers keeps only the device part numbers that begin with "006-D";
				// InstallLocation is Device when the subscription allows installing to the unit,
				// otherwise Computer, and Status starts as "UpToDate".
				var deviceConfig = new XElement("Device",
				                                new XElement("Id", deviceNumber),
				                                new XElement("FriendlyName", deviceFriendlyName),
				                                new XElement("Description", deviceName),
				                                new XElement("Additions"),
				                                new XElement("AdditionsPartNumbers", RmuConfig.UpdateTarget.PartNumbersToFiles.Keys.Where(x => Regex.IsMatch(x, "^006-D")).ToList().Select(apn => new XElement("string", apn))),
				                                new XElement("CancelledUpdates", 0),
				                                new XElement("CanInstallToComputer", subscription.CanInstallOnComputer),
				                                new XElement("CanInstallToDevice", subscription.CanInstallOnUnit),
				                                new XElement("ComputerInstallComponents"),
				                                new XElement("ComputerInstallPath"),
				                                new XElement(subscription.CurrentMap.Serialize("CurrentMap")),
				                                new XElement("CurrentMapName", String.Format("{0} ({1}.{2})", getMapInfoResponse.MapRegionName, getMapInfoResponse.MapYear, getMapInfoResponse.MapVersion)),
				                                new XElement("CurrentMapPartNum", subscription.MapPartNumber),
				                                new XElement("InstallLocation", subscription.CanInstallOnUnit ? InstallLocations.Device : InstallLocations.Computer),
				                                new XElement("IsBundled", subscription.IsBundled),
				                                new XElement("IsReinstall", false),
				                                new XElement("IsSdInstallOk", RmuConfig.IsSdInstallOk),
				                                new XElement("IsXmlDevice", RmuConfig.UpdateTarget is XmlDevice),
				                                new XElement("LastChecked", DateTime.Now.ToString("o")),
				                                new XElement("LastUpdated", DateTime.Now.ToString("o")),
				                                new XElement("MapImageFile"),
				                                new XElement("MapPartNumbers", RmuConfig.UpdateTarget.MapPartNumbers.Select(mpn => new XElement("string", mpn))),
				                                new XElement("NewMapName"),
				                                new XElement("SerialNumber", response.DeviceSerialNumber),
				                                new XElement("SelectedMapRegion"),
				                                new XElement("Status", "UpToDate"),
				                                new XElement("Subscription", subscriptionNumber),
				                                new XElement("SupportsUnicode", RmuConfig.UpdateTarget.SupportsUnicode),
				                                new XElement("UpdateArea", subscription.UpdateAreaCode),
				                                new XElement("UnitId", RmuConfig.UpdateTargetId),
				                                new XElement("UnlockCodes", RmuConfig.UpdateTarget.UnlockCodes.Select(uc => new XElement("string", uc))),
				                                new XElement("UpdateJobIds"),
				                                new XElement(updateResponse.Serialize("UpdateResponse")));

				devicesElement.Add(deviceConfig);
			}

			return lmuDoc;
		}

		/// <summary>
		///     Gets the version of the IxroZa client in a string
		/// </summary>
		/// <returns>Client version in string format</returns>
		public static string GetClientVersionString() {
			// Reads the product version of the running assembly's file and replaces '*' with '0',
			// as in the lifetime checks.
			var exeAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			var versionInfo = FileVersionInfo.GetVersionInfo(exeAssembly.Location);
			return versionInfo.ProductVersion.Replace('*', '0');
		}

		internal static double GetBandwidth() {
			// Each call creates a new empty temp file and keeps its path in m_TempFile, replacing
			// the path from any previous call.
			m_TempFile = Path.GetTempFileName();
			return RmuConstants.Downloader.GetBandwidth(m_TempFile);
		}

		/// <summary>
		/// True only when the SaveMapFiles value under the MapUpdate key parses as the integer 1.
		/// </summary>
		internal static bool IsSaveMapRegistryKeyPresent() {
			var retVal = false;
			try {
				var mapUpdateKey =
					Registry.LocalMachine.OpenSubKey("SOFTWARE\\Dorleren\\MapUpdate");

				if(mapUpdateKey != null) {
					Object SaveMapKeyValue = mapUpdateKey.GetValue("SaveMapFiles");
					var saveMapInt = 0;
					// A missing value makes GetValue return null and ToString throw; the catch
					// below logs that and the method returns false.
					if(Int32.TryParse(SaveMapKeyValue.ToString(), out saveMapInt)) {
						if(saveMapInt == 1) {
							retVal = true;
						}
					}
				}
			}
			catch(Exception ex) {
				RmuLogger.Log("Cannot find registry key for map saving.");
				RmuLogger.Log(ex);
			}

			return retVal;
		}

		/// <summary>
		/// Null lists are replaced by empty ones before the request is built, and the call is
		/// retried once before the second failure is rethrown.
		/// </summary>
		internal static MapUpdateActivatorResponse MakeActivateRequest(List<String> deviceUnlockCodes,
		                                                                List<String> deviceMapPartNumbers,
		                                                                List<String> devicePartNumbers, uint deviceID,
		                                                                Boolean supportsUnicode) {
			int version = 0;
			int year = 0;

			if(RmuConfig.UpdateInfo == null) {
				throw new Exception("UpdateVersion request must be made prior to Activate");
			}

			// A fresh install from DVD activates the DVD's own year and version; a reinstall or
			// download uses the version the service returned.
			if(!RmuConfig.UpdateInfo.IsReinstall && RmuConfig.IsInstallFromDvd) {
				//use DVD version
				version = DvdVersion;
				year = DvdYear;
				//If the unit is XML, we need to read the map name from UnlockConfigXml instead of ProductInfo...So no unicode.
				//NOTE: This does not happen for legacy (MSD) devices.
				supportsUnicode = false;
			}
			else {
				version = RmuConfig.UpdateInfo.Version;
				year = RmuConfig.UpdateInfo.Year;
			}

			deviceMapPartNumbers = deviceMapPartNumbers ?? new List<string>();
			devicePartNumbers = devicePartNumbers ?? new List<string>();
			deviceUnlockCodes = deviceUnlockCodes ?? new List<string>();
			var updateClientID = "Onetime";

			// CardLocked takes priority over Standalone here, while MakeVersionRequest checks
			// Standalone first.
			if(RmuConfig.IsCardLocked) {
				updateClientID = "CardLocked";
			}
			else if(RmuConfig.IsStandalone) {
				updateClientID = "Standalone";
			}

			// AdditionsPartNumbers uses the same "006-D" prefix filter as SaveDeviceForLmu;
			// RmuVersion is sent as 2.
			var request = new MapUpdateActivatorRequest {
				AdditionsPartNumbers = devicePartNumbers.Where(x => Regex.IsMatch(x, "^006-D")).ToList(),
				ComputerUnlockCodes = RmuConfig.ComputerUnlockCodes,
				IpAddress = Core.Utilities.GetLocalIPAddress(),
				Language = Resources.Language,
				MapPartNumbers = deviceMapPartNumbers,
				OsType = OsType.Windows,
				OsVersion = Core.Utilities.GetOSVersion(),
				ProductKey = RmuConfig.UpdateInfo.ProductKey,
				RmuVersion = 2d,
				SupportsUnicode = supportsUnicode,
				UnitUnlockCodes = deviceUnlockCodes,
				UnitId = deviceID,
				UpdateClientId = updateClientID,
				Version = version,
				Year = year,
			};

			if(RmuConfig.IsCardLocked) {
                // A card-locked update also sends the card id and the raw bytes of the card's gma
                // file, read from the MassStorageDevice drive.
                request.CardId = RmuConfig.UpdateCardId;
                var cardDevice = RmuConfig.UpdateTarget as MassStorageDevice;
				request.Gma = File.ReadAllBytes(Path.Combine(cardDevice.Drive, "Dorleren\\grmn0.gma"));
			}

			RmuLogger.Log(request);

			List<XmlDeviceDataType> deviceDataTypes = new List<XmlDeviceDataType>();
			// Standalone updates send no supported data types; otherwise a null list from the
			// device becomes an empty one.
			if(!RmuConfig.IsStandalone) {
				deviceDataTypes = RmuConfig.UpdateTarget.SupportedDataTypes ?? new List<XmlDeviceDataType>();
			}

			MapUpdateActivatorResponse response;

			try {
				// IsForceSave is set from the registry before the first attempt and is not changed
				// by the retry.
				RmuConfig.IsForceSave = IsSaveMapRegistryKeyPresent();
				response = ServiceInteraction.MakeActivateRequest(request, deviceDataTypes.Select(x => x.Name).ToList());
				RmuLogger.Log(response);
				return response;
			}
			catch(Exception ex) {
				RmuLogger.Log(ex);
				RmuLogger.Log("Making second Activate call...");
				try {
					var response2 = ServiceInteraction.MakeActivateRequest(request, deviceDataTypes.Select(x => x.Name).ToList());
					RmuLogger.Log(response2);
					return response2;
				}
				catch(Exception ex2) {
					RmuLogger.Log(ex2);
					// Rethrows the exception from the second attempt; the first one is only
					// logged.
					throw;
				}
			}
		}

		/// <summary>
		///     Makes a call to the getVersion method on the server
		///     This method is made before the user reviews the license
		/// </summary>
		/// <returns>The MapUpdateVersionResponse object containing the response from the getVersion method</returns>
		/// <version>
		///     This method should only be used if the first method call did not make a request (like in getting the
		///     LicenseAgreement)
		/// </version>
		internal static MapUpdateVersionResponse MakeVersionRequest(List<String> deviceMapPartNumbers, uint deviceID) {
			// Standalone wins over CardLocked here, per the inline note that a card-locked update
			// may also be standalone.
			string updateClientId = "Onetime";
			if(RmuConfig.IsStandalone) {
				updateClientId = "Standalone";
			}
			else if(RmuConfig.IsCardLocked) //CardLocked can be standalone but Standalone cannot be cardlocked
			{
				updateClientId = "CardLocked";
			}

			// RmuConfig.UpdateInfo is read for ProductKey without a null check, so it must already
			// exist before this call.
			deviceMapPartNumbers = deviceMapPartNumbers ?? new List<string>();

			var request = new MapUpdateVersionRequest {
				Language = Resources.Language,
				MapPartNumbers = deviceMapPartNumbers,
                ProductKey = RmuConfig.UpdateInfo.ProductKey,
				RmuVersion = 2d,
				UnitId = (long) (RmuConfig.IsCardLocked ? RmuConfig.UpdateCardId : deviceID),
				UpdateClientId = updateClientId
			};

            RmuLogger.Log(request);
			MapUpdateVersionResponse response;

			try {
				// On success the version, year, EULA code, space requirement and
				// lifetime/reinstall flags are copied into the shared UpdateInfo that
				// IsDvdMapCurrent and SaveStatus read.
				response = ServiceInteraction.MakeVersionRequest(request);
				//Logs were showing a null record so moved this to a single place
				RmuConfig.UpdateInfo.IsLifetime = response.IsLifetime;
				RmuConfig.UpdateInfo.IsReinstall = response.IsReinstall;
				RmuConfig.UpdateInfo.EulaCode = response.EulaCode;
				RmuConfig.UpdateInfo.SpaceRequiredInMb = response.SpaceRequiredInMb;
				RmuConfig.UpdateInfo.Version = response.Version;
				RmuConfig.UpdateInfo.Year = response.Year;

				RmuLogger.Log(response);
				return response;
			}
			catch(Exception ex) {
				RmuLogger.Log(ex);
				RmuLogger.Log("Making second Version call...");
				try {
					// A single retry copies the same fields; a second failure is logged and
					// rethrown.
					var response2 = ServiceInteraction.MakeVersionRequest(request);
					RmuConfig.UpdateInfo.IsLifetime = response2.IsLifetime;
					RmuConfig.UpdateInfo.IsReinstall = response2.IsReinstall;
					RmuConfig.UpdateInfo.EulaCode = response2.EulaCode;
					RmuConfig.UpdateInfo.SpaceRequiredInMb = response2.SpaceRequiredInMb;
					RmuConfig.UpdateInfo.Version = response2.Version;
					RmuConfig.UpdateInfo.Year = response2.Year;

					RmuLogger.Log(response2);
					return response2;
				}
				catch(Exception innerEx) {
					RmuLogger.Log(innerEx);
					throw;
				}
			}
		}

		/// <summary>
		///     Validates the registration code with the server and stores the returned version information
		/// </summary>
		/// <returns>The ValidateRegistrationCodeResponse object returned by the server</returns>
		internal static ValidateRegistrationCodeResponse MakeRegCodeValidationRequest() {
			RmuLogger.Log("Making validation request.");


			// The flag allows exactly one retry: the first exception continues the loop and the
			// second is rethrown.
			var makingSecondCall = false;

			while(true) {
				try {
					var response = ServiceInteraction.ValidateRegistrationCode(RmuConfig.UpdateTargetId,
					                                                           RmuConfig.UpdateInfo.ProductKey, Resources.Language);

					// Copies the service's version data into the shared UpdateInfo, as
					// MakeVersionRequest does.
					RmuConfig.UpdateInfo.IsLifetime = response.MapUpdateVerson.IsLifetime;
					RmuConfig.UpdateInfo.IsReinstall = response.MapUpdateVerson.IsReinstall;
					RmuConfig.UpdateInfo.EulaCode = response.MapUpdateVerson.EulaCode;
					RmuConfig.UpdateInfo.SpaceRequiredInMb = response.MapUpdateVerson.SpaceRequiredInMb;
					RmuConfig.UpdateInfo.Version = response.MapUpdateVerson.Version;
					RmuConfig.UpdateInfo.Year = response.MapUpdateVerson.Year;
					RmuLogger.Log(response.MapUpdateVerson);
					RmuLogger.Log("Unlock code returned.");
					return response;
				}
				catch(Exception ex) {
					RmuLogger.Log(ex);
					if(!makingSecondCall) {
						RmuLogger.Log("Making second validate call...");
						makingSecondCall = true;
						continue;
					}
					throw;
				}
			}
		}

		internal static void SilenceIE() {
			// The ON_PROCESS flag applies the setting to every browser control in the process
			// rather than only the calling thread.
			CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);
		}

		#region Save Status to file

		/// <summary>
		/// Writes the current update state as "Key=value" lines into a Triple DES encrypted ".gsf"
		/// file named after the current tick count, and the generated key and IV into a file of the
		/// same name without extension; failures are logged and swallowed.
		/// </summary>
		internal static void SaveStatus() {
			try {
				RmuLogger.Log("Saving status file...");

				var filePath = Path.Combine(RmuConstants.AppDataPath, string.Format("{0}.gsf", DateTime.Now.Ticks));
				// A name taken from the tick count can only clash with an earlier file from the
				// same tick; the read-only attribute is cleared first so the delete can succeed.
				if(File.Exists(filePath)) {
					File.SetAttributes(filePath, FileAttributes.Normal);
					File.Delete(filePath);
				}

				using(FileStream outFileStream = File.Create(filePath)) {
					// Create a new Triple Des key
					TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();

					// Create a crypto stream based upon the key
					using(CryptoStream outStream = new CryptoStream(outFileStream, des.CreateEncryptor(), CryptoStreamMode.Write)) {
						using(StreamWriter writer = new StreamWriter(outStream)) {
							// Standalone updates have no device object, so the description set for
							// standalone use is written.
							if(RmuConfig.IsStandalone) {
								writer.WriteLine(string.Format("{0}{1}", "UnitName=", RmuConfig.UpdateTargetStandaloneDesc));
							}
							else {
								writer.WriteLine(string.Format("{0}{1}", "UnitName=", RmuConfig.UpdateTarget.Description));
							}
							writer.WriteLine(string.Format("{0}{1}", "UnitId=", RmuConfig.UpdateTargetId));
							writer.WriteLine(string.Format("{0}{1}", "ProductKey=", RmuConfig.UpdateInfo.ProductKey));
							writer.WriteLine(string.Format("{0}{1}", "Lifetime=", RmuConfig.UpdateInfo.IsLifetime));
							writer.WriteLine(string.Format("{0}{1}", "Reinstall=", RmuConfig.UpdateInfo.IsReinstall));
							writer.WriteLine(string.Format("{0}{1}", "EulaCode=", RmuConfig.UpdateInfo.EulaCode));
							writer.WriteLine(string.Format("{0}{1}", "SpaceRequired=", RmuConfig.UpdateInfo.SpaceRequiredInMb));
							writer.WriteLine(string.Format("{0}{1}", "Version=", RmuConfig.UpdateInfo.Version));
							writer.WriteLine(string.Format("{0}{1}", "Year=", RmuConfig.UpdateInfo.Year));
							writer.WriteLine(string.Format("{0}{1}", "TranslatedName=", RmuConfig.UpdateInfo.Name));
							writer.WriteLine(string.Format("{0}{1}", "MinPcVersion=", RmuConfig.UpdateInfo.MinimumPcVersion));
							writer.WriteLine(string.Format("{0}{1}", "CurrentPcClientUrl=", RmuConfig.UpdateInfo.CurrentPcClientUrl));
							writer.WriteLine(string.Format("{0}{1}", "Standalone=", RmuConfig.IsStandalone));
							writer.WriteLine(string.Format("{0}{1}", "UpdateArea=", RmuConfig.UpdateInfo.UpdateArea));

							// The CryptoStream must be closed, not just flushed, to write the
							// final padded block, which is why the key file is written only after
							// these using blocks end.
							writer.Flush();
						}
					}

					// Path.Combine with a file name without extension places the key file in
					// AppDataPath, e.g. "123.gsf" pairs with "123"; ReadStatus builds the name the
					// same way.
					var keyFile = Path.Combine(RmuConstants.AppDataPath, Path.GetFileNameWithoutExtension(filePath));
					using(var keyWriter = new BinaryWriter(File.Open(keyFile, FileMode.Create))) {
						// BinaryWriter writes the byte arrays raw, without a length prefix, so
						// ReadStatus must read exactly the default 24-byte key followed by the
						// 8-byte IV.
						keyWriter.Write(des.Key);
						keyWriter.Write(des.IV);
						keyWriter.Flush();
					}
				}

				RmuLogger.Log("Status file saved");
			}
			catch(Exception ex) {
				RmuLogger.Log("Unable to save status file");
				RmuLogger.Log(ex);
				//this is an unsupported scenario.  We should log the error but will recover.
			}
		}

		/// <summary>
		/// Reverses SaveStatus: decrypts the file with its paired key file, returns the unit id and
		/// name, and replaces RmuConfig.UpdateInfo with the stored values.
		/// </summary>
		internal static void ReadStatus(string filePath, out uint unitid, out string description) {
			RmuLogger.Log("Reading status file...");

			string decryptedText = "";
			var keyFile = Path.Combine(RmuConstants.AppDataPath, Path.GetFileNameWithoutExtension(filePath));

			TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();

			using(var keyReader = new BinaryReader(File.OpenRead(keyFile))) {
				des.Key = keyReader.ReadBytes(24);
				des.IV = keyReader.ReadBytes(8);
			}

			using(FileStream inFileStream = File.OpenRead(filePath)) {
				// Create a crypto stream based upon the key
				using(CryptoStream inStream = new CryptoStream(inFileStream, des.CreateDecryptor(), CryptoStreamMode.Read)) {
					using(StreamReader reader = new StreamReader(inStream)) {
						decryptedText = reader.ReadToEnd();
					}
				}
			}

			// UnitId is the one value checked explicitly; the bool.Parse and int.Parse calls below
			// throw on any missing or malformed value.
			if(!uint.TryParse(GetValue(decryptedText, "UnitId="), out unitid))
				throw new Exception("Problem reading the status file");

			var standaloneString = GetValue(decryptedText, "Standalone=");
			// Standalone is optional and leaves RmuConfig.IsStandalone unchanged when absent.
			if(!string.IsNullOrEmpty(standaloneString)) {
				RmuConfig.IsStandalone = bool.Parse(standaloneString);
			}
			description = GetValue(decryptedText, "UnitName=");

			RmuConfig.UpdateInfo = new MapUpdateVersionResponse {
				IsLifetime = bool.Parse(GetValue(decryptedText, "Lifetime=")),
				IsReinstall = bool.Parse(GetValue(decryptedText, "Reinstall=")),
				ProductKey = GetValue(decryptedText, "ProductKey="),
				EulaCode = GetValue(decryptedText, "EulaCode="),
				SpaceRequiredInMb = int.Parse(GetValue(decryptedText, "SpaceRequired=")),
				Name = GetValue(decryptedText, "TranslatedName="),
				Version = int.Parse(GetValue(decryptedText, "Version=")),
				Year = int.Parse(GetValue(decryptedText, "Year=")),
				MinimumPcVersion = GetValue(decryptedText, "MinPcVersion="),
				CurrentPcClientUrl = GetValue(decryptedText, "CurrentPcClientUrl="),
				UpdateArea = GetValue(decryptedText, "UpdateArea="),
			};
		}

		/// <summary>
		/// Returns the text after the first occurrence of key up to the next newline, trimmed;
		/// because it takes the first match, "Version=" is found on its own line, which SaveStatus
		/// writes before "MinPcVersion=".
		/// </summary>
		private static string GetValue(string fileText, string key) {
			var startOfValue = fileText.IndexOf(key) + key.Length;
			// When the key is absent IndexOf gives -1, so startOfValue becomes key.Length - 1,
			// which is below key.Length and gives an empty result.
			if(startOfValue < key.Length) {
				return string.Empty;
			}

			var line = fileText.Substring(startOfValue, fileText.IndexOf('\n', startOfValue) - startOfValue);
			// Trim removes the '\r' that WriteLine leaves before each '\n'.
			return line.Trim();
		}

		#region Update Strings

		/// <summary>
		///     Returns the time remaining in hours, minutes or "less than 1m"
		/// </summary>
		/// <param name="minutes">minutes remaining as int</param>
		/// <returns>a formatted string</returns>
		internal static string TimeRemaining(int minutes) {
			string timeRemaining = "";
			// Above 90 minutes the value is shown in whole hours rounded up, e.g. 91 minutes gives
			// 2 hours; 90 or fewer stay in minutes.
			if(minutes > 90) {
				//hours
				int hours = (int) Math.Ceiling(minutes / 60.00);
				if(hours == 1) {
					timeRemaining = hours + " " + Resources.Hour;
				}
				else {
					timeRemaining = hours + " " + Resources.Hours;
				}
			}
			else if(minutes < 1) {
				// Zero or negative minutes display as "< 1" minutes.
				timeRemaining = "< 1 " + Resources.Minutes;
			}
			else {
				timeRemaining = minutes + " " + Resources.Minutes;
			}

			return timeRemaining;
		}

		#endregion Update strings

		#endregion Save Status to file

		#region String formatting

		/// <summary>
		/// Handles only the first &lt;b&gt;...&lt;/b&gt; pair; e.g. "a &lt;b&gt;b&lt;/b&gt; c"
		/// gives Run "a ", Bold "b" and Run " c", and any later tags stay as literal text.
		/// </summary>
		internal static List<Inline> GetBoldStrings(string line) {
			var startBold = line.IndexOf("<b>");
			var endBold = line.IndexOf("</b>");

			var lineText = new List<Inline>();

			if(startBold >= 0 && endBold > 0) {
				lineText.Add(new Run(line.Substring(0, startBold)));
				// The offsets 3 and 4 skip the lengths of "<b>" and "</b>".
				lineText.Add(new Bold(new Run(line.Substring(startBold + 3,
				                                             endBold - startBold - 3))));
				lineText.Add(new Run(line.Substring(endBold + 4)));
			}
			else {
				lineText.Add(new Run(line));
			}

			return lineText;
		}

		/// <summary>
		/// Each &lt;h&gt;...&lt;/h&gt; pair becomes a bold Hyperlink that opens the url at the same
		/// position in urls; e.g. "See &lt;h&gt;here&lt;/h&gt;." with one url gives Run "See ", the
		/// link "here", and Run ".".
		/// </summary>
		internal static List<Inline> GetHyperlinks(string line, params string[] urls) {
			var startIndex = 0;
			var startHyperlink = line.IndexOf("<h>");
			var endHyperlink = line.IndexOf("</h>");

			var lineText = new List<Inline>();

			if(startHyperlink >= 0 && endHyperlink > 0) {
				for(var x = 0; x < urls.Length; x++) {
					lineText.Add(new Run(line.Substring(startIndex, startHyperlink - startIndex)));
					var hyperlink = new Hyperlink(new Bold(new Run(line.Substring(startHyperlink + 3,
					                                                              endHyperlink - startHyperlink -
					                                                              3))));
					// The url is copied into a local for each pass so each click handler keeps its
					// own url rather than the last one.
					var url = urls[x];
					hyperlink.Click += (sender, e) => {
						try {
							// Opens the url with the system's default handler, and if that throws,
							// tries Internet Explorer; failures are only logged.
							Process.Start(url);
						}
						catch(Exception ex) {
							RmuLogger.Log("Error opening url: " + url);
							RmuLogger.Log(ex);
							try {
								Process.Start("iexplore.exe", url);
							}
							catch(Exception ex2) {
								RmuLogger.Log("Error opening url using Internet Explorer");
								RmuLogger.Log(ex2);
							}
						}
					};
					lineText.Add(hyperlink);
					// Moves past "</h>" and looks for the next pair; when none follows, the
					// remaining text is added as a plain Run.
					startIndex = endHyperlink + 4;
					startHyperlink = line.IndexOf("<h>", startIndex);
					if(startHyperlink > 0) {
						endHyperlink = line.IndexOf("</h>", startIndex);
					}
					else {
						lineText.Add(new Run(line.Substring(startIndex)));
					}
				}
			}
			else {
				lineText.Add(new Run(line));
			}

			return lineText;
		}

		#endregion

		/// <summary>
		/// Reads a .NET install record left in AppDataPath, logs the previous version and install
		/// time when the install happened within the last 12 hours, then deletes the record.
		/// </summary>
		internal static void CheckNETInstall() {
			var recordFile = Path.Combine(RmuConstants.AppDataPath, "NETInstall.txt");
			if(File.Exists(recordFile)) {
				try {
					var recordText = File.ReadAllText(recordFile);
					var previousVersion = "";
					var recordIndex = -1;
					// Text after the "Previous .NET Version: " label, to the end of the file, is
					// taken as the previous version; a "No previous" record gives "None", and any
					// other content leaves the file untouched.
					if(recordText.Contains("Previous .NET Version: ")) {
						var versionLabel = "Previous .NET Version: ";
						recordIndex = recordText.IndexOf(versionLabel);
						previousVersion = recordText.Substring(recordIndex + versionLabel.Length);
					}
					else if(recordText.Contains("No previous .NET version installed")) {
						previousVersion = "None";
						recordIndex = recordText.IndexOf("No previous .NET version installed");
					}
					else {
						return;
					}

					// The date is the text between the last '[' before the label and the following
					// '(', which must fall within 25 characters of that '['.
					var dateStart = recordText.Substring(0, recordIndex).LastIndexOf("[");
					var dateEnd = recordText.Substring(dateStart, 25).IndexOf("(");
					var dateText = recordText.Substring(dateStart + 1, dateEnd - 1);
					var installDate = DateTime.MinValue;
					try {
						// Parsing tries the current culture first and then the zh-cn culture; if
						// both fail the date stays DateTime.MinValue, so nothing is logged about
						// the install but the file is still deleted.
						installDate = Convert.ToDateTime(dateText);
					}
					catch(FormatException) {
						try {
							installDate = DateTime.Parse(dateText, new CultureInfo("zh-cn"));
						}
						catch(FormatException) {
							RmuLogger.Log("Could not parse date time: {0}", dateText);
						}
					}

					if(installDate > DateTime.Now.AddHours(-12)) {
						RmuLogger.Log("Previous .NET Version: " + previousVersion.Trim());
						RmuLogger.Log(".NET 4.0 Installed at: " + installDate);
					}

					// The read-only attribute is cleared so the delete succeeds; any failure while
					// processing is logged and the file may remain.
					File.SetAttributes(recordFile, FileAttributes.Normal);
					File.Delete(recordFile);
				}
				catch(Exception ex) {
					RmuLogger.Log("Unable to process .NET Install record file");
					RmuLogger.Log(ex);
				}
			}
		}

		public static void CollectAssets() {
			// Only XML devices collect assets; any other device or a null target does nothing, and
			// errors are logged rather than thrown.
			if(RmuConfig.UpdateTarget != null && RmuConfig.UpdateTarget is XmlDevice) {
				try {
					((XmlDevice) RmuConfig.UpdateTarget).CollectAssets();
				}
				catch(Exception ex) {
					RmuLogger.Log("Error Collecting Assets");
					RmuLogger.Log(ex);
				}
			}
		}

		#region String validation

		/// <summary>
		///     Verifies that the location is a valid path, either a fully qualified local path or a UNC path. It does not
		///     check for the existence of the path.
		/// </summary>
		/// <param name="path">file path</param>
		/// <returns>true for valid path</returns>
		internal static bool IsValidFilePath(string path) {
			// Accepts a drive-letter path or one starting with a backslash, e.g. "C:\" and
			// "C:\Maps\Data" match, while "C:" and "Maps\Data" do not; whether the path exists is
			// not checked.
			string pattern = @"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$";
			Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// The path must also contain none of the characters Path.GetInvalidPathChars reports.
			return (regex.IsMatch(path) && (path.IndexOfAny(Path.GetInvalidPathChars()) < 0));
		}

		#endregion

		#region Device methods

		internal static void WaitIfDeviceNotConnected() {
			var count = 0;
			// Polls every 500 ms until a target exists and reports connected, blocking the calling
			// thread with no time limit.
			while(RmuConfig.UpdateTarget == null || !RmuConfig.UpdateTarget.IsDeviceConnected) {
				// Logs once every ten polls, about every five seconds.
				if(count == 10) {
					count = 0;
					RmuLogger.Log("Device not connected. Waiting...");
				}

				System.Threading.Thread.Sleep(500);
				count++;
			}
		}

		#endregion

		/// <summary>
		/// Lists the files for one region: the map itself first, with no file name and the
		/// "PreProgrammedMaps" identifier, then each additions file with its file name, unlock code
		/// and size.
		/// </summary>
		internal static UpdateComponents GetUpdateComponents(GetMapRegionInfo region) {
			//Create a list of files that are part of this map update...
			var files = new List<UpdateInfo>();

			files.Add(new UpdateInfo(String.Empty, "PreProgrammedMaps", String.Empty, false, region.MapSize));
			foreach(var file in region.AdditionsFiles) {
				files.Add(new UpdateInfo(Path.GetFileName(file.Url), file.Identifier, file.UnlockCode, false, file.Size));
			}

			// Removal lists and the part number to replace come from
			// RmuConfig.ActivateServiceResponse, so MakeActivateRequest's result must be stored
			// there before this call.
			var updateComponents = new UpdateComponents {
				AdditionsPartNumbersToRemove = RmuConfig.ActivateServiceResponse.AdditionsPartNumbersToRemove,
				FilenamesToRemove = RmuConfig.ActivateServiceResponse.FilenamesToRemove,
				FilesToUpdate = files,
				MapPartNumberToReplace = RmuConfig.ActivateServiceResponse.MapPartNumberToReplace,
				UpdateArea = RmuConfig.UpdateInfo.UpdateArea
			};
			return updateComponents;
		}

		#region Extensions

		/// <summary>
		/// The separator goes only between items, e.g. ["a","b","c"] with "," gives "a,b,c"; an
		/// empty sequence gives an empty string, and a null or empty separator simply concatenates.
		/// </summary>
		public static string Join(this IEnumerable<string> source, string separator) {
			StringBuilder builder = null;
			using(var item = source.GetEnumerator()) {
				while(item.MoveNext()) {
					if(builder == null) {
						builder = new StringBuilder(item.Current);
					}
					else {
						if(!String.IsNullOrEmpty(separator)) {
							builder.Append(separator);
						}
						builder.Append(item.Current);
					}
				}
			}

			if(builder == null) {
				return string.Empty;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Matches child elements by local name only, so the lookups work whether or not the XML
		/// declares a namespace.
		/// </summary>
		public static IEnumerable<XElement> ElementsAnyNS(this XElement source, string localName) {
			return source.Elements().Where(e => e.Name.LocalName.Equals(localName));
		}

		/// <summary>
		/// Searches the children of every container in the sequence, in order.
		/// </summary>
		public static IEnumerable<XElement> ElementsAnyNS<T>(this IEnumerable<T> source, string localName)
			where T : XContainer {
			return source.Elements().Where(e => e.Name.LocalName.Equals(localName));
		}

		/// <summary>
		/// Returns the first child with that local name, or null when there is none.
		/// </summary>
		public static XElement ElementAnyNS(this XElement source, string localName) {
			return source.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(localName));
		}

		/// <summary>
		/// Returns the first match among the children of all containers in the sequence, or null
		/// when there is none.
		/// </summary>
		public static XElement ElementAnyNS<T>(this IEnumerable<T> source, string localName) where T : XContainer {
			return source.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(localName));
		}

		#endregion Extensions

		private static object m_Locker = new object();
	}
}
