/*
 * Configure screen that activates the update once, then lets the user choose the target (unit,
 * computer or both) and the region, enabling Install only when that choice is complete. Loading
 * starts a BackgroundWorker that sends the activation request and, with a unit, measures the copy
 * rate. The answer is kept in RmuConfig.ActivateServiceResponse, so later loads go straight to
 * ShowConfiguration. Checking a location radio button or reloading calls Refresh, which may start
 * the asynchronous CheckFit and then calls ShowState. CheckFit can open a modal dialog and reports
 * back through a callback, after which ShowState redraws the warning and the time estimate and
 * raises NavigationStateChanged so the window re-reads CanMoveForward.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dorleren.Cartography.DeviceInteraction;
using Dorleren.Cartography.DeviceInteraction.Classes;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// Interaction logic for ConfigureInstallControl.xaml: activation, install location and region before the install.
    /// A resumed install starts here too.
    /// </summary>
    public partial class ConfigureInstallControl : UserControl, IScreenControl
    {
        /// <summary>
        /// True while the activation request runs; it blocks Install and a second request.
        /// </summary>
        bool m_IsBusy;
        /// <summary>
        /// Set by the first ShowConfiguration, which picks the default location and path; later
        /// calls only refresh.
        /// </summary>
        bool m_IsShown;
        /// <summary>
        /// Outcome of the last fit check; it is false while a check runs.
        /// </summary>
        bool m_IsFit;
        /// <summary>
        /// True from the start of a fit check until its callback, which may wait for a dialog; it
        /// hides the won't-fit warning and stops a repeated check.
        /// </summary>
        bool m_IsChecking;
        /// <summary>
        /// Both are set from the activation answer; the unit one is also false for a standalone
        /// run.
        /// </summary>
        bool m_CanInstallOnUnit;
        bool m_CanInstallOnComputer;
        /// <summary>
        /// Region the fit check last ran for.
        /// </summary>
        GetMapRegionInfo m_CheckedRegion;
        /// <summary>
        /// Copy rate to the unit in KB/s; 0 when not measured.
        /// </summary>
        double m_TransferRate;

        public ConfigureInstallControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// From a DVD the picture is found by part number; otherwise it comes from GraphicUrl.
        /// MapSelectControl uses this as well.
        /// </summary>
        internal static ImageSource GetRegionImage(GetMapRegionInfo region)
        {
            if (Utilities.IsDvdInstall)
                return Utilities.GetRegionImageFromDvd(region.PartNumber);
            return String.IsNullOrEmpty(region.GraphicUrl) ? null : new BitmapImage(new Uri(region.GraphicUrl));
        }

        /// <summary>
        /// Checks whether the region fits on the unit, opening the free-space or SD card dialog when that helps,
        /// and calls done with the outcome once any dialog is closed.
        /// </summary>
        static void CheckFit(GetMapRegionInfo region, Action<bool> done)
        {
            var target = RmuConfig.UpdateTarget;
            if (target == null)
            {
                done(false);
                return;
            }

            // The unit works out, from the region's components, where the files would go; the
            // result picks the branch below.
            var info = target.GetInstallConfiguration(Utilities.GetUpdateComponents(region));
            RmuLogger.Log("Install configuration for {0}: {1}", region.RegionName, info.InstallConfiguration);
            switch (info.InstallConfiguration)
            {
                case InstallConfiguration.InternalOnly:
                    done(true);
                    break;
                case InstallConfiguration.NeedsFilesRemoved:
                    // The dialog's IsSpaceFreed is read only after the dialog has been hidden.
                    var freeSpaceDialog = new DeviceFreeSpaceDialog((XmlDevice)target, Properties.Resources.DeviceFreeSpaceCaption);
                    ShowDialog(freeSpaceDialog, () => done(freeSpaceDialog.IsSpaceFreed));
                    break;
                case InstallConfiguration.InternalWithSd:
                case InstallConfiguration.NeedsSd:
                case InstallConfiguration.NeedsLargerSd:
                    // An earlier SD acceptance is reused only for InternalWithSd; NeedsSd and
                    // NeedsLargerSd always open the dialog again.
                    if (RmuConfig.IsSdInstallOk && info.InstallConfiguration == InstallConfiguration.InternalWithSd)
                        done(true);
                    else
                    {
                        // Only the dialog's own acceptance counts, not one given for another region.
                        RmuConfig.IsSdInstallOk = false;
                        ShowDialog(new SdCardInstallDialog(region), () => done(RmuConfig.IsSdInstallOk));
                    }
                    break;
                // Any other configuration counts as not fitting.
                default:
                    done(false);
                    break;
            }
        }

        /// <summary>
        /// Shows a dialog that does not set a result and calls closed when it has been hidden.
        /// </summary>
        static void ShowDialog(RmuDialog dialog, Action closed)
        {
            // Declared before assignment so the lambda can unsubscribe itself; each dialog thus
            // runs its callback once, and handlers do not pile up on the main window.
            ModalViewClosedHandler handler = null;
            handler = (s, e) =>
            {
                App.MainWindow.ModalViewClosed -= handler;
                closed();
            };
            App.MainWindow.ModalViewClosed += handler;
            App.MainWindow.ShowModal(dialog);
        }

        #region IScreenControl

        public event NavigationDelegate NavigationStateChanged;

        public bool CanMoveForward
        {
            get
            {
                var location = RmuConfig.InstallLocation;
                bool isUnitOk = location == InstallLocations.ComputerOnly || (m_CanInstallOnUnit && m_IsFit);
                bool isComputerOk = location == InstallLocations.UnitOnly || (m_CanInstallOnComputer && Utilities.IsValidFilePath(RmuConfig.ComputerInstallPath ?? String.Empty));
                // For UnitOnly the computer path is not checked, and for ComputerOnly neither the
                // unit permission nor the fit is.
                return !m_IsBusy && RmuConfig.ActivateServiceResponse != null && RmuConfig.SelectedRegion != null && isUnitOk && isComputerOk;
            }
        }

        public string ForwardButtonText
        {
            get { return Properties.Resources.Install; }
        }

        public void NextClicked()
        {
            // Checked again so nothing proceeds without an activation answer, a region and a
            // passed fit check.
            if (!CanMoveForward)
                return;

            RmuLogger.Log("Installing {0} ({1}) to {2}", RmuConfig.SelectedRegion.RegionName, RmuConfig.SelectedRegion.PartNumber, RmuConfig.InstallLocation);
            App.GoToNextScreen(this);
        }

        #endregion

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded comes again when the region screen is left; the activation is only made once.
            if (RmuConfig.ActivateServiceResponse != null)
            {
                ShowConfiguration();
                return;
            }

            // A Loaded that arrives while the request is still running does not start another
            // request.
            if (m_IsBusy)
                return;

            SetBusy(true);
            var worker = new BackgroundWorker();
            worker.DoWork += (s, a) =>
            {
                // A standalone run sends no unlock codes, part numbers or files, and skips the
                // device wait and the rate measurement.
                if (RmuConfig.IsStandalone)
                {
                    a.Result = Utilities.MakeActivateRequest(null, null, null, RmuConfig.UpdateTargetId, false);
                    return;
                }

                // Blocks the worker thread until the unit is attached, so the target below is read
                // only after that.
                Utilities.WaitIfDeviceNotConnected();
                var target = RmuConfig.UpdateTarget;

                a.Result = Utilities.MakeActivateRequest(target.UnlockCodes, target.MapPartNumbers, target.PartNumbersToFiles.Keys.ToList(), RmuConfig.UpdateTargetId, target.SupportsUnicode);
                // The bandwidth sample file doubles as the sample for the copy rate to the unit.
                if (Utilities.TempFile != null && File.Exists(Utilities.TempFile))
                {
                    try
                    {
                        // If this fails, m_TransferRate stays 0 and the estimate leaves out the
                        // copy time.
                        m_TransferRate = target.GetTransferRate(new FileInfo(Utilities.TempFile));
                        RmuLogger.Log("Approx. transfer rate: {0} KB/s", Math.Round(m_TransferRate, 1));
                    }
                    catch (Exception ex)
                    {
                        RmuLogger.Log(ex);
                    }
                }
            };
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cleared first so the busy panel closes even when the error is rethrown to the
            // application's handler.
            SetBusy(false);
            if (e.Error != null)
                throw e.Error;

            var response = (MapUpdateActivatorResponse)e.Result;
            if (ProductKeyControl.IsRefused(response.ActionCode))
            {
                // Nothing can be installed without the activation: the message is shown and the application closes.
                RmuLogger.Log("Activation refused: " + response.ActionCode);
                App.MainWindow.ShowModalDialog(new GenericMessageDialog(response.ErrorMessage, MessageImage.Warning));
                App.MainWindow.Close();
                return;
            }

            // Stored only when accepted; UserControl_Loaded checks it to skip the request next
            // time.
            RmuConfig.ActivateServiceResponse = response;
            ShowConfiguration();
        }

        void ShowConfiguration()
        {
            var response = RmuConfig.ActivateServiceResponse;
            if (RmuConfig.SelectedRegion == null)
            {
                // A region chosen earlier, on the region screen or in a resumed install, is kept.
                // Otherwise the recommended region is taken, else the first, and null for an empty
                // list.
                RmuConfig.SelectedRegion = response.AllowableMapRegions.FirstOrDefault(x => x.PartNumber == response.RecommendedMapPartNumber)
                                           ?? response.AllowableMapRegions.FirstOrDefault();
            }

            m_CanInstallOnUnit = response.CanInstallOnUnit && !RmuConfig.IsStandalone;
            m_CanInstallOnComputer = response.CanInstallOnComputer;
            x_UnitRadioButton.IsEnabled = m_CanInstallOnUnit;
            x_ComputerRadioButton.IsEnabled = m_CanInstallOnComputer;
            // Both sides must be allowed for the Both option.
            x_BothRadioButton.IsEnabled = m_CanInstallOnUnit && m_CanInstallOnComputer;
            x_UpdateNameText.Text = RmuConfig.UpdateInfo.Name;
            x_ConfigurePanel.Visibility = Visibility.Visible;
            // The install options button opens the region screen.
            App.MainWindow.x_AdvancedOptionsButton.Content = Properties.Resources.InstallOptions;
            App.MainWindow.x_AdvancedOptionsButton.Visibility = Visibility.Visible;

            if (!m_IsShown)
            {
                m_IsShown = true;
                if (String.IsNullOrEmpty(RmuConfig.ComputerInstallPath))
                    RmuConfig.ComputerInstallPath = RmuConstants.DefaultComputerInstallPath;
                // Setting Text raises TextChanged, which writes the path back to RmuConfig and
                // raises NavigationStateChanged.
                x_ComputerPathTextBox.Text = RmuConfig.ComputerInstallPath;
                // Checking a location runs Refresh through the Checked handler.
                (m_CanInstallOnUnit ? x_UnitRadioButton : x_ComputerRadioButton).IsChecked = true;
            }
            else
            {
                // On later shows the chosen location is kept, and a region newly picked on the
                // region screen is checked.
                Refresh();
            }
        }

        /// <summary>
        /// Shows the region, runs the fit check when the unit gets a region not yet checked or one that did not fit, and updates the estimate.
        /// </summary>
        void Refresh()
        {
            var region = RmuConfig.SelectedRegion;
            if (region == null)
                return;

            var location = RmuConfig.InstallLocation;
            x_ComputerPathPanel.Visibility = location == InstallLocations.UnitOnly ? Visibility.Collapsed : Visibility.Visible;
            // E.g. MapSize 3,500,000 KB shows as 3417 MB.
            x_RegionText.Text = String.Format("{0} ({1} MB)", region.RegionName, region.MapSize / 1024);
            x_RegionImage.Source = GetRegionImage(region);

            // A check runs when the region changed, or when it did not fit and no check is
            // running, so the dialog gets another chance. A region that already fitted is not
            // checked twice.
            if (location != InstallLocations.ComputerOnly && m_CanInstallOnUnit && (region != m_CheckedRegion || (!m_IsFit && !m_IsChecking)))
            {
                // Set before the call because CheckFit can call back at once, as for InternalOnly,
                // before this method returns.
                m_CheckedRegion = region;
                m_IsFit = false;
                m_IsChecking = true;
                CheckFit(region, fits =>
                {
                    m_IsChecking = false;
                    m_IsFit = fits;
                    ShowState();
                });
            }

            // Also runs now, so the estimate shows while a dialog is open and the warning stays
            // hidden during the check.
            ShowState();
        }

        void ShowState()
        {
            var region = RmuConfig.SelectedRegion;
            var location = RmuConfig.InstallLocation;
            bool isUnit = location != InstallLocations.ComputerOnly;
            x_WarningText.Text = isUnit && !m_IsFit && !m_IsChecking ? Properties.Resources.RegionWontFit : String.Empty;

            // Download, preparation, copy to the unit, verification and the computer install, in minutes.
            long sizeKb = region.MapSize + (region.AdditionsFiles == null ? 0 : region.AdditionsFiles.Sum(x => x.Size));
            // E.g. 450,000 KB at Bandwidth 1000 adds 450,000*8/1000/60 = 60 minutes of download. A
            // transfer rate of 2500 KB/s adds 450,000/2500/60 = 3 minutes of copying, on top of
            // the fixed preparation and verification times.
            double minutes = RmuConstants.AveragePrepareTime + RmuConstants.AverageVerificationTime;
            // Nothing is downloaded from DVD, so no download time is added.
            if (RmuConfig.Bandwidth > 0 && !Utilities.IsDvdInstall)
                minutes += sizeKb * 8 / RmuConfig.Bandwidth / 60;
            if (isUnit && m_TransferRate > 0)
                minutes += sizeKb / m_TransferRate / 60;
            if (location != InstallLocations.UnitOnly)
                minutes += RmuConstants.AverageComputerInstallTime;
            // Rounded up, e.g. 63.2 minutes shows as 64.
            x_EstimatedTimeText.Text = String.Format(Properties.Resources.EstimatedTime, Utilities.TimeRemaining((int)Math.Ceiling(minutes)));
            if (RmuConfig.Bandwidth > 0 && RmuConfig.Bandwidth < RmuConstants.BandwidthThreshold)
                x_EstimatedTimeText.Text += "\n" + Properties.Resources.SlowConnection;

            // Raised last so the window re-reads CanMoveForward after m_IsFit or m_IsChecking has
            // changed.
            if (NavigationStateChanged != null)
                NavigationStateChanged();
        }

        void SetBusy(bool isBusy)
        {
            m_IsBusy = isBusy;
            x_TalkingToServerPanel.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            if (NavigationStateChanged != null)
                NavigationStateChanged();
        }

        void x_LocationRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Only the newly checked button raises this; any sender other than the unit or
            // computer button means both.
            RmuConfig.InstallLocation = sender == x_UnitRadioButton ? InstallLocations.UnitOnly
                                        : sender == x_ComputerRadioButton ? InstallLocations.ComputerOnly
                                        : InstallLocations.ComputerAndUnit;
            Refresh();
        }

        void x_ComputerPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RmuConfig.ComputerInstallPath = x_ComputerPathTextBox.Text;
            if (NavigationStateChanged != null)
                NavigationStateChanged();
        }

        void x_BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // Setting the text runs the TextChanged handler, which stores the path.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                x_ComputerPathTextBox.Text = dialog.SelectedPath;
        }
    }
}
