/*
 * Runs the one-time map update client: a single WPF application that does all its startup checks
 * in its constructor and then hosts an ordered chain of setup screens. The constructor enforces a
 * single instance through a named mutex, keeps the machine awake, checks connectivity, admin
 * rights and client version, and downloads licence texts on two background workers that it waits
 * for. InitializeScreens builds the screen chain in a shared linked list, and GoToScreen and
 * GoToNextScreen move the static MainWindow through it. Failures shut down with exit code -1,
 * which the exit handler uses to upload the log as an error log.
 */
namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Configuration;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;
	using Dorleren.Cartography.DeviceInteraction;
	using Dorleren.Cartography.MapUpdate.Client.Core;
	using Dorleren.Cartography.MapUpdate.Client.Core.Proxies.RMUWebService;
	using Ionic.Zip;
	using System.Windows;
	using System.Windows.Controls;
	using Dorleren.Cartography.MapUpdate.Client.Onetime.Controls;
	using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
	using System.Windows.Threading;
	using ZipFileObject = Dorleren.Cartography.MapUpdate.Client.Core.Proxies.ZipFileObject;

	/// <summary>
	/// Interaction logic for App.
	/// </summary>
	public class App : Application
	{
		/// <summary>
		/// Mutex.
		/// </summary>
		private Mutex m_mutex;

		/// <summary>
		/// Error occured.
		/// </summary>
		private static bool m_IsError;

		/// <summary>
		/// List of created <see cref="IScreenControl"/>s.
		/// </summary>
		private static LinkedList<IScreenControl> m_ControlsList;

		/// <summary>
		/// Console Attach
		/// </summary>
		/// <param name="parentId">Console PID</param>
		/// <returns>True if attached</returns>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool AttachConsole(int parentId);

		/// <summary>
		/// Console Detach
		/// </summary>
		/// <returns>True if detached</returns>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool FreeConsole();

		/// <summary>
		/// Initializes a new instance of the <see cref="App"/> class.
		/// </summary>
		public App()
		{
			try
			{
				String[] args = Environment.GetCommandLineArgs();
				// Only the first argument is checked, with a case-sensitive exact match; any
				// failure here is logged and startup continues.
				if (args.Length > 1 && args[1].Equals("-saveFiles"))
				{
					RmuConfig.IsSavingFiles = true;
				}
			}
			catch (Exception ex)
			{
				RmuLogger.Log(ex);
			}
			

			bool createNew;
			// With initiallyOwned true, createNew is false when another process already holds the
			// "DorlerenSetup" name, so a second copy shows a message and exits with -1.
			m_mutex = new Mutex(true, "DorlerenSetup", out createNew);
			if (!createNew)
			{
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.AppAlreadyRunning);
				Application.Current.Shutdown(-1);
				return;
			}

			// ES_SYSTEM_REQUIRED with ES_CONTINUOUS keeps the system from sleeping until
			// Application_Exit passes ES_CONTINUOUS alone.
			NativeMethods.SetThreadExecutionState(
				NativeMethods.EXECUTION_STATE.ES_SYSTEM_REQUIRED | NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);

			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

			// The splash is shown before the network check, so it is already visible when the
			// no-connection message box appears.
			Splash.ShowSplash();

			if (!Dorleren.Cartography.MapUpdate.Client.Core.Utilities.IsInternetConnectionAvailable())
			{
				RmuLogger.Log("No internet connection found");

				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.UnableToConnectToService);

				Shutdown(-1);
				return;
			}

			Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.SilenceIE();

			// For an executable under a drive letter this gives just the root, such as "D:\"; with
			// a DVD present the DVD year and version are appended in parentheses, for logging
			// only.
			String exeDir = Path.GetPathRoot(System.Windows.Forms.Application.ExecutablePath);
			if (Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.DvdDrive != null)
			{
				RmuConfig.IsInstallFromDvd = true;
				exeDir += String.Format(" (DVD present {0}.{1})", Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.DvdYear, Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.DvdVersion);
			}

			// Convert.ToBoolean returns false for a null string, so a missing IsStandalone setting
			// means not standalone when not installing from DVD.
			RmuConfig.IsStandalone = RmuConfig.IsInstallFromDvd
									 ? Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.IsDvdStandalone
									 : Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("IsStandalone"));

			RmuLogger.Log("Initializing Application");
			RmuLogger.Log("Operating System: " + Dorleren.Cartography.MapUpdate.Client.Core.Utilities.GetOSVersion());
			Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.CheckNETInstall();
			RmuLogger.Log("Version " + Dorleren.Cartography.MapUpdate.Client.Onetime.Utilities.GetClientVersionString());
			RmuLogger.Log(string.Format("Language: {0} ({1})", CultureInfo.CurrentCulture.DisplayName, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Language));
			RmuLogger.Log("Running from: " + exeDir);
			RmuLogger.Log("Server set to: " + ServiceInteraction.GetRmuServiceUrl());

			// Free space is measured on the drive holding the temp folder; integer division turns
			// 5,368,709,120 bytes into 5120 MB.
			var driveInfo = new DriveInfo(Path.GetPathRoot(Path.GetTempPath()));
			long availableFreeSpace = driveInfo.AvailableFreeSpace;
			RmuLogger.Log("Available space on drive (MB): {0}", availableFreeSpace/1024/1024);

			try
			{
				// The registry read is used only as a privilege probe; any exception is taken to
				// mean missing admin rights and the app exits with code 0.
				Dorleren.Cartography.MapUpdate.Client.Core.Utilities.GetBundleInstallPathFromRegistry("test");
			}
			catch
			{
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.AdminPrivilegesRequired);
				Shutdown(0);
				return;
			}

			// The dictionary must exist before the workers start, since both add their text to it.
			RmuConfig.EulaTexts = new Dictionary<String, String>();

			// The two EULA downloads run in parallel with each other and with the client-version
			// request below.
			var bwEulaKeyDorleren = new BackgroundWorker();
			bwEulaKeyDorleren.DoWork += eulaWorker_DoWork;
			bwEulaKeyDorleren.RunWorkerAsync("Dorleren");

			var bwEulaKeyNavteq = new BackgroundWorker();
			bwEulaKeyNavteq.DoWork += eulaWorker_DoWork;
			bwEulaKeyNavteq.RunWorkerAsync("Navteq");

			try
			{
				// A failed version request is fatal; the exception is logged and the app exits
				// with -1.
				NewClientUrl = ServiceInteraction.GetNewClientUrl(
					Utilities.GetClientVersionString(),
					true,
					System.Configuration.ConfigurationManager.AppSettings.Get("Branding"));
			}
			catch (Exception ex)
			{
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.ConnectionToServerFailed, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
				RmuLogger.Log(ex);
				IsError = true;
				Shutdown(-1);
				return;
			}

			// Blocks the constructor's thread, polling every 200 ms, until both EULA workers have
			// finished.
			while (bwEulaKeyDorleren.IsBusy || bwEulaKeyNavteq.IsBusy)
			{
				Thread.Sleep(200);
			}

			// Only the Dorleren licence is required; a missing Navteq text does not stop startup.
			if (!RmuConfig.EulaTexts.Keys.Contains("Dorleren"))
			{
				RmuLogger.Log("Could not find Dorleren EULA.");
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.UnexpectedError);
				Shutdown( -1);
				return;
			}

			// Set the URI of the first View that should be displayed
			StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);

			// Unlock codes from the registry and from app data are merged into one list.
			RmuConfig.ComputerUnlockCodes = new List<String>();

			try
			{
				RmuConfig.ComputerUnlockCodes.AddRange(Dorleren.Cartography.MapUpdate.Client.Core.Utilities.GetUnlockCodesFromRegistry());
				RmuConfig.ComputerUnlockCodes.AddRange(Dorleren.Cartography.MapUpdate.Client.Core.Utilities.GetUnlockCodesFromAppData());
			}
			catch (Exception ex)
			{
				RmuLogger.Log("Error reading unlock codes from registry/app data");
				RmuLogger.Log(ex);
			}

			// Distinct drops codes found in both sources, so a code stored in both places counts
			// once.
			RmuConfig.ComputerUnlockCodes = RmuConfig.ComputerUnlockCodes.Distinct().ToList();

			if (RmuConfig.ComputerUnlockCodes.Count > 0)
			{
				RmuLogger.Log("Computer unlock codes found: " + RmuConfig.ComputerUnlockCodes.Count);
			}
			else
			{
				RmuLogger.Log("No computer unlock codes found");
			}

			try
			{
				// Failures to preload these assemblies are only logged; startup continues.
				Assembly.Load("Dorleren.Cartography.MapUpdate.Client.Core");
				Assembly.Load("GpsImgWrapper");
			}
			catch (Exception ex)
			{
				RmuLogger.Log("Unable to load the dll's");
				RmuLogger.Log(ex);
			}

			// The exit handler is attached last, so the early-return paths above return before it
			// is hooked up.
			Exit += Application_Exit;
		}

		/// <summary>
		/// Must be set before GoToScreen or GoToNextScreen run, since both read and write its
		/// CurrentContent.
		/// </summary>
		public static MainWindow MainWindow { get; set; }

		/// <summary>
		/// Gets the list of created <see cref="IScreenControl"/>s.
		/// </summary>
		public static LinkedList<IScreenControl> ControlsList
		{
			get
			{
				// The list is created on first access, so callers never see null.
				if (m_ControlsList == null)
				{
					m_ControlsList = new LinkedList<IScreenControl>();
				}

				return m_ControlsList;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether an error has occured.
		/// </summary>
		public static bool IsError
		{ 
			get
			{
				return m_IsError;
			}

			set
			{
				m_IsError = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the user agreed to the software EULA.
		/// </summary>
		public static bool IsSoftwareEulaAgreed {get;set;}

		/// <summary>
		/// Gets or sets the URL to the newest client version if available. If not, the property is null.
		/// </summary>
		public static string NewClientUrl { get; set; }
		
		/// <summary>
		/// Creates all <see cref="IScreenControl"/>s that are needed for the update process.
		/// </summary>
		/// <returns>Content control that should be displayed.</returns>
		public static UserControl InitializeScreens()
		{
			// The firmware screen is included only when the update target reports firmware that is
			// not up to date.
			bool isPermanentFirmwareUpdates = ( !RmuConfig.IsStandalone || RmuConfig.UpdateTarget != null ) && !RmuConfig.UpdateTarget.IsFirmwareUpToDate;

			// The first EULA screen gets true only when the update target is an XmlDevice.
			var eulaControl1 = new EulaControl ( ( !RmuConfig.IsStandalone || RmuConfig.UpdateTarget != null ) && RmuConfig.UpdateTarget is XmlDevice );
			ControlsList.AddLast ( eulaControl1 );

			if (isPermanentFirmwareUpdates)
			{
				// The device licence text is appended to the Dorleren licence only when the
				// firmware screen is shown.
				RmuConfig.EulaTexts["Dorleren"] += "\n\n" + RmuConfig.UpdateTarget.EulaText;

				var firmwareUpdate = new FirmwareUpdateControl();
				ControlsList.AddLast(firmwareUpdate);
			}

			var productKeyControl = new ProductKeyControl();
			ControlsList.AddLast(productKeyControl);

			var eulaControl2 = new EulaControl(false);
			ControlsList.AddLast(eulaControl2);

			var configureInstallControl = new ConfigureInstallControl();
			ControlsList.AddLast(configureInstallControl);

			var installProgressControl = new InstallProgressControl();
			ControlsList.AddLast(installProgressControl);

			var updateFinishedControl = new UpdateFinishedControl();
			ControlsList.AddLast(updateFinishedControl);

			// Controls are appended in order (EULA, optional firmware, product key, second EULA,
			// configure, progress, finished), so the first node is always the first EULA screen.
			return ControlsList.First.Value as UserControl;
		}

		/// <summary>
		/// Shows the screen control of the specific type.
		/// </summary>
		/// <param name="targetType">Type of screen to show.</param>
		public static void GoToScreen(Type targetType)
		{
			// Matches the exact runtime type, so subclasses do not match, and with two
			// EulaControls the first one in the list is chosen.
			IScreenControl target = ControlsList.FirstOrDefault(x => x.GetType().Equals(targetType));
			if (target == null)
			{
				throw new Exception(string.Format("No control of type {0} has been created", targetType.ToString()));
			}

			MainWindow.CurrentContent = target;
		}

		/// <summary>
		/// Shows the screen control that follows the current one.
		/// </summary>
		/// <param name="sender">Screen control that invoked this method. If its the currently active, this call will be processed.</param>
		public static void GoToNextScreen(IScreenControl sender)
		{
			// Calls from a control that is no longer displayed are ignored, so a stale screen
			// cannot advance the flow twice.
			if (MainWindow.CurrentContent != sender)
			{
				return;
			}

			LinkedListNode<IScreenControl> currentNode = ControlsList.Find(MainWindow.CurrentContent);
			if (currentNode == null)
			{
				throw new Exception("No screen is currently displayed");
			}

			// Last control -> normal shutdown
			if (currentNode.Next == null)
			{
				RmuLogger.Log("Reached last control. Shutting down...");
				// Shutdown with no argument exits with code 0, so the log is uploaded as a normal
				// log.
				Application.Current.Shutdown();
				return;
			}

			MainWindow.CurrentContent = currentNode.Next.Value;
		}

		/// <summary>
		/// DoWork from background worker to get the EULA json string.
		/// </summary>
		/// <param name="sender">The background worker.</param>
		/// <param name="e">Passed parameters to the worker.</param>
		public static void eulaWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// A null or empty argument falls back to the Dorleren provider.
			var provider = e.Argument as string;
			// Each worker receives its provider name through RunWorkerAsync.
			if (string.IsNullOrEmpty(provider))
			{
				provider = "Dorleren";
			}

			try
			{
				RmuLogger.Log(string.Format("Downloading EULA (Provider: {0}, Lang: {1})", provider, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Language));
				// The dictionary is shared by both workers, so adding is locked; a duplicate provider
				// key throws ArgumentException, which is only logged.
				var eula = ServiceInteraction.GetEula(provider, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Language);
				// Both workers write to the same dictionary, so each add is made under a lock on
				// it.
				lock (RmuConfig.EulaTexts)
				{
					RmuConfig.EulaTexts.Add(provider, eula);
				}
			}
			catch (ArgumentException)
			{
				RmuLogger.Log(string.Format("Key {0} already present in EulaTexts", provider));
			}
			catch (Exception ex)
			{
				RmuLogger.Log(ex);
				// Any failure other than a duplicate key is retried once with the language fixed
				// to "ENU".
				RmuLogger.Log(string.Format("Downloading EULA (Provider: {0}, Lang: {1})", provider, "ENU"));

				try
				{
					var eula = ServiceInteraction.GetEula(provider, "ENU");
					lock (RmuConfig.EulaTexts)
					{
						RmuConfig.EulaTexts.Add(provider, eula);
					}
				}
				catch (ArgumentException)
				{
					RmuLogger.Log(string.Format("Key {0} already present in EulaTexts", provider));
				}
				catch (Exception exception)
				{

					RmuLogger.Log(string.Format("Eula not available for {0}. Skipping second Eula screen...", provider));
					RmuLogger.Log(exception);
					// BackgroundWorker captures the rethrown exception instead of crashing, so the
					// provider key simply stays missing and the constructor's check for "Dorleren"
					// stops startup.
					throw;
				}
			}
		}

		/// <summary>
		/// Called when an exception is unhandled in the UI thread.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event arguments with exception.</param>
		private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			RmuLogger.Log("ERROR: ");
			RmuLogger.Log(e.Exception);
			// Marking the error lets other code tell a failed run from a finished one.
			IsError = true;

			if (e.Exception is MultipleMapImagesException)
			{
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.ErrorMultipleMapImages, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else if (e.Exception is MapBuilderException)
			{
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.ErrorMapBuildFailed, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else if (e.Exception is DownloadException)
			{
				// The inner exception of a DownloadException is read as a WebException; 403 and
				// 417 get their own messages only when the status is ProtocolError, and anything
				// else gets the generic message.
				var webEx = (WebException)e.Exception.InnerException;
				if (webEx != null && webEx.Response != null)
				{
					var code = (int)((HttpWebResponse)webEx.Response).StatusCode;
					if (webEx.Status == WebExceptionStatus.ProtocolError && code == 403)
					{
						MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error403, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else if (webEx.Status == WebExceptionStatus.ProtocolError && code == 417)
					{
						MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error417, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else
					{
						MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.UnexpectedError, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
				else
				{
					MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.UnexpectedError, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			else
			{
				MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.UnexpectedError, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
			}

			// Marking the exception handled stops WPF's default crash, so the app instead shuts
			// down with -1 and the log is flagged as an error log.
			e.Handled = true;

			Shutdown(-1);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			RmuLogger.Log("ERROR: ");
			// This handler cannot stop the process from terminating, and unlike the dispatcher
			// handler it does not set IsError.
			RmuLogger.Log(e.ExceptionObject as Exception);

			MessageBox.Show(Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.UnexpectedError, Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
		
			// Called from whatever thread raised the exception, so the shutdown runs on the UI thread.
			Dispatcher.Invoke(new Action(() => Shutdown(-1)));
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			RmuLogger.Log("Exiting app...");

			// A zero-timeout wait never blocks; the release happens only when the wait succeeds,
			// because ReleaseMutex throws on a thread that does not own the mutex.
			if (m_mutex != null && m_mutex.WaitOne(TimeSpan.Zero, true))
			{
				m_mutex.ReleaseMutex();
			}

			// The log is uploaded only if the file exists and the user accepted the software EULA;
			// upload failures are logged and ignored.
			if (File.Exists(RmuConstants.LogFilePath) && IsSoftwareEulaAgreed)
			{
				try
				{
					// Every error path exits with -1, so a negative exit code marks the upload as
					// an error log.
					bool isErrorLog = e.ApplicationExitCode < 0;

					byte[] data = File.ReadAllBytes(RmuConstants.LogFilePath);
					
					ServiceInteraction.ProcessLogFile(data, RmuConfig.UpdateTargetId, isErrorLog, true);
				}
				catch (Exception ex)
				{
					RmuLogger.Log("Error sending log file to server.");
					RmuLogger.Log(ex);
				}
			}

			// ES_CONTINUOUS alone clears the system-required flag set at startup.
			NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);
		}

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		[SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Windows.MessageBox.Show(System.String,System.String,System.Windows.MessageBoxButton)")]
		[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods")]
		[STAThread]
		public static void Main()
		{
			// All startup work happens in the constructor; Run then opens the StartupUri set
			// there.
			var app = new App();
			app.Run();
		}
	}
}
