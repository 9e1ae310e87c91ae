/*
 * Collects shared constants: message codes, key=value prefixes, registry subkey paths, timing
 * figures, limits and web addresses. Properties build per-user, machine-wide and DVD paths,
 * recomputing them on every read. A single downloader instance is created on first use and shared.
 */
using System;
using System.IO;
using System.Runtime;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using Dorleren.Cartography.MapUpdate.Client.Core;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
	internal static class RmuConstants
	{
		/// <summary>
		/// Integer codes 0 through 5; being const, they can serve as switch case labels.
		/// </summary>
		internal struct Messages
		{
			public const int SERVER_PROBLEMS = 0;
			public const int NOT_ELIGIBLE_FOR_UPDATE = 1;
			public const int PRODUCT_KEY_HAS_BEEN_USED = 2;
			public const int INVALID_PRODUCT_KEY = 3;
			public const int NO_IMAGE_UPDATE_PATH_FOUND = 4;
			public const int PRODUCT_KEY_NOT_VALID_FOR_UPDATE = 5;
		}

		/* 
		 The device communication class returns certain data in a
		 <parameter>=<value> format. These are the constants defining those
		 results 
		 */
		internal struct Status
		{
			/// <summary>
			/// Each prefix keeps its trailing '=', so the value is whatever text follows the
			/// prefix.
			/// </summary>
			internal const string CurrentPcClientUrl = "CurrentPcClientUrl=";
			internal const string Lifetime = "Lifetime=";
			internal const string MinPcVersion = "MinPcVersion=";
			internal const string ProductKey = "ProductKey=";
			internal const string Reinstall = "Reinstall=";
			internal const string EulaCode = "EulaCode=";
			internal const string SpaceRequired = "SpaceRequired=";
			internal const string Standalone = "Standalone=";
			internal const string TranslatedName = "TranslatedName=";
			internal const string UnitId = "UnitId=";
			/// <summary>
			/// UnitDesc matches the UnitName= prefix, not a UnitDesc= one.
			/// </summary>
			internal const string UnitDesc = "UnitName=";
			internal const string Version = "Version=";
			internal const string Year = "Year=";

		}


        internal const string DorlerenBrandString = "Dorleren";
        internal const string DorlerenAsusBrandString = "Dorleren-Asus";

        internal const string VersionString = "Version";
        internal const string YearString = "Year";
        internal const string BrandingString = "Branding";
        internal const string IsDvdOnlyString = "IsDvdOnly";
        internal const string IsStandaloneString = "IsStandalone";
        
        internal const string DorlerenEULAProvider = "Dorleren";
		internal const string NavteqEULAProvider = "Navteq";

        internal const double AverageComputerInstallTime = 10; 
		internal const int AveragePrepareTime = 5;
        internal const int AverageVerificationTime = 5;
        internal const double BandwidthThreshold = 1000;
        /// <summary>
        /// Relative path with a backslash separator; it has no drive or root of its own.
        /// </summary>
        internal const string CardLockedGmaPath = @"Dorleren\grmn0.gma";
        internal const string CustomDownloadFolder = "Dorleren Maps";
		internal const int ConcurrentFileDownloads = 5;
		internal const string DorlerenSetupMutex = "DorlerenSetup";

		internal const string PrivacyPolicyUrl = "http://www.mapvendor.example/products-and-applications-privacy-statement";
        internal const string ProductKeyUrl = "http://www.mapvendor.example/mapupdates";

		/// <summary>
		/// Registry subkey paths here carry no hive; the hive is picked wherever they are opened.
		/// </summary>
		internal const string MapSourceRegPath = @"SOFTWARE\Dorleren\MapSource\Products";

		internal const int MaxDownloadRetries = 5;

        internal const string LifetimeUpdaterRegPath = @"Software\Dorleren\Lifetime";
        internal const string LifetimeUpdaterRegKey = @"InstallLocation";

        internal const string SaveMapFilesRegPath = @"SOFTWARE\Dorleren\MapUpdate";
        internal const string SaveMapFilesRegKey = @"SaveMapFiles";

		/// <summary>
		/// Serial number length bounds: 8 at the low end, 9 at the high end.
		/// </summary>
		internal const int SerialNumberMinLength = 8;

        internal const int SerialNumberMaxLength = 9;

		internal const string SoftwareVersion = "Software Version";

		internal const string WebUpdaterRegPath = @"SOFTWARE\Dorleren\WebUpdater";

		internal const double WsdlVersion = 2.0;
	
        #region Properties
        internal static string AppDataPath
        {
            get
            {
                // Under the roaming application-data folder, giving a path that ends in Map
                // Update.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Dorleren\Map Update");
            }
        }

        private static MultiThreadedDownloader m_Downloader;
        /// <summary>
        /// Created on first read; every later read returns that same instance.
        /// </summary>
        internal static MultiThreadedDownloader Downloader
        {
            get
            {
                if(m_Downloader == null)
                {
                    m_Downloader = new MultiThreadedDownloader();
                }

                return m_Downloader;
            }
        }

        internal static string DefaultBackupPath
        {
            get
            {
                // Under the user's Documents (Personal) folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DorlerenBackup");
            }
        }

        internal static string DefaultComputerInstallPath
        {
            get
            {
                // Under the machine-wide common application-data folder, so it is shared by all
                // users.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dorleren\Maps");
            }

        }

		internal static string DvdInstallToComputerXmlPath
		{
			get
			{
				// Concatenated directly, so the root name must end in a separator; a root named
				// D:\ gives D:\IMG\ComputerInstallManifest.xml.
				return Utilities.DvdDrive.RootDirectory.Name + @"IMG\ComputerInstallManifest.xml";
			}
		}

        internal static string LogFilePath
        {
            get
            {
                // Sits inside AppDataPath, so the log ends up at ...\Map Update\SetupLog.txt.
                return Path.Combine(RmuConstants.AppDataPath, @"SetupLog.txt");
            }
        }

		internal static string Nuvi500TopoMapDvdPath
		{
			get
			{
				// Built the same way as the manifest path, from the DVD root plus
				// DEM\gmapprom1.img.
				return Utilities.DvdDrive.RootDirectory.Name + @"DEM\gmapprom1.img";
			}
		}
        #endregion

    }
}
