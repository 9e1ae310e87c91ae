/*
 * Runs as a modal dialog that downloads an installer zip to the temp folder, extracts it, and runs
 * the MSI packages on a background worker. InstallLifetime starts an async WebClient download, and
 * Completed takes over when it ends. On success, Completed wires up and starts the worker, which
 * installs the main MSI and then one communicator MSI. The bar is driven by download progress
 * first, then by install progress. When the worker finishes, it either logs the collected MSI
 * messages or saves the lifetime configuration, then shows the finish button that closes the
 * modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using Ionic.Zip;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using Dorleren.Cartography.MapUpdate.Client.Core.DataClasses;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
	/// <summary>
	///     Interaction logic for LifetimeInstallDialog.xaml
	/// </summary>
	public partial class LifetimeInstallDialog
    {
        /// <summary>
        /// Runs the unzip and the MSI installs off the UI thread; its handlers are attached in
        /// Completed just before it starts.
        /// </summary>
        BackgroundWorker m_Worker = new BackgroundWorker();
        /// <summary>
        /// Collects messages reported with progress of zero or less; they are logged only when the
        /// worker ends with an error.
        /// </summary>
        List<string> m_MsiMessages = new List<string>();
        /// <summary>
        /// Temp-folder path of the downloaded zip, set by InstallLifetime and read by the worker.
        /// </summary>
        string m_LocalFile;

        string m_DownloadUrl = @"https://updates.example/lmu/LifetimeUpdaterInstaller.zip";

        enum InstallParts { Lifetime, Communicator };

        /// <summary>
        /// Records which MSI is running so progress can be mapped: the first install onto 0–50 of
        /// the bar and the communicator onto 50–100.
        /// </summary>
        InstallParts InstallPart;

        public override ScaleTransform Scale { get { return x_ScaleTransform; } }

        #region Constructor
        public LifetimeInstallDialog()
        {
            InitializeComponent();

            if (Utilities.IsLifetimeInstalled())
            {
                x_Title.Text = Onetime.Properties.Resources.WhyUpdateLifetime;
                x_InstallButton.Content = Onetime.Properties.Resources.Update;
            }
            else
            {
                x_Title.Text = Onetime.Properties.Resources.WhyInstallLifetime;
            }
        }

        /// <summary>
        /// Skips the offer and starts the download at once, with the progress panel shown in place
        /// of the install button.
        /// </summary>
        public LifetimeInstallDialog (bool isInstalling)
        {
            InitializeComponent();

            if (Utilities.IsLifetimeInstalled())
            {
                x_Title.Text = Onetime.Properties.Resources.UpdatingLifetime;
            }
            else
            {
                x_Title.Text = Onetime.Properties.Resources.InstallingLifetime;
            }

            x_InstallPanel.Visibility = Visibility.Visible;
            x_InstallButtonPanel.Visibility = Visibility.Hidden;

            InstallLifetime();
        }
        #endregion

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // During the download the bar spans the full 0–100; Completed resets it for the
            // install phase.
            x_ProgressBar.Value = e.ProgressPercentage;
        }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();

            // A failed or cancelled download is neither unzipped nor installed.
            if (e.Error != null || e.Cancelled)
            {
                RmuLogger.Log("Lifetime Updater download failed or was cancelled");
                if (e.Error != null)
                {
                    RmuLogger.Log(e.Error);
                }
                x_InstallPanel.Visibility = Visibility.Hidden;
                x_WebText.Text = Onetime.Properties.Resources.InstallLifetimeFailed;
                x_FinishButton.Visibility = Visibility.Visible;
                return;
            }

            //Move the progress bar
            x_StatusMessage.Text = Onetime.Properties.Resources.InstallingLifetime;
            // Reset because install progress refills the bar from zero.
            x_ProgressBar.Value = 0;

            ComputerInstallComponents comp = new ComputerInstallComponents();
            m_Worker.DoWork += (s, a) =>
            {
                // Fixed temp subfolder; existing files are overwritten silently, so leftovers from
                // an earlier run do not stop extraction.
                string unzipDir = Path.Combine(Path.GetTempPath(), "Lifetime Installer");

                using (ZipFile file = ZipFile.Read(m_LocalFile))
                {
                    foreach (ZipEntry entry in file)
                    {
                        entry.Extract(unzipDir, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                InstallPart = InstallParts.Lifetime;
                comp.MsiPath = Path.Combine(unzipDir, @"LifetimeInstaller.msi");

                // The first MSI gets no extra properties, while the communicator MSI gets the
                // TARGETDIR and LANG string built below.
                Dorleren.Cartography.MapUpdate.Client.Core.Utilities.InstallMsi(comp, string.Empty,
                    InstallDelegate);

                string message = string.Format(@"TARGETDIR=""{0}"" LANG={1}", 
                    "C:", Onetime.Properties.Resources.Language);

                InstallPart = InstallParts.Communicator;

                // Only one communicator package is installed, chosen by the OS bitness.
                if (Environment.Is64BitOperatingSystem)
                {
                    comp.MsiPath = Path.Combine(unzipDir, @"communicator_64.msi");
                    Dorleren.Cartography.MapUpdate.Client.Core.Utilities.InstallMsi(comp, message, InstallDelegate);
                }
                else
                {
                    comp.MsiPath = Path.Combine(unzipDir, @"communicator_32.msi");
                    Dorleren.Cartography.MapUpdate.Client.Core.Utilities.InstallMsi(comp, message, InstallDelegate);
                }
            };
            m_Worker.WorkerReportsProgress = true;
            m_Worker.ProgressChanged += (s, a) =>
                {
                    int value = 0;
                    // Example: a report of 40 shows 20 during the first install and 70 during the
                    // communicator. Reports of zero or less, used for messages, leave the bar as
                    // it is.
                    if (a.ProgressPercentage > 0)
                    {
                        value = a.ProgressPercentage / 2;
                        if (InstallPart == InstallParts.Communicator)
                        {
                            value += 50;
                        }
                        x_ProgressBar.Value = value;
                    }
                };

            m_Worker.RunWorkerCompleted += (s, a) =>
            {
                // On error, MsiPath still holds the last package that was started, so the log
                // names the one that failed.
                if (a.Error != null)
                {
                    m_MsiMessages.ForEach((x) => RmuLogger.Log("MSI message " + x));
                    RmuLogger.Log("Error running MSI: " + comp.MsiPath);
                    RmuLogger.Log(a.Error);
                }
                else if (RmuConfig.LifetimeConfig != null)
                {
                    // Saved only after a run without errors, and only if a lifetime configuration
                    // is loaded.
                    RmuConfig.LifetimeConfig.Save(RmuConfig.LmuFilePath);
                }

                x_InstallPanel.Visibility = Visibility.Hidden;
                x_WebText.Text = a.Error != null ? Onetime.Properties.Resources.InstallLifetimeFailed : Onetime.Properties.Resources.InstallLifetimeCompleted;
                x_FinishButton.Visibility = Visibility.Visible;
            };

            m_Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Does the same as the installing constructor, but starts when the install button is
        /// clicked.
        /// </summary>
        private void x_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (Utilities.IsLifetimeInstalled())
            {
                x_Title.Text = Onetime.Properties.Resources.UpdatingLifetime;
            }
            else
            {
                x_Title.Text = Onetime.Properties.Resources.InstallingLifetime;
            }


            x_InstallPanel.Visibility = Visibility.Visible;
            x_InstallButtonPanel.Visibility = Visibility.Hidden;

            InstallLifetime();
        }

        void InstallLifetime()
        {
            RmuLogger.Log("Installing Lifetime Updater");
            // The local file name is the last segment of the download URL, placed in the temp
            // folder.
            m_LocalFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(m_DownloadUrl));

            WebClient client = new WebClient();
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
            
            try
            {
                client.DownloadFileAsync(new Uri(m_DownloadUrl), m_LocalFile);
            }
            catch
            {
                client.DownloadFileAsync(new Uri(m_DownloadUrl), m_LocalFile);
            }

            // Set after the download call returns; progress and completion arrive later through
            // the event handlers.
            x_StatusMessage.Text = Onetime.Properties.Resources.DownloadingUpdate;
        }

        /// <summary>
        /// Passed to InstallMsi and called on the worker thread, so it forwards progress through
        /// ReportProgress instead of touching controls; a non-positive progress carries a message
        /// that is stored for logging.
        /// </summary>
        private void InstallDelegate(int progress, string message = null)
        {
            if (progress <= 0)
            {
                m_MsiMessages.Add(message);
            }
            m_Worker.ReportProgress(progress);
        }

        private void x_NoThanksLink_Click(object sender, RoutedEventArgs e)
        {
            // Declining sets the result to No before the modal is hidden.
            Result = MessageBoxResult.No;
            App.MainWindow.HideModal();
        }

        private void x_FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // Finishing reports OK whether the install succeeded or failed.
            Result = MessageBoxResult.OK;
            App.MainWindow.HideModal();
        }
    }
}
