/*
 * Runs a firmware update on the unit in RmuConfig.UpdateTarget inside a BackgroundWorker that
 * starts when the control loads. The download and install callbacks are turned into progress bar,
 * speed and time-remaining text on the UI thread. For targets that are not Dorleren-mode units,
 * DeviceManager.DevicesChanged is watched: a change during the run cancels it, losing the target
 * shows a reconnect link whose click rescans on a second worker, and finding it again afterwards
 * counts as a reconnect and moves on. A won't-fit error opens a space-freeing dialog; when that
 * dialog closes, the worker either reruns or the application shuts down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dorleren.Cartography.DeviceInteraction;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Classes;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using ProgressDelegate = Dorleren.Cartography.DeviceInteraction.ProgressDelegate;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateControl.xaml
    /// </summary>
    public partial class FirmwareUpdateControl : IScreenControl
    {
        /// <summary>
        /// Set only when the worker completes without an error; together with
        /// m_HasDeviceBeenReconnected it gates CanMoveForward.
        /// </summary>
        bool m_IsUpdateFinished;
        /// <summary>
        /// Set when a rescan no longer finds the target; a later rescan that finds it again counts
        /// as a reconnect only while this is set.
        /// </summary>
        bool m_HasDeviceBeenDisconnected;
        bool m_HasDeviceBeenReconnected;
        /// <summary>
        /// Start of rate measurement; DateTime.MinValue means no callback has arrived yet in the
        /// current phase.
        /// </summary>
        DateTime m_InstallTime;
        /// <summary>
        /// Rates in bytes per second, each one the average since m_InstallTime rather than since
        /// the previous callback.
        /// </summary>
        List<Double> m_RecentInstallRates = new List<Double>();
        /// <summary>
        /// Bytes still to go, divided by 1024, so the value is in KB.
        /// </summary>
        long m_RemainingInstall;
        /// <summary>
        /// Set when an update throws or a device change arrives mid-run; the completion handler
        /// reads it to decide whether a reconnect is required.
        /// </summary>
        bool m_Aborted;
        /// <summary>
        /// True until the first install callback, which switches the UI from the download phase to
        /// the install phase.
        /// </summary>
        bool m_IsResetList = true;
        private BackgroundWorker m_FirmwareUpdateWorker;
        private BackgroundWorker m_DeviceWorker;
        /// <summary>
        /// Kept so that MainWindow_ModalViewClosed can ask whether the user freed enough space.
        /// </summary>
        private DeviceFreeSpaceDialog m_DeviceSpaceDialog;

        public bool Aborted
        {
            get { return m_Aborted; }
        }

        public FirmwareUpdateControl()
        {
            InitializeComponent();

            m_FirmwareUpdateWorker = new BackgroundWorker();
            m_FirmwareUpdateWorker.DoWork += m_FirmwareUpdateWorker_DoWork;
            m_FirmwareUpdateWorker.ProgressChanged += m_FirmwareUpdateWorker_ProgressChanged;
            m_FirmwareUpdateWorker.RunWorkerCompleted += m_FirmwareUpdateWorker_RunWorkerCompleted;
            m_FirmwareUpdateWorker.WorkerSupportsCancellation = true;
            m_FirmwareUpdateWorker.WorkerReportsProgress = true;
            m_IsUpdateFinished = false;

            m_DeviceWorker = new BackgroundWorker();
            m_DeviceWorker.DoWork += m_DeviceWorker_DoWork;
        }

        /// <summary>
        /// Rescans synchronously on the caller's thread, and only when the target is an XmlDevice;
        /// the rescan may raise DevicesChanged.
        /// </summary>
        public void DeviceChangeMessageReceived()
        {
            var updateTarget = RmuConfig.UpdateTarget as XmlDevice;
            if (updateTarget != null)
            {
                DeviceManager.UpdateAttachedDevices();
            }
        }

        /// <summary>
        /// Called on the thread that ran the rescan, so each UI change goes through
        /// Dispatcher.Invoke.
        /// </summary>
        void DeviceManager_DevicesChanged()
        {
            // CancelAsync only sets CancellationPending; m_Aborted is what the completion handler
            // acts on.
            if (m_FirmwareUpdateWorker.IsBusy)
            {
                RmuLogger.Log("Device unplugged during firmware update");
                m_Aborted = true;
                m_FirmwareUpdateWorker.CancelAsync();
            }

            // A null target also counts as lost, because DeviceManager sets it to null when the
            // chosen unit is no longer found.
            if (RmuConfig.UpdateTarget == null ||
                !DeviceManager.AttachedDevices.Any(x => x.UnitID == RmuConfig.UpdateTarget.UnitID)
                )
            {
                m_HasDeviceBeenReconnected = false;
                m_HasDeviceBeenDisconnected = true;

                Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    new Action(
                        delegate
                        {
                            x_DeviceLink.Visibility = Visibility.Visible;
                        }));
            }

            else if (DeviceManager.AttachedDevices.Any(x => x.UnitID == RmuConfig.UpdateTarget.UnitID) && m_HasDeviceBeenDisconnected)
            {
                // A Dorleren-mode unit that is found but not switched on is ignored here, so a
                // later rescan can still count it as reconnected.
                var dorlerenModeDevice = RmuConfig.UpdateTarget as DorlerenModeDevice;
                if (dorlerenModeDevice != null && !dorlerenModeDevice.IsDeviceOn())
                {
                    return;
                }

                m_HasDeviceBeenReconnected = true;

                Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    new Action(
                        delegate 
                        {
                            // The host is told to re-read CanMoveForward, and NextClicked then
                            // moves on only if the update had already finished.
                            NavigationStateChanged();
                            NextClicked();
                        }));
            }
        }

        /// <summary>
        /// Subscribed only after a won't-fit error. Closing the free-space dialog with space freed
        /// reruns the worker once and unsubscribes. Any other closing, including the plain
        /// not-enough-space message where m_DeviceSpaceDialog is null, sets App.IsError and shuts
        /// down with exit code 0.
        /// </summary>
        void MainWindow_ModalViewClosed(object sender, EventArgs e)
        {
            if (m_DeviceSpaceDialog != null && m_DeviceSpaceDialog.IsSpaceFreed && !m_FirmwareUpdateWorker.IsBusy)
            {
                // run the updateworker
                m_FirmwareUpdateWorker.RunWorkerAsync();
                App.MainWindow.ModalViewClosed -= MainWindow_ModalViewClosed;
            }
            else
            {
                App.IsError = true;
                Application.Current.Shutdown(0);
            }
        }

        void m_FirmwareUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Thrown inside DoWork, so it reaches RunWorkerCompleted as e.Error and is reported as
            // a failed update.
            if (RmuConfig.UpdateTarget == null)
                throw new Exception("Update Target null, firmware update can't proceed.");
            m_Aborted = false;
            if (!(RmuConfig.UpdateTarget is DorlerenModeDevice))
            {
                // Removed first, so a rerun after freeing space does not subscribe twice.
                DeviceManager.DevicesChanged -= DeviceManager_DevicesChanged;
                DeviceManager.DevicesChanged += DeviceManager_DevicesChanged;
            }

            RmuLogger.Log("Beginning firmware update");
            try
            {
                var updateMtp = RmuConfig.UpdateTarget as MtpDevice;
                if (updateMtp != null)
                {
                    // An MTP unit still loading its file list is polled once a second before the
                    // update begins.
                    while (updateMtp.IsLoadingFiles)
                    {
                        Thread.Sleep(1000);
                    }
                }
                // The download callback is passed first and the install callback second; both run
                // on this worker thread and forward progress through ReportProgress.
                RmuConfig.UpdateTarget.UpdateSystemSoftware(FirmwareDownloadProgressChanged, FirmwareUpdateProgressChanged, null);
            }
            catch (Exception ex)
            {
                m_Aborted = true;

                RmuLogger.Log("ERROR UPDATING FIRMWARE");
                RmuLogger.Log(ex);
                // Rethrown so that RunWorkerCompleted receives it in e.Error: it offers to free
                // space after a won't-fit error and reports any other error as a failed update.
                throw;
            }

            //workaround for 2.95 device trying to gain full control on mtp
            if (RmuConfig.UpdateTarget == null || RmuConfig.UpdateTarget is DorlerenModeDevice)
            {
                // Waits 8 seconds before rescanning, giving the unit time to come back before the
                // target is looked up again.
                Thread.Sleep(8000);
                DeviceManager.UpdateAttachedDevices();
            }

        }

        /// <summary>
        /// Runs on the UI thread. A UserState is passed only by the first install callback; it
        /// resets the bar to 0 for the new phase. After that, the bar only moves forward and shows
        /// at least 1%.
        /// </summary>
        void m_FirmwareUpdateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            double recentInstallRate = 0;
            int timeRemaining = 0;
            var recentInstallUnits = String.Empty;
            if (e.UserState != null)
            {
                x_UpdateIcon.Source = new BitmapImage(new Uri("../Resources/copying.png", UriKind.Relative));
                x_UpdateTextBlock.Text = Properties.Resources.CopyingFirmware;
                x_UpdateProgressBar.Value = 0;
            }
            if (x_UpdateProgressBar.Value < e.ProgressPercentage)
            {
                x_UpdateProgressBar.Value = e.ProgressPercentage < 1 ? 1 : e.ProgressPercentage;

                try
                {
                    // Averages the newest 60 rate samples and converts them to KB/s. Average
                    // throws on an empty list, and the empty catch below then leaves the text
                    // unchanged.
                    recentInstallRate = m_RecentInstallRates.AsEnumerable().Reverse().Take(60).Average() / 1024;
                    if (recentInstallRate != 0)
                    {
                        // KB remaining divided by KB/s gives seconds, rounded up to whole minutes:
                        // 30720 KB at 512 KB/s is 60 s, which gives 1.
                        timeRemaining =
                            Convert.ToInt32(Math.Ceiling((m_RemainingInstall / recentInstallRate) / 60));
                    }

                    // Above 1024 KB/s the speed is shown in MB/s, for example 2048 KB/s shows as 2
                    // MB/s.
                    if (recentInstallRate / 1024 > 1)
                    {
                        recentInstallUnits = "MB/s";
                        recentInstallRate = recentInstallRate / 1024;
                    }
                    else
                    {
                        recentInstallUnits = "KB/s";
                    }

                    x_UpdateTimeRemaining.Text = String.Format("{0} {1}", Properties.Resources.TimeRemaining, Utilities.TimeRemaining(timeRemaining));
                    x_UpdateProgressBar.ToolTip = String.Format("{0}% - {1} {2}", e.ProgressPercentage, Math.Round(recentInstallRate, 1), recentInstallUnits);
                    x_UpdateTimeRemaining.ToolTip = String.Format("{0}% - {1} {2}", e.ProgressPercentage, Math.Round(recentInstallRate, 1), recentInstallUnits);


                }
                catch (Exception)
                {
                }


                // The taskbar expects a value from 0 to 1, so 45% becomes 0.45.
                App.MainWindow.x_TaskbarItemInfo.ProgressValue = (double)e.ProgressPercentage / 100;
            }
        }

        void m_FirmwareUpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // check free space, whitch device had an error, portable or SD

            if (e.Error is FirmwareWontFitException)
            {
                RmuLogger.Log(e.Error);

                // Subscribed before either dialog opens, so closing either one reaches
                // MainWindow_ModalViewClosed.
                App.MainWindow.ModalViewClosed += MainWindow_ModalViewClosed;
                // check for plenty of space (attached suffucient, got full before deletd map images)

                if ((e.Error as FirmwareWontFitException).RequiredSpace <
                    (RmuConfig.UpdateTarget as XmlDevice).MediaFileSize * 1024 + RmuConfig.UpdateTarget.FreeSpace)
                    {
                        RmuLogger.Log(String.Format("Needed space:{0} Available:{1}", (e.Error as FirmwareWontFitException).RequiredSpace, RmuConfig.UpdateTarget.FreeSpace));

                        // Free space from device
                        m_DeviceSpaceDialog = new DeviceFreeSpaceDialog(RmuConfig.UpdateTarget as XmlDevice,
                                                                                 Properties.Resources.
                                                                                     DeviceFreeSpaceCaptionFirmware);
                        
                    App.MainWindow.ShowModal(m_DeviceSpaceDialog);
                    } 
                else // not enough space, even release all the old maps
                    {
                        App.MainWindow.ShowModal(
                            new GenericMessageDialog(
                                Properties.Resources.FirmwareWontFit,
                                MessageImage.Warning
                            )
                        );
                    }
                // Returns early, so m_IsUpdateFinished stays false and no navigation event is
                // raised.
                return;
            }
            if (e.Error != null)
            {
                RmuLogger.Log(e.Error);
                // A failed update is not marked finished; the user reconnects and starts again.
                App.MainWindow.ShowModal(new GenericMessageDialog(Properties.Resources.FirmwareUpdateFailure, MessageImage.Warning));
                return;
            }

            RmuLogger.Log("Firmware update complete");

            m_IsUpdateFinished = true;

            // XmlDevice targets finish on a completion panel. An MTP unit stops enumeration and is
            // restarted, and the self-install panel appears only when RestartDevice returns true.
            if (RmuConfig.UpdateTarget is XmlDevice)
            {
                var mtpTarget = RmuConfig.UpdateTarget as MtpDevice;
                if (mtpTarget != null)
                {
                    mtpTarget.StopEnumeration();
                    if (mtpTarget.RestartDevice())
                    {
                        x_SelfInstallingPanel.Visibility = Visibility.Visible;
                        x_FirmwareUpdateCompleteTextBlock.Text = Properties.Resources.FirmwareRestartMessage;
                    }
                }
                else
                {
                    x_FirmwareUpdateCompleteTextBlock.Text =
                        Properties.Resources.FinalizeFirmwareUpdate;
                }

                x_UpdatingDevicePanel.Visibility = Visibility.Collapsed;
                x_FirmwareUpdateCompleteBorder.Visibility = Visibility.Visible;
            }
            else
            {
                // Other targets show the completed text, and navigation is allowed only if no
                // device change aborted the run.
                x_UpdatingText.Text = Properties.Resources.FirmwareUpdateCompleted;
                x_UpdateProgressBar.Value = 100;
                if (m_Aborted)
                {
                    x_UpdateProgressBar.IsIndeterminate = false;
                    // A device change during the run requires a visible reconnect before the user
                    // can move forward; the flag is cleared for the next run.
                    m_HasDeviceBeenReconnected = false;
                    x_DeviceLink.Visibility = Visibility.Visible;
                    m_Aborted = false;
                }
                else
                {
                    m_HasDeviceBeenReconnected = true;
                }
            }

            // Tells the host to re-read CanMoveForward now that the flags have changed.
            NavigationStateChanged();
        }

        #region IScreenControl

        public event NavigationDelegate NavigationStateChanged;

        public bool CanMoveForward
        {
            get
            {
                // Targets of DorlerenMobilePC type can always move forward, whatever state the
                // update is in.
                return m_IsUpdateFinished && m_HasDeviceBeenReconnected || RmuConfig.UpdateTarget is DorlerenMobilePC;
            }
        }

        public string ForwardButtonText
        {
            get
            {
                return Properties.Resources.ForwardText;
            }
        }

        public void NextClicked()
        {
            // Checked again here because DeviceManager_DevicesChanged calls this directly, not
            // only the forward button.
            if (CanMoveForward)
                App.GoToNextScreen(this);
        }

        #endregion

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the update as soon as the control is shown, with no user action.
            m_FirmwareUpdateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Percentage from bytes: 3 MB of 12 MB is 300000000/12000000, which gives 25. The first
        /// call only records the start time, so it adds no rate sample.
        /// </summary>
        void FirmwareDownloadProgressChanged(long bytesSent, long total)
        {
            var progress = Convert.ToInt32((bytesSent * 100) / total);

            if (m_InstallTime == DateTime.MinValue)
            {
                m_InstallTime = DateTime.Now;
            }
            else
            {
                TimeSpan timeElapsedSinceInstallStart = DateTime.Now - m_InstallTime;
                if (timeElapsedSinceInstallStart.TotalSeconds > 0)
                {
                    m_RecentInstallRates.Add(bytesSent / timeElapsedSinceInstallStart.TotalSeconds);
                }
                m_RemainingInstall = (total - bytesSent) / 1024;
            }
            m_FirmwareUpdateWorker.ReportProgress(progress);
        }

        /// <summary>
        /// Same measuring as the download callback, but in the first install callback it also
        /// switches the UI phase and drops the download rates so they do not skew the install
        /// speed.
        /// </summary>
        void FirmwareUpdateProgressChanged(long bytesSent, long total)
        {
            if (m_IsResetList)
            {
                // ReportProgress(0, true) carries a non-null UserState, which
                // m_FirmwareUpdateWorker_ProgressChanged takes as the signal to switch to the
                // copying view.
                m_FirmwareUpdateWorker.ReportProgress(0, true);
                m_RecentInstallRates.Clear();
                m_IsResetList = false;
                // Install rates are measured from the first install callback, not from the download.
                m_InstallTime = DateTime.MinValue;
            }
            var progress = Convert.ToInt32((bytesSent * 100) / total);

            if (m_InstallTime == DateTime.MinValue)
            {
                m_InstallTime = DateTime.Now;
            }
            else
            {
                TimeSpan timeElapsedSinceInstallStart = DateTime.Now - m_InstallTime;
                if (timeElapsedSinceInstallStart.TotalSeconds > 0)
                {
                    m_RecentInstallRates.Add(bytesSent / timeElapsedSinceInstallStart.TotalSeconds);
                }
                m_RemainingInstall = (total - bytesSent) / 1024;
            }
            m_FirmwareUpdateWorker.ReportProgress(progress);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes this control from the static event so that rescans made after unload do not
            // reach it.
            DeviceManager.DevicesChanged -= DeviceManager_DevicesChanged;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The IsBusy check stops a second click from calling RunWorkerAsync on a running
            // worker, which would throw.
            if (!m_DeviceWorker.IsBusy)
                m_DeviceWorker.RunWorkerAsync();
        }

        void m_DeviceWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The rescan runs off the UI thread; any change it finds comes back through
            // DevicesChanged.
            DeviceManager.UpdateAttachedDevices();
        }
    }
}
