namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Properties
{
	using System.Globalization;
	using System.Resources;

	/// <summary>
	/// Strongly-typed access to the strings of Resources.resx (public: XAML reads it through x:Static).
	/// </summary>
	public class Resources
	{
		private static ResourceManager m_ResourceManager;

		/// <summary>
		/// Gets the resource manager of Resources.resx.
		/// </summary>
		public static ResourceManager ResourceManager
		{
			get
			{
				if (m_ResourceManager == null)
				{
					m_ResourceManager = new ResourceManager("Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources", typeof(Resources).Assembly);
				}

				return m_ResourceManager;
			}
		}

		/// <summary>
		/// Gets or sets the culture the strings are looked up for; null means the current UI culture.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		public static string AdminPrivilegesRequired { get { return ResourceManager.GetString("AdminPrivilegesRequired", Culture); } }
		public static string AppAlreadyRunning { get { return ResourceManager.GetString("AppAlreadyRunning", Culture); } }
		public static string AssetCollectionOptIn { get { return ResourceManager.GetString("AssetCollectionOptIn", Culture); } }
		public static string AvailableUpdates { get { return ResourceManager.GetString("AvailableUpdates", Culture); } }
		public static string Back { get { return ResourceManager.GetString("Back", Culture); } }
		public static string BackingUpFiles { get { return ResourceManager.GetString("BackingUpFiles", Culture); } }
		public static string ClosePrompt { get { return ResourceManager.GetString("ClosePrompt", Culture); } }
		public static string ConnectionToServerFailed { get { return ResourceManager.GetString("ConnectionToServerFailed", Culture); } }
		public static string Continue { get { return ResourceManager.GetString("Continue", Culture); } }
		public static string CopyingFirmware { get { return ResourceManager.GetString("CopyingFirmware", Culture); } }
		public static string CopyingMap { get { return ResourceManager.GetString("CopyingMap", Culture); } }
		public static string DeviceConnected { get { return ResourceManager.GetString("DeviceConnected", Culture); } }
		public static string DeviceConnectionProblems { get { return ResourceManager.GetString("DeviceConnectionProblems", Culture); } }
		public static string DeviceFreeSpaceCaption { get { return ResourceManager.GetString("DeviceFreeSpaceCaption", Culture); } }
		public static string DeviceFreeSpaceCaptionFirmware { get { return ResourceManager.GetString("DeviceFreeSpaceCaptionFirmware", Culture); } }
		public static string DownloadingMap { get { return ResourceManager.GetString("DownloadingMap", Culture); } }
		public static string DownloadNewClientFailed { get { return ResourceManager.GetString("DownloadNewClientFailed", Culture); } }
		public static string DownloadingUpdate { get { return ResourceManager.GetString("DownloadingUpdate", Culture); } }
		public static string EnterProductKey { get { return ResourceManager.GetString("EnterProductKey", Culture); } }
		public static string Error { get { return ResourceManager.GetString("Error", Culture); } }
		public static string Error403 { get { return ResourceManager.GetString("Error403", Culture); } }
		public static string Error417 { get { return ResourceManager.GetString("Error417", Culture); } }
		public static string ErrorMapBuildFailed { get { return ResourceManager.GetString("ErrorMapBuildFailed", Culture); } }
		public static string ErrorMultipleMapImages { get { return ResourceManager.GetString("ErrorMultipleMapImages", Culture); } }
		public static string EstimatedTime { get { return ResourceManager.GetString("EstimatedTime", Culture); } }
		public static string EulaReview { get { return ResourceManager.GetString("EulaReview", Culture); } }
		public static string ExitButton { get { return ResourceManager.GetString("ExitButton", Culture); } }
		public static string FilesOnSd { get { return ResourceManager.GetString("FilesOnSd", Culture); } }
		public static string FilesOnSdExplained { get { return ResourceManager.GetString("FilesOnSdExplained", Culture); } }
		public static string FinalizeFirmwareUpdate { get { return ResourceManager.GetString("FinalizeFirmwareUpdate", Culture); } }
		public static string FindingDevices { get { return ResourceManager.GetString("FindingDevices", Culture); } }
		public static string FirmwareRestartMessage { get { return ResourceManager.GetString("FirmwareRestartMessage", Culture); } }
		public static string FirmwareUpdateCompleted { get { return ResourceManager.GetString("FirmwareUpdateCompleted", Culture); } }
		public static string FirmwareUpdateFailure { get { return ResourceManager.GetString("FirmwareUpdateFailure", Culture); } }
		public static string FirmwareWontFit { get { return ResourceManager.GetString("FirmwareWontFit", Culture); } }
		public static string ForwardText { get { return ResourceManager.GetString("ForwardText", Culture); } }
		public static string Hour { get { return ResourceManager.GetString("Hour", Culture); } }
		public static string Hours { get { return ResourceManager.GetString("Hours", Culture); } }
		public static string InsertSdCard { get { return ResourceManager.GetString("InsertSdCard", Culture); } }
		public static string InsertSdCardWithMoreSpace { get { return ResourceManager.GetString("InsertSdCardWithMoreSpace", Culture); } }
		public static string Install { get { return ResourceManager.GetString("Install", Culture); } }
		public static string InstallingOnComputer { get { return ResourceManager.GetString("InstallingOnComputer", Culture); } }
		public static string InstallLifetimeCompleted { get { return ResourceManager.GetString("InstallLifetimeCompleted", Culture); } }
		public static string InstallLifetimeFailed { get { return ResourceManager.GetString("InstallLifetimeFailed", Culture); } }
		public static string InstallLifetimeFinish { get { return ResourceManager.GetString("InstallLifetimeFinish", Culture); } }
		public static string InstallOnComputer { get { return ResourceManager.GetString("InstallOnComputer", Culture); } }
		public static string InstallOnComputerAndUnit { get { return ResourceManager.GetString("InstallOnComputerAndUnit", Culture); } }
		public static string InstallOnUnit { get { return ResourceManager.GetString("InstallOnUnit", Culture); } }
		public static string InstallOptions { get { return ResourceManager.GetString("InstallOptions", Culture); } }
		public static string InstallingLifetime { get { return ResourceManager.GetString("InstallingLifetime", Culture); } }
		public static string Language { get { return ResourceManager.GetString("Language", Culture); } }
		public static string Minutes { get { return ResourceManager.GetString("Minutes", Culture); } }
		public static string MultiEulaReview { get { return ResourceManager.GetString("MultiEulaReview", Culture); } }
		public static string NoDeviceFound { get { return ResourceManager.GetString("NoDeviceFound", Culture); } }
		public static string OK { get { return ResourceManager.GetString("OK", Culture); } }
		public static string Pause { get { return ResourceManager.GetString("Pause", Culture); } }
		public static string ReattachDevice { get { return ResourceManager.GetString("ReattachDevice", Culture); } }
		public static string RegionWontFit { get { return ResourceManager.GetString("RegionWontFit", Culture); } }
		public static string Reinstall { get { return ResourceManager.GetString("Reinstall", Culture); } }
		public static string RemovingFiles { get { return ResourceManager.GetString("RemovingFiles", Culture); } }
		public static string Resume { get { return ResourceManager.GetString("Resume", Culture); } }
		public static string ResumeInstall { get { return ResourceManager.GetString("ResumeInstall", Culture); } }
		public static string ResumingInstall { get { return ResourceManager.GetString("ResumingInstall", Culture); } }
		public static string SdCardNeeded { get { return ResourceManager.GetString("SdCardNeeded", Culture); } }
		public static string SdRequiredSpace { get { return ResourceManager.GetString("SdRequiredSpace", Culture); } }
		public static string SearchForDevicesButton { get { return ResourceManager.GetString("SearchForDevicesButton", Culture); } }
		public static string SelectRegion { get { return ResourceManager.GetString("SelectRegion", Culture); } }
		public static string SerialNumberLink { get { return ResourceManager.GetString("SerialNumberLink", Culture); } }
		public static string SlowConnection { get { return ResourceManager.GetString("SlowConnection", Culture); } }
		public static string TimeRemaining { get { return ResourceManager.GetString("TimeRemaining", Culture); } }
		public static string UnableToConnectToService { get { return ResourceManager.GetString("UnableToConnectToService", Culture); } }
		public static string UnexpectedError { get { return ResourceManager.GetString("UnexpectedError", Culture); } }
		public static string Unused { get { return ResourceManager.GetString("Unused", Culture); } }
		public static string Update { get { return ResourceManager.GetString("Update", Culture); } }
		public static string UpdateLifetimeFinish { get { return ResourceManager.GetString("UpdateLifetimeFinish", Culture); } }
		public static string UpdateStarted { get { return ResourceManager.GetString("UpdateStarted", Culture); } }
		public static string UpdatingFirmware { get { return ResourceManager.GetString("UpdatingFirmware", Culture); } }
		public static string UpdatingLifetime { get { return ResourceManager.GetString("UpdatingLifetime", Culture); } }
		public static string UseSdCard { get { return ResourceManager.GetString("UseSdCard", Culture); } }
		public static string WelcomeScreenText { get { return ResourceManager.GetString("WelcomeScreenText", Culture); } }
		public static string WelcomeScreenTextStandalone { get { return ResourceManager.GetString("WelcomeScreenTextStandalone", Culture); } }
		public static string WhyInstallLifetime { get { return ResourceManager.GetString("WhyInstallLifetime", Culture); } }
		public static string WhyUpdateLifetime { get { return ResourceManager.GetString("WhyUpdateLifetime", Culture); } }
		public static string WindowTitle { get { return ResourceManager.GetString("WindowTitle", Culture); } }
		public static string WindowTitleStandalone { get { return ResourceManager.GetString("WindowTitleStandalone", Culture); } }
	}
}
