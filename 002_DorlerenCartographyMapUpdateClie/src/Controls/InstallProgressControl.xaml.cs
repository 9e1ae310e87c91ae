using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Dorleren.Cartography.DeviceInteraction.Classes;
using Dorleren.Cartography.MapUpdate.Client.Core;
using Dorleren.Cartography.MapUpdate.Client.Core.DataClasses;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// Interaction logic for InstallProgressControl.xaml: downloads and builds the map (or takes it from the DVD),
    /// copies it to the unit and runs the computer install, then moves on to the finish screen.
    /// </summary>
    public partial class InstallProgressControl : UserControl, IScreenControl
    {
        private readonly BackgroundWorker m_InstallWorker = new BackgroundWorker();
        private readonly DispatcherTimer m_ProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private volatile bool m_IsPaused;
        private volatile bool m_IsDeviceNeeded;
        private volatile bool m_IsDownloading;
        private volatile bool m_IsStopped;
        private volatile string m_Status;
        /// <summary>
        /// Progress of the current step in percent, for the steps that are not downloads.
        /// </summary>
        private double m_Progress;
        private DateTime m_StepStart;
        private bool m_IsStarted;
        private bool m_IsFinished;

        public InstallProgressControl()
        {
            InitializeComponent();

            string image = "../Resources/logo_titlescreen.png";
            if ("Dorleren-Briveria".Equals(ConfigurationManager.AppSettings.Get("Branding")))
            {
                image = "../Resources/dorleren_briveria.png";
            }

            x_LogoImage.Source = new BitmapImage(new Uri(image, UriKind.Relative));

            m_InstallWorker.DoWork += m_InstallWorker_DoWork;
            m_InstallWorker.RunWorkerCompleted += m_InstallWorker_RunWorkerCompleted;
            m_ProgressTimer.Tick += m_ProgressTimer_Tick;
        }

        /// <summary>
        /// Gets a value indicating whether the download is paused; closing then asks no confirmation.
        /// </summary>
        public bool IsPaused
        {
            get { return m_IsPaused; }
        }

        /// <summary>
        /// Gets a value indicating whether the unit must stay attached: false for a computer-only install and after the copy.
        /// </summary>
        public bool IsDeviceNeeded
        {
            get { return m_IsDeviceNeeded; }
        }

        /// <summary>
        /// Pauses or resumes the download. Runs on its own thread (the install options button).
        /// </summary>
        public void PauseResume()
        {
            m_IsPaused = !m_IsPaused;
            RmuLogger.Log(m_IsPaused ? "Install paused" : "Install resumed");
            if (m_IsPaused)
            {
                RmuConstants.Downloader.PauseDownload();
            }

            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                App.MainWindow.x_AdvancedOptionsButton.Content = m_IsPaused ? Properties.Resources.Resume : Properties.Resources.Pause));
        }

        #region IScreenControl

        public event NavigationDelegate NavigationStateChanged;

        public bool CanMoveForward
        {
            get { return m_IsFinished; }
        }

        public string ForwardButtonText
        {
            get { return Properties.Resources.ForwardText; }
        }

        public void NextClicked()
        {
            if (CanMoveForward)
                App.GoToNextScreen(this);
        }

        #endregion

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_IsStarted)
                return;

            m_IsStarted = true;
            App.MainWindow.x_AdvancedOptionsButton.Content = Properties.Resources.Pause;
            App.MainWindow.x_AdvancedOptionsButton.Visibility = Visibility.Visible;
            App.MainWindow.x_TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;

            var bannerUrl = RmuConfig.ActivateServiceResponse.BannerUrl;
            if (!String.IsNullOrEmpty(bannerUrl))
            {
                x_LogoImage.Visibility = Visibility.Collapsed;
                x_BannerDisplayWebBrowser.Visibility = Visibility.Visible;
                x_BannerDisplayWebBrowser.Navigate(bannerUrl);
            }

            m_IsDeviceNeeded = RmuConfig.InstallLocation != InstallLocations.ComputerOnly;
            // Runs after MainWindow.Window_Closing, which stops the copy once the close is confirmed.
            App.MainWindow.Closing += (s, args) => m_IsStopped = !args.Cancel;
            // The status file lets an interrupted install be resumed at the next start.
            Utilities.SaveStatus();
            m_ProgressTimer.Start();
            m_InstallWorker.RunWorkerAsync();
        }

        void m_InstallWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var response = RmuConfig.ActivateServiceResponse;
            var region = RmuConfig.SelectedRegion;
            var location = RmuConfig.InstallLocation;
            bool isDvd = Utilities.IsDvdInstall;
            string downloadFolder = Path.Combine(Path.GetTempPath(), RmuConstants.CustomDownloadFolder);
            string folder = Path.Combine(downloadFolder, region.PartNumber);
            string msiPath = Path.Combine(downloadFolder, "ComputerInstall.msi");
            FileInfo image = null;

            if (location != InstallLocations.ComputerOnly && isDvd)
            {
                // The DVD holds the current map, so nothing is downloaded.
                folder = Utilities.GetDvdRegionDirectory(region.PartNumber).FullName;
                image = new DirectoryInfo(folder).GetFiles("*.img").First();
            }
            else if (location != InstallLocations.ComputerOnly)
            {
                // The device code takes an image whose name holds a "1" for a supplemental one.
                image = new FileInfo(Path.Combine(folder, "gmapprom.img"));
                // The additions are queued first; the map build downloads the whole queue.
                Download(() =>
                {
                    foreach (var addition in region.AdditionsFiles)
                    {
                        RmuConstants.Downloader.AddDownload(addition.Url, Path.Combine(folder, Path.GetFileName(addition.Url)), RmuConstants.ConcurrentFileDownloads, true, false);
                    }

                    return MapBuilder.BuildMap(region.ManifestUrl, folder, image.FullName, RmuConstants.Downloader);
                });
            }

            if (location != InstallLocations.UnitOnly)
            {
                string manifestUrl = isDvd ? RmuConstants.DvdInstallToComputerXmlPath : response.InstallOnComputerManifestUrl;
                Download(() => MapBuilder.BuildMap(manifestUrl, downloadFolder, msiPath, RmuConstants.Downloader));
            }

            if (location != InstallLocations.ComputerOnly)
            {
                StartStep(Properties.Resources.CopyingMap);
                Utilities.WaitIfDeviceNotConnected();
                var target = RmuConfig.UpdateTarget;

                // The copy needs the files themselves, not only their sizes.
                var components = Utilities.GetUpdateComponents(region);
                components.FilesToUpdate = region.AdditionsFiles
                    .Select(x => new UpdateInfo(new FileInfo(Path.Combine(folder, Path.GetFileName(x.Url))), x.Identifier, x.UnlockCode))
                    .ToList();
                components.FilesToUpdate.Insert(0, new UpdateInfo(image, "PreProgrammedMaps", response.UnlockCode, response.Gma));
                // Works out the free space and which files go to the SD card.
                target.GetInstallConfiguration(components);
                target.UpdateFilesOnDevice(components, (done, total) => m_Progress = total > 0 ? done * 100.0 / total : 0, RmuLogger.Log);
                // A stopped copy leaves the status file, so the install is offered for resume at the next start.
                e.Cancel = m_IsStopped;
                if (e.Cancel)
                    return;

                m_IsDeviceNeeded = false;
                RmuLogger.Log("Map files copied to the device");
            }

            if (location != InstallLocations.UnitOnly)
            {
                StartStep(Properties.Resources.InstallingOnComputer);
                string arguments = String.Format(@"TARGETDIR=""{0}"" LANG={1}", RmuConfig.ComputerInstallPath, Properties.Resources.Language);
                Core.Utilities.InstallMsi(new ComputerInstallComponents { MsiPath = msiPath }, arguments, (progress, message) =>
                {
                    if (progress > 0)
                        m_Progress = progress;
                    else
                        RmuLogger.Log("MSI message " + message);
                });
                RmuLogger.Log("Map installed on the computer in " + RmuConfig.ComputerInstallPath);
            }

            // The install is done: no resume is offered for it any more.
            foreach (var statusFile in Directory.GetFiles(RmuConstants.AppDataPath, "*.gsf"))
            {
                File.Delete(statusFile);
                File.Delete(Path.Combine(RmuConstants.AppDataPath, Path.GetFileNameWithoutExtension(statusFile)));
            }

            if (!RmuConfig.IsSavingFiles && !RmuConfig.IsForceSave && Directory.Exists(downloadFolder))
            {
                Directory.Delete(downloadFolder, true);
            }
        }

        /// <summary>
        /// Runs a download until it completes: again after a pause once resumed, and again after a failure
        /// up to <see cref="RmuConstants.MaxDownloadRetries"/> times.
        /// </summary>
        void Download(Func<bool> download)
        {
            StartStep(Properties.Resources.DownloadingMap);
            m_IsDownloading = true;
            int attempt = 1;
            while (true)
            {
                while (m_IsPaused)
                {
                    Thread.Sleep(500);
                }

                try
                {
                    // A paused download returns false and is run again once resumed: no failed attempt.
                    if (download())
                        break;
                }
                catch (DownloadException ex)
                {
                    if (attempt >= RmuConstants.MaxDownloadRetries)
                        throw;
                    attempt++;
                    RmuLogger.Log(ex);
                }
            }

            m_IsDownloading = false;
        }

        void StartStep(string status)
        {
            RmuLogger.Log(status);
            m_Status = status;
            m_Progress = 0;
            m_StepStart = DateTime.Now;
        }

        void m_ProgressTimer_Tick(object sender, EventArgs e)
        {
            double progress = m_IsDownloading ? RmuConstants.Downloader.Progress : m_Progress;
            x_StatusText.Text = m_Status;
            x_ProgressBar.Value = progress;
            App.MainWindow.x_TaskbarItemInfo.ProgressValue = progress / 100;
            // Only a download can be paused.
            App.MainWindow.x_AdvancedOptionsButton.IsEnabled = m_IsDownloading || m_IsPaused;
            if (progress > 0 && !m_IsPaused)
            {
                double minutes = (DateTime.Now - m_StepStart).TotalMinutes * (100 - progress) / progress;
                x_TimeRemainingText.Text = String.Format("{0} {1}", Properties.Resources.TimeRemaining, Utilities.TimeRemaining((int)Math.Ceiling(minutes)));
            }
        }

        void m_InstallWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_ProgressTimer.Stop();
            App.MainWindow.x_AdvancedOptionsButton.IsEnabled = true;
            App.MainWindow.x_TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            // Errors go to the application's handler (download, map build and map image messages).
            if (e.Error != null)
                throw e.Error;
            if (e.Cancelled)
                return;

            RmuLogger.Log("Install finished");
            m_IsFinished = true;
            NavigationStateChanged();
            App.GoToNextScreen(this);
        }
    }
}
