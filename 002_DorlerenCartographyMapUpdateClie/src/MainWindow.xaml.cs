/*
 * Runs the map-update client's main window. On a landing screen it finds attached devices: a
 * 4-second timer, the WM_DEVICECHANGE hook and the refresh link all start m_FindDeviceWorker. It
 * then checks each device's firmware, offers to resume a recent unfinished install, and lets the
 * user pick a device or type a serial number. Forward then builds the screen sequence and hosts
 * one IScreenControl at a time through CurrentContent, whose NavigationStateChanged event keeps
 * the Forward button in step. Dialogs appear over everything in x_ModalBorder with fade and zoom
 * animations, and ShowModalDialog blocks its caller until the dialog is answered and faded out.
 * Shared state lives in RmuConfig (the update target, its id, bandwidth, map info) and in
 * DeviceManager.AttachedDevices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dorleren.Cartography.DeviceInteraction;
using Dorleren.Cartography.MapUpdate.Client.Core;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Classes;
using Dorleren.Cartography.MapUpdate.Client.Onetime.ConfigMenu;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Controls;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.MapUpdate.Client.Onetime.ProgressIndicator;
using System.Timers;
using System.Configuration;
using System.Windows.Media;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
    public partial class MainWindow
    {
        /// <summary>
        /// Win32 message a window receives when devices are added or removed; WndProc listens for
        /// it through the hook added in Window_Loaded.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        #region Public Event

        /// <summary>
        /// Raised by the CurrentContent setter with the newly hosted screen.
        /// </summary>
        public event MainWindowContentChangedHandler ContentChanged;
        /// <summary>
        /// Raised from m_HideModalAnimation_Completed, once the overlay has finished fading out and
        /// is hidden.
        /// </summary>
        public event ModalViewClosedHandler ModalViewClosed;

        #endregion

        #region Members

        /// <summary>
        /// Time of the last device-change message acted on; WndProc ignores further messages within
        /// 4 s of it. Set in the constructor, so messages in the first 4 s after start-up are also
        /// ignored.
        /// </summary>
        private static DateTime m_LastDeviceChange;

        private IScreenControl m_CurrentContent;
        /// <summary>
        /// Hosts a screen in x_MainContentContainer and keeps the Forward button bound to it. The
        /// new value must be non-null, since the setter subscribes to its event and logs its type
        /// name right away.
        /// </summary>
        public IScreenControl CurrentContent
        {
            get { return m_CurrentContent; }
            set
            {
                // Unsubscribing first stops a screen that is no longer shown from changing the
                // Forward button.
                if (m_CurrentContent != null)
                    m_CurrentContent.NavigationStateChanged -= UpdateNavigation;

                m_CurrentContent = value;                
                // A value that is not a UIElement leaves the container empty but is still tracked
                // as the current screen.
                x_MainContentContainer.Child = m_CurrentContent as UIElement;                
                m_CurrentContent.NavigationStateChanged += UpdateNavigation;

                // The "loaded" log line is written only when something listens to ContentChanged.
                if (ContentChanged != null)
                {
                    ContentChanged(m_CurrentContent);
                    RmuLogger.Log(m_CurrentContent.GetType().Name + " loaded");
                }                

                // Brings the Forward button's state and text in line with the new screen; on the
                // landing screen UpdateNavigation returns early and changes nothing.
                UpdateNavigation();
            }
        }
        /// <summary>
        /// Both workers are checked with IsBusy before each start, because
        /// BackgroundWorker.RunWorkerAsync throws if a run is still in progress.
        /// </summary>
        private BackgroundWorker m_FindDeviceWorker = new BackgroundWorker();
        private BackgroundWorker m_FirmwareWorker = new BackgroundWorker();
        private readonly object m_LockObj = new object();

        /// <summary>
        /// Show and hide fade the overlay in 500 ms, and the zoom animations scale the dialog in
        /// 350 ms. A DecelerationRatio of .8 spends the last 80% of each duration slowing down.
        /// </summary>
        private DoubleAnimation m_ShowModalAnimation;
        private DoubleAnimation m_HideModalAnimation;
        private DoubleAnimation m_ZoomInAnimation;
        private DoubleAnimation m_ZoomOutAnimation;

        private System.Timers.Timer m_DeviceTimer;
        
        /// <summary>
        /// Created each time Forward is pressed with a device target; it fetches the list of
        /// available map updates in the background while the screens come up.
        /// </summary>
        public BackgroundWorker updateInfoWorker;
        
        /// <summary>
        /// Set in ResumeInstall once the user agrees to resume and the app has waited for the
        /// device; it stops the second, multi-device resume prompt.
        /// </summary>
        private bool m_WaitingToConnect = false;
        /// <summary>
        /// Counts clicks on the device-refresh link; at 5 with no dialog showing, the help-button
        /// animation plays and the count resets.
        /// </summary>
        private int m_SearchClicks;
        #endregion

        public MainWindow()
        {
            InitializeComponent();            

            // Either the culture or the UI culture being right-to-left mirrors the whole window.
            if (CultureInfo.CurrentCulture.TextInfo.IsRightToLeft || CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
                FlowDirection = System.Windows.FlowDirection.RightToLeft;

            m_ShowModalAnimation = new DoubleAnimation() { To = 1, From = 0, Duration = TimeSpan.FromMilliseconds(500), DecelerationRatio = .8 };
            m_HideModalAnimation = new DoubleAnimation() { To = 0, From = 1, Duration = TimeSpan.FromMilliseconds(500), DecelerationRatio = .8 };

            m_ZoomInAnimation = new DoubleAnimation() { To = 1, From = 0, Duration = TimeSpan.FromMilliseconds(350), DecelerationRatio = .8 };
            m_ZoomOutAnimation = new DoubleAnimation() { To = 0, From = 1, Duration = TimeSpan.FromMilliseconds(350), DecelerationRatio = .8 };

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
            // below goes through the Dispatcher.
            m_DeviceTimer = new System.Timers.Timer(4000);
            // Polls every 4 s for a device while none is attached. It runs on a thread-pool
            // thread, so the check is marshalled to the UI thread. Both workers start out idle
            // until Window_Loaded and UpdateDeviceList replace them. The timer is turned off once
            // Forward is pressed on the landing screen.
            m_DeviceTimer.Elapsed += (source, ex) =>
            {
                // Dispatcher.Invoke blocks the timer thread until the check has run on the UI
                // thread.
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // A search starts only when neither worker is busy and no device is attached,
                    // so an attached device stops further polling searches.
                    if (!m_FindDeviceWorker.IsBusy && !m_FirmwareWorker.IsBusy && !DeviceManager.AttachedDevices.Any())
                    {
                        x_DeviceSearchText.Text = Properties.Resources.FindingDevices;
                        m_FindDeviceWorker.RunWorkerAsync();
                    }
                }
                ));
            };
            m_DeviceTimer.Enabled = true;

            // Starts the 4-second throttle window used by WndProc.
            m_LastDeviceChange = DateTime.Now;

            // The overlay stays Visible during the fade-out and is hidden only when this animation
            // completes.
            m_HideModalAnimation.Completed += m_HideModalAnimation_Completed;            

            // DevicesChanged may be raised off the UI thread, so its handler marshals
            // UpdateDeviceList through the Dispatcher.
            DeviceManager.DevicesChanged += DeviceManager_DevicesChanged;
            
            string logoFile = "Resources/logo_titlescreen.png";
            // The brand comes from the application's config file and is also used to rewrite the
            // title and welcome text below.
            string brand = ConfigurationManager.AppSettings.Get("Branding");

            // A missing "Branding" setting keeps the default logo.
            if ("Dorleren-Briveria".Equals(brand))
            {
                logoFile = "Resources/dorleren_briveria.png";
            }

            // Standalone mode, which works from a typed serial number, swaps in its own title and
            // welcome text before the brand replacement.
            if (RmuConfig.IsStandalone)
            {
                Title = Properties.Resources.WindowTitleStandalone;
                x_WelcomeTextBlock.Text = Properties.Resources.WelcomeScreenTextStandalone;
            }

            // Swaps the literal "Dorleren" in the title for the configured brand, then appends the
            // client version, for example "Dorleren Map Update" with "Acme" becomes "Acme Map
            // Update v1.2".
            Title = String.Format("{0} v{1}", Title.Replace("Dorleren", brand), Utilities.GetClientVersionString());
            // The welcome text gets the same "Dorleren"-to-brand replacement as the title.
            x_WelcomeTextBlock.Text = x_WelcomeTextBlock.Text.Replace("Dorleren", brand);
            
            // Loads whichever logo path was chosen above as a relative URI.
            x_LogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoFile, UriKind.Relative));
        }
        
        /// <summary>
        /// Leaves the map-selection screen and returns to the ConfigureInstallControl instance kept
        /// in App.ControlsList. SingleOrDefault throws if the list holds more than one, and a
        /// missing one throws the exception below. The options button text goes back to its
        /// install-options label.
        /// </summary>
        private void HideRegionSelectDialog()
        {
            x_AdvancedOptionsButton.Content = Properties.Resources.InstallOptions;
            ConfigureInstallControl configContent = App.ControlsList.SingleOrDefault(x => x is ConfigureInstallControl) as ConfigureInstallControl;
            if (configContent == null)
                throw new Exception("ConfigureInstallControl not found.");

            CurrentContent = configContent;
        }

        /// <summary>
        /// Builds a new MapSelectControl on each call rather than reusing one from
        /// App.ControlsList. The options button becomes Back, so its next click runs the
        /// MapSelectControl branch of x_AdvancedOptionsButton_Click.
        /// </summary>
        public void ShowRegionSelectDialog()
        {
            x_AdvancedOptionsButton.Content = Properties.Resources.Back;
            CurrentContent = new MapSelectControl();
            RmuLogger.Log(CurrentContent.GetType().Name + " displayed");
        }

        #region "Modal"
        public void HideModal()
        {
            // Only starts the fade; visibility changes later in m_HideModalAnimation_Completed,
            // which ShowModalDialog's loop waits for.
            x_ModalBorder.BeginAnimation(UIElement.OpacityProperty, m_HideModalAnimation);            
            var dialog = x_ModalBorder.Child as RmuDialog;
            if (dialog != null)
            {
                dialog.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, m_ZoomOutAnimation);
                dialog.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, m_ZoomOutAnimation);                
            }

            // Revert banner visibility if showing install banners
            if (CurrentContent != null && CurrentContent is InstallProgressControl)
            {
                InstallProgressControl cc = CurrentContent as InstallProgressControl;
                // The banner browser is restored only when the install screen is not showing its
                // logo instead.
                if (cc.x_LogoImage.Visibility != Visibility.Visible)
                    cc.x_BannerDisplayWebBrowser.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows a dialog and returns at once; the caller learns nothing of the answer. Use
        /// ShowModalDialog to wait for a result.
        /// </summary>
        public void ShowModal(RmuDialog modalContent)
        {
            x_ModalBorder.Child = modalContent;
            x_ModalBorder.Visibility = Visibility.Visible;            

            // After a show animation the opacity holds at 1, so when a dialog is already up the
            // new one replaces it without replaying the fade and zoom.
            if (x_ModalBorder.Opacity != 1)
            {
                x_ModalBorder.BeginAnimation(UIElement.OpacityProperty, m_ShowModalAnimation);
                modalContent.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, m_ZoomInAnimation);
                modalContent.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, m_ZoomInAnimation);
            }

            // A WPF WebBrowser is drawn in its own native window above other WPF content, so the
            // banner is hidden or it would cover the overlay. HideModal shows it again.
            if (CurrentContent != null && CurrentContent is InstallProgressControl)
            {
                (CurrentContent as InstallProgressControl).x_BannerDisplayWebBrowser.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shows a dialog and blocks until it is answered and the overlay has faded out, then
        /// returns the dialog's result. Callers on a worker thread reach it through
        /// Dispatcher.Invoke, as ResumeInstall does, so it always runs on the UI thread.
        /// </summary>
        public MessageBoxResult ShowModalDialog(RmuDialog modalContent)
        {
            x_ModalBorder.Child = modalContent;
            x_ModalBorder.Visibility = Visibility.Visible;

            if (x_ModalBorder.Opacity != 1)
            {
                x_ModalBorder.BeginAnimation(UIElement.OpacityProperty, m_ShowModalAnimation);
                modalContent.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, m_ZoomInAnimation);
                modalContent.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, m_ZoomInAnimation);
            }

            if (CurrentContent != null && CurrentContent is InstallProgressControl)
            {
                (CurrentContent as InstallProgressControl).x_BannerDisplayWebBrowser.Visibility = Visibility.Hidden;
            }

            // Both conditions must clear: a result alone is not enough while the fade-out is still
            // running. So the caller resumes only after m_HideModalAnimation_Completed has hidden
            // the border.
            while (modalContent.Result == MessageBoxResult.None || x_ModalBorder.Visibility == Visibility.Visible)
            {
                // During shutdown the loop stops and returns whatever result the dialog holds,
                // which may still be None.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    break;

                // Invoking an empty delegate at Background priority lets the Dispatcher first
                // process the input, render and animation work queued at higher priority. This
                // keeps the dialog responsive while the call stack waits here.
                Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(() => { }));
                Thread.Sleep(20);
            }

            return modalContent.Result;
        }
        #endregion

        

        #region "EventHandlers"

        #region Buttons
        /// <summary>
        /// Plays three roles by screen: Back from map selection, pause/resume during an install,
        /// and otherwise opening map selection.
        /// </summary>
        private void x_AdvancedOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_CurrentContent is MapSelectControl)
            {
                HideRegionSelectDialog();
            }
            else if (m_CurrentContent is InstallProgressControl)
            {
                InstallProgressControl installProgress = (InstallProgressControl)m_CurrentContent;
                // PauseResume runs on its own thread so the UI thread is not held while the
                // install pauses or resumes.
                new Thread(installProgress.PauseResume).Start();
            }
            else
            {
                ShowRegionSelectDialog();
            }
        }

        /// <summary>
        /// On the landing screen, picks the update target and starts the screen sequence; on any
        /// other screen, hands the click to the current screen.
        /// </summary>
        private void x_ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            if (x_LandingScreenGrid.Visibility == Visibility.Visible)
            {
                x_DeviceHelpPanel.Visibility = Visibility.Hidden;
                // Stops the polling search; device changes after this point are handled by WndProc
                // and UpdateDeviceList.
                m_DeviceTimer.Enabled = false;
                // Standalone mode with a typed serial number asks the server which unit it is,
                // instead of using an attached device.
                if (RmuConfig.IsStandalone && !String.IsNullOrEmpty(ui_SerialNumberTextBox.Text))
                {
                    x_ForwardButton.IsEnabled = false;
                    x_TalkingToServerPanel.Visibility = Visibility.Visible;
                    x_LandingScreenGrid.Visibility = Visibility.Hidden;
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += delegate(object obj, DoWorkEventArgs args)
                    {
                        // Runs on the worker thread; GetDeviceDetails reads the serial number back
                        // through the Dispatcher.
                        GetDeviceDetailsResponse response = GetDeviceDetails();
                        args.Result = response;
                    };
                    worker.RunWorkerCompleted += delegate(object obj, RunWorkerCompletedEventArgs args)
                    {
                        x_TalkingToServerPanel.Visibility = Visibility.Hidden;
                        x_ForwardButton.IsEnabled = true;
                        x_LandingScreenGrid.Visibility = Visibility.Visible;
                        // A failed lookup (no connection to the server) stays on the landing screen.
                        if (args.Error != null)
                        {
                            RmuLogger.Log(args.Error);
                            ShowModalDialog(new GenericMessageDialog(Properties.Resources.ConnectionToServerFailed, MessageImage.Warning));
                            return;
                        }
                        var response = args.Result as GetDeviceDetailsResponse;
                        // ActionCode 0 shows the server's message and closes the window once the
                        // dialog is dismissed, because ShowModalDialog blocks until then.
                        if (response.ActionCode == 0)
                        {
                            ShowModalDialog(new GenericMessageDialog(response.ErrorMessage, MessageImage.Warning));
                            Close();
                        }
                        else if (response.ActionCode == 5)
                        {
                            // ActionCode 5 keeps the user on the landing screen and outlines the
                            // serial box in red so it can be corrected.
                            ShowModalDialog(new GenericMessageDialog(response.ErrorMessage, MessageImage.Warning));
                            ui_SerialNumberTextBox.BorderBrush = Brushes.Red;
                        }
                        else
                        {
                            // Any other ActionCode accepts the unit: its id and description become
                            // the update target before the screens are built.
                            RmuConfig.UpdateTargetId = (uint)response.UnitId;
							RmuConfig.UpdateTargetStandaloneDesc = response.Description;
                            RmuLogger.Log("Update target set to " +  response.Description);
                            MoveToFirstScreen();
                        }
                    };

                    worker.RunWorkerAsync();
                }
                else if (DeviceManager.AttachedDevices.Count == 1)
                {
                    RmuConfig.UpdateTarget = DeviceManager.AttachedDevices.First();
                }
                else
                {
                    // With several devices the list selection decides; with nothing selected the
                    // result is null and the steps below are skipped.
                    RmuConfig.UpdateTarget = x_DeviceListBox.SelectedItem as DorlerenDevice;                    
                }
                
                if (RmuConfig.UpdateTarget != null)
                {
                    // The map list is fetched in parallel with moving to the first screen.
                    // Failures are only logged, so the flow continues without
                    // RmuConfig.AvailableMapInfo being set.
                    updateInfoWorker = new BackgroundWorker();
                    updateInfoWorker.DoWork += delegate(object obj, DoWorkEventArgs ea)
                    {
                        GetAvailableMapUpdates();
                    };

                    updateInfoWorker.RunWorkerCompleted += delegate(object obj, RunWorkerCompletedEventArgs ea)
                    {
                        if (ea.Error != null)
                        {
                            RmuLogger.Log("GetAvailableMaps ended with error:");
                            RmuLogger.Log(ea.Error);
                        }
                    };
                    updateInfoWorker.RunWorkerAsync();

                    // An MTP device may still be reading its file listing. The landing screen is
                    // hidden and Forward disabled while a task polls IsLoadingFiles once a second,
                    // then the first screen is shown back on the UI thread.
                    if (RmuConfig.UpdateTarget is MtpDevice)
                    {
                        x_LandingScreenGrid.Visibility = Visibility.Hidden;
                        x_TalkingToServerPanel.Visibility = Visibility.Visible;
                        x_ForwardButton.IsEnabled = false;
                        Task.Factory.StartNew(() =>
                        {
                            MtpDevice device = RmuConfig.UpdateTarget as MtpDevice;
                            while (device.IsLoadingFiles)
                            {
                                Thread.Sleep(1000);
                            }
                        }).ContinueWith(t => this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                                                                                {                                                                                   
                                                                                                    x_TalkingToServerPanel.Visibility = Visibility.Hidden;
                                                                                                    MoveToFirstScreen();
                                                                                                })));
                    }
                    else
                    {
                        MoveToFirstScreen();
                    }
                    

                }
            }
            else
                m_CurrentContent.NextClicked();
        }

        /// <summary>
        /// Builds the screen sequence, hosts its first screen and logs which one was shown.
        /// </summary>
        private void MoveToFirstScreen()
        {
            var uie = ScreenPrep();

            CurrentContent = uie as IScreenControl;
            UpdateNavigation();
            RmuLogger.Log(CurrentContent.GetType().Name + " displayed");
        }
        #endregion

        #region DeviceManager
        /// <summary>
        /// Builds the screens through App.InitializeScreens, fills the progress indicator from
        /// App.ControlsList and swaps the landing grid for the main grid. With the landing grid
        /// hidden, UpdateNavigation and UpdateDeviceList take their in-flow paths.
        /// </summary>
        private UIElement ScreenPrep()
        {
            UIElement result = App.InitializeScreens();

            x_ProgressIndicator.Populate(App.ControlsList);
            x_MainContentGrid.Visibility = Visibility.Visible;
            x_LandingScreenGrid.Visibility = Visibility.Hidden;
                        
            return result;
        }

        /// <summary>
        /// On the landing screen, shows the no-device, single-device or device-list panel and
        /// starts a firmware check. During the update flow, it reacts to the target disappearing or
        /// returning. Returns early while a search runs; the search's completion calls this again.
        /// </summary>
        private void UpdateDeviceList()
        {
            if (m_FindDeviceWorker.IsBusy)
                return;

            if (x_LandingScreenGrid.Visibility == Visibility.Visible)
            {
                // A fresh worker each time, so its two handlers are attached exactly once per
                // instance.
                m_FirmwareWorker = new BackgroundWorker();
                m_FirmwareWorker.DoWork += m_FirmwareWorker_DoWork;
                m_FirmwareWorker.RunWorkerCompleted += m_FirmwareWorker_RunWorkerCompleted;
                if (DeviceManager.AttachedDevices.Count == 0)
                {
                    x_NoDeviceTextBlock.Visibility = Visibility.Visible;
                    x_SingleDeviceStackPanel.Visibility = Visibility.Hidden;
                    x_MultiDeviceStackPanel.Visibility = Visibility.Hidden;

                    RmuLogger.Log("No devices connected");
                    x_ForwardButton.IsEnabled = false;
                }
                else if (DeviceManager.AttachedDevices.Count == 1)
                {
                    RmuLogger.Log("One device found...");
                    x_NoDeviceTextBlock.Visibility = Visibility.Hidden;
                    x_SingleDeviceStackPanel.Visibility = Visibility.Visible;
                    x_MultiDeviceStackPanel.Visibility = Visibility.Hidden;

                    x_SingleDeviceTextBlock.Text = DeviceManager.AttachedDevices[0].Description + " " +
                                                   Properties.Resources.DeviceConnected;
                    // The firmware check's completion re-enables Forward and plays the button
                    // animation.
                    m_FirmwareWorker.RunWorkerAsync();
                }
                else if (DeviceManager.AttachedDevices.Count > 1)
                {
                    RmuLogger.Log(string.Format("Multiple devices found... {0}",
                                                DeviceManager.AttachedDevices.Count));
                    x_NoDeviceTextBlock.Visibility = Visibility.Hidden;
                    x_SingleDeviceStackPanel.Visibility = Visibility.Hidden;
                    x_MultiDeviceStackPanel.Visibility = Visibility.Visible;

                    x_DeviceListBox.ItemsSource = DeviceManager.AttachedDevices;

                    // Pre-selects the first device so Forward works without an explicit choice.
                    x_DeviceListBox.SelectedIndex = 0;
                    m_FirmwareWorker.RunWorkerAsync();
                }

                // A serial number of 8 or more characters allows Forward whatever the device
                // count, including none.
                if (ui_SerialNumberTextBox.Text.Length >= 8)
                {
                    x_ForwardButton.IsEnabled = true;
                }
            }
            else
            {
                // Standalone mode has no attached target to lose, so it skips these checks.
                if ((!RmuConfig.IsStandalone))
                {
                    // With the target lost outside the firmware screen, the disconnected dialog
                    // appears. The one exception is an install screen whose IsDeviceNeeded is
                    // false, which returns without showing it.
                    if (RmuConfig.UpdateTarget == null && !(m_CurrentContent is FirmwareUpdateControl))
                    {
                        if (m_CurrentContent is InstallProgressControl && !(m_CurrentContent as InstallProgressControl).IsDeviceNeeded)
                            return;

                        ShowModal(new DeviceDisconnectedDialog());                        
                    }
                    else if (RmuConfig.UpdateTarget == null && m_CurrentContent is FirmwareUpdateControl &&
                             (m_CurrentContent as FirmwareUpdateControl).Aborted)
                    {
                        // On the firmware screen a lost target only reports failure if that screen
                        // marked its update as Aborted.
                        ShowModal(new GenericMessageDialog(Properties.Resources.FirmwareUpdateFailure,
                                                                MessageImage.Warning));
                    }
                    else
                    {
                        // Any other state, such as the target coming back, hides whatever dialog
                        // is showing.
                        HideModal();
                    }
                }
            }

        }
        #endregion

        #region Modal
        /// <summary>
        /// Finishes HideModal: hiding the border lets a waiting ShowModalDialog return.
        /// </summary>
        private void m_HideModalAnimation_Completed(object sender, EventArgs e)
        {
            x_ModalBorder.Visibility = Visibility.Hidden;
            if (ModalViewClosed != null)
                ModalViewClosed(sender, e);
        }
        #endregion
        #region Worker Tasks

        /// <summary>
        /// Runs after every device search. It logs failures, shuts the app down on the finished
        /// screen if the target is gone, resets the labels and refreshes the device panels.
        /// </summary>
        private void m_FindDeviceWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            x_LoadingGif.Visibility = Visibility.Hidden;
            if (e.Error != null)
            {
                RmuLogger.Log("Error in FindDeviceWorker:");
                RmuLogger.Log(e.Error);
            }

            if (CurrentContent != null && CurrentContent is UpdateFinishedControl)
            {
                // On UpdateFinishedControl, an unplugged or missing target ends the application.
                if (RmuConfig.UpdateTarget == null || !RmuConfig.UpdateTarget.IsDeviceConnected)
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }

            x_ForwardButton.Content = Properties.Resources.ForwardText;
            x_DeviceSearchText.Text = Properties.Resources.SearchForDevicesButton;

            UpdateDeviceList();

            // The resume check runs after each device search on the landing screen, so a pending
            // install is found once devices are known and a running one is not offered again.
            if (x_LandingScreenGrid.Visibility != Visibility.Visible)
                return;
            // ResumeInstall runs on its own worker because it blocks on dialogs and may wait for a
            // device to reconnect.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate { ResumeInstall(); };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Finds a recent unfinished install and offers to resume it. Each status file is named
        /// after the DateTime ticks at which it was written, with a ".gsf" extension, beside a data
        /// file of the same name without the extension. For example, a name that fails to parse
        /// gives ticks 0, year 1, far older than 24 hours, so it is deleted.
        /// </summary>
        private void ResumeInstall()
        {
            // Get list of .gsf files
            IEnumerable<string> statusFiles = Directory.GetFiles(RmuConstants.AppDataPath).Where(x => x.EndsWith(".gsf"));
            if (statusFiles.Count() > 0)
            {
                // Resuming is assumed unless an answer of No or an error clears it.
                bool resume = true;
                string statusFileName = "";
                UInt32 unitid = 0;
                string desc = "";

                try
                {
                    foreach (string statusFile in statusFiles)
                    {
                        long ticks = 0;
                        // A name that is not a number leaves ticks at 0.
                        long.TryParse(Path.GetFileNameWithoutExtension(statusFile), out ticks);
                        DateTime stateWriteTime = new DateTime(ticks);
                        TimeSpan timeDif = DateTime.Now - stateWriteTime;

                        // Only the first file under 24 hours old is kept; every other file goes to
                        // the delete branch, including later recent ones.
                        if (String.IsNullOrEmpty(statusFileName) && timeDif.TotalHours < 24)
                        {
                            statusFileName = statusFile;
                        }
                        else
                        {
                            // Delete the status file if it's older than 24 hours
                            try
                            {
                                File.SetAttributes(statusFile, FileAttributes.Normal);
                                File.Delete(statusFile);

                                // Each deleted status file takes its companion data file with it.
                                string fileName = Path.Combine(RmuConstants.AppDataPath,
                                                               Path.GetFileNameWithoutExtension(statusFile));
                                File.SetAttributes(fileName, FileAttributes.Normal);
                                File.Delete(fileName);
                            }
                            catch (Exception ex)
                            {
                                RmuLogger.Log("Unable to delete outdated status file");
                                RmuLogger.Log(ex);
                            }
                        }
                    }

                    // Show dialog to resume or cancel
                    if (String.IsNullOrEmpty(statusFileName))
                        throw new Exception(
                            "Unable to find a correct status file. Continuing with fresh install");

                    // The kept status file supplies the unit id and description of the interrupted
                    // install.
                    Utilities.ReadStatus(statusFileName, out unitid, out desc);

                    // Both files are removed before the user is asked, so declining or a later
                    // error means this install is not offered again.
                    File.SetAttributes(statusFileName, FileAttributes.Normal);
                    File.Delete(statusFileName);

                    string dataFileName = Path.Combine(RmuConstants.AppDataPath,
                                                       Path.GetFileNameWithoutExtension(statusFileName));
                    File.SetAttributes(dataFileName, FileAttributes.Normal);
                    File.Delete(dataFileName);

                    // When the saved unit is not attached, the user is asked whether to resume.
                    // The non-standalone text also asks them to reattach the device.
                    if (!DeviceManager.AttachedDevices.Any(x => x.UnitID == unitid))
                    {
                        MessageBoxResult dialogResult = MessageBoxResult.None;
                        // Invoke blocks this worker until the yes/no dialog is answered, because
                        // ShowModalDialog waits for the result.
                        Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            var textBlock = new TextBlock();
                            textBlock.Inlines.Add(new Bold(new Run(desc)));
                            if (RmuConfig.IsStandalone)
                            {
                                textBlock.Inlines.Add(new Run(string.Format("{0}\n\n{1}",
                                                                            Properties.Resources.UpdateStarted, Properties.Resources.ResumeInstall)));
                            }
                            else
                            {
                                textBlock.Inlines.Add(new Run(string.Format("{0} {1}\n\n{2}",
                                                                            Properties.Resources.UpdateStarted, Properties.Resources.ReattachDevice, Properties.Resources.ResumeInstall)));
                            }
                            dialogResult = ShowModalDialog(new GenericYesNoDialog(textBlock));
                        }));
                        if (dialogResult == MessageBoxResult.No)
                        {
                            resume = false;
                        }
                        else
                        {
                            // On yes, non-standalone mode shows the disconnected dialog and waits
                            // in Utilities.WaitIfDeviceNotConnected until the device is back.
                            RmuConfig.UpdateTargetId = unitid;
                            if (!RmuConfig.IsStandalone)
                            {
                                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                    App.MainWindow.ShowModal(new DeviceDisconnectedDialog())));
                                m_WaitingToConnect = true;
                                Utilities.WaitIfDeviceNotConnected();
                            }
                        }
                    }

                    // With several devices attached and no wait just done, the user is asked again
                    // to confirm the resume.
                    if (DeviceManager.AttachedDevices.Count() > 1 && !m_WaitingToConnect)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            var textBlock = new TextBlock();
                            textBlock.Inlines.Add(new Bold(new Run(desc)));
                            textBlock.Inlines.Add(new Run(string.Format("{0}\n\n{1}",
                                                                        Properties.Resources.UpdateStarted, Properties.Resources.ResumeInstall)));

                            if (ShowModalDialog(new GenericYesNoDialog(textBlock)) == MessageBoxResult.No)
                            {
                                resume = false;
                            }
                        }
                        ));
                    }
                }
                catch (Exception ex)
                {
                    // A missing status file, an unreadable one or a failed delete all end here,
                    // and no resume is attempted.
                    resume = false;
                    RmuLogger.Log("Error reading status file");
                    RmuLogger.Log(ex);
                }


                // A unit id of 0 means no status was read, so nothing is resumed.
                if (resume && unitid != 0)
                {
                    RmuConfig.UpdateTargetId = unitid;
                    RmuConfig.UpdateTargetStandaloneDesc = desc;
                    if (!RmuConfig.IsStandalone)
                    {
                        // Selects the attached device whose UnitID matches the saved id as the
                        // target.
                        RmuConfig.UpdateTarget = DeviceManager.AttachedDevices.First(x => x.UnitID.Equals(unitid));
                    }
                    // The resuming message is non-blocking; the screens are built behind it and
                    // the flow jumps straight to ConfigureInstallControl.
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        var textBlock = new TextBlock();
                        textBlock.Inlines.Add(new Run(Properties.Resources.ResumingInstall));
                        textBlock.Inlines.Add(new Bold(new Run(RmuConfig.UpdateInfo.Name)));

                        ShowModal(new GenericMessageDialog(textBlock, MessageImage.None));
                        ScreenPrep();
                        App.GoToScreen(typeof (ConfigureInstallControl));

                    }));
                }
                else
                    RmuConfig.UpdateInfo = null;
            }
        }

        /// <summary>
        /// Refreshes DeviceManager's list of attached devices on the worker thread; the completion
        /// handler updates the UI.
        /// </summary>
        private void m_FindDeviceWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DeviceManager.UpdateAttachedDevices();
        }

        /// <summary>
        /// Forward is enabled only on the landing or firmware screen, and the button animation
        /// plays only when no dialog is up.
        /// </summary>
        private void m_FirmwareWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (x_LandingScreenGrid.Visibility == Visibility.Visible || CurrentContent is FirmwareUpdateControl)
            {
                x_ForwardButton.IsEnabled = true;
                x_DeviceSearchText.Text = Properties.Resources.SearchForDevicesButton;
                if (x_ModalBorder.Visibility != Visibility.Visible)
                {
                    (x_RootGrid.FindResource("AnimateButtonStoryboard") as Storyboard).Begin();
                }
            }
        }

        /// <summary>
        /// Reads IsFirmwareUpToDate on each attached device for its check. A device that cannot be
        /// updated is logged and the loop moves on to the next.
        /// </summary>
        private void m_FirmwareWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (var device in DeviceManager.AttachedDevices)
            {
                try
                {
                    var temp = device.IsFirmwareUpToDate;
                }
                catch (CannotUpdateFirmwareException ex)
                {
                    RmuLogger.Log(ex);
                }
            }
        }
        #endregion

        #region Window
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only an unpaused install or the firmware screen asks for confirmation, and not when
            // App.IsError is set.
            if (!App.IsError && CurrentContent != null && (CurrentContent is FirmwareUpdateControl || (CurrentContent is InstallProgressControl && !((InstallProgressControl)CurrentContent).IsPaused)))
            {
                // Answering No cancels the close. Answering Yes stops the target's map update
                // before the window closes.
                if (System.Windows.MessageBox.Show(Properties.Resources.ClosePrompt, string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                if (RmuConfig.UpdateTarget != null)
                    RmuConfig.UpdateTarget.StopMapUpdate();
            }
        }

        /// <summary>
        /// Blocks the UI thread, polling every 100 ms until the target stops updating, then pauses
        /// the downloader.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (RmuConfig.UpdateTarget != null)
            {
                while (RmuConfig.UpdateTarget.IsUpdating)
                {
                    Thread.Sleep(100);
                }
            }

            RmuConstants.Downloader.PauseDownload();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Closes the splash screen now that the main window has loaded.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                                                {
                                                                    Splash.CloseSplash();
                                                                }));

            // Other code reaches this window through App.MainWindow, for example ResumeInstall
            // showing the disconnected dialog.
            App.MainWindow = this;

            RmuLogger.Log("Is net connection available? " + Dorleren.Cartography.MapUpdate.Client.Core.Utilities.IsInternetConnectionAvailable());

            // The window handle exists by the time Loaded fires, so the WM_DEVICECHANGE hook can
            // be attached here.
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);

            // Replaces the idle worker from the field initializer with one wired to both handlers.
            // This first search drives the landing screen and the resume check.
            m_FindDeviceWorker = new BackgroundWorker();
            m_FindDeviceWorker.DoWork += m_FindDeviceWorker_DoWork;
            m_FindDeviceWorker.RunWorkerCompleted += m_FindDeviceWorker_RunWorkerCompleted;
            m_FindDeviceWorker.RunWorkerAsync();

            // A non-empty App.NewClientUrl shows a download-progress dialog for a newer client.
            if (!string.IsNullOrEmpty(App.NewClientUrl))
            {
                App.MainWindow.ShowModal(new DownloadProgressDialog(App.NewClientUrl));
            }

            if (RmuConfig.IsStandalone)
            {
                RmuLogger.Log("Standalone client running");
                ui_NoDeviceStandalonePanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Ends the application when invoked as a ModalViewClosed handler.
        /// </summary>
        private void MainWindow_ModalViewClosed(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        #endregion

        #region Windows Messages
        /// <summary>
        /// Handles only WM_DEVICECHANGE. It never sets handled, so WPF still processes the message,
        /// and it always returns zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_DEVICECHANGE:
                    // Throttles to one handled message per 4 s. For example, with the last handled
                    // message at 0 s, messages at 1 s and exactly 4 s are ignored and one at 5 s
                    // is handled.
                    if (DateTime.Now - m_LastDeviceChange > TimeSpan.FromMilliseconds(4000))
                    {
                        m_LastDeviceChange = DateTime.Now;
                        Console.WriteLine("Devices changed");
                        // Acts only when there is no target or the target has disconnected;
                        // changes while the target stays attached are ignored.
                        if (RmuConfig.UpdateTarget == null || !RmuConfig.UpdateTarget.IsDeviceConnected)
                        {
                            // The firmware screen handles the change itself instead of a new
                            // search being started.
                            if (CurrentContent is FirmwareUpdateControl)
                            {
                                (CurrentContent as FirmwareUpdateControl).DeviceChangeMessageReceived();
                            }
                            else if (!m_FindDeviceWorker.IsBusy && !m_FirmwareWorker.IsBusy)
                            {
                                RmuLogger.Log("Device is no longer connected. Looking for devices...");
                                m_FindDeviceWorker.RunWorkerAsync();
                            }
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        #endregion

        #endregion

        #region Local Methods
        /// <summary>
        /// Copies the current screen's CanMoveForward and ForwardButtonText onto the Forward
        /// button. On the landing screen the device and serial-number code manages that button
        /// instead.
        /// </summary>
        private void UpdateNavigation()
        {
            if (x_LandingScreenGrid.Visibility == Visibility.Visible)
                return;

            if (m_CurrentContent.CanMoveForward)
                x_ForwardButton.IsEnabled = true;
            else
                x_ForwardButton.IsEnabled = false;

            x_ForwardButton.Content = m_CurrentContent.ForwardButtonText;
        }

        /// <summary>
        /// Invoked when a device is added/removed
        /// </summary>
        private void DeviceManager_DevicesChanged()
        {
            // Invoke blocks the raising thread until UpdateDeviceList has run on the UI thread.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(UpdateDeviceList));
        }

        #endregion

        /// <summary>
        /// Starts a manual device search when neither worker is busy and counts clicks for the help
        /// animation.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            m_SearchClicks ++;
            // The count resets only when the animation plays, that is, on the fifth click with no
            // dialog showing.
            if (m_SearchClicks == 5 && x_ModalBorder.Visibility != Visibility.Visible)
            {
                m_SearchClicks = 0;
                (x_RootGrid.FindResource("AnimateHelpButtonStoryboard") as Storyboard).Begin();
            }

            if (!m_FindDeviceWorker.IsBusy && !m_FirmwareWorker.IsBusy)
            {
                x_LoadingGif.Visibility = Visibility.Visible;
                x_DeviceSearchText.Text = Properties.Resources.FindingDevices;
                RmuLogger.Log("Device Refresh clicked");
                m_FindDeviceWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Toggles the serial-number panel between visible and hidden.
        /// </summary>
        private void ui_SerialNumberHyperlink_Click(object sender, RoutedEventArgs e)
        {

            if (ui_SerialNumberPanel.Visibility == Visibility.Visible)
            {
                ui_SerialNumberPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                ui_SerialNumberPanel.Visibility = Visibility.Visible;
            }
        }

        private void ui_SerialNumberTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the serial box clears the device selection, so Forward will use the typed
            // number.
            x_DeviceListBox.SelectedIndex = -1;

            if (ui_SerialNumberTextBox.Text.Length < 8)
            {
                x_ForwardButton.IsEnabled = false;
            }
        }


        /// <summary>
        /// Normalizes the serial number by removing spaces, converting to upper case and keeping at
        /// most 9 characters. For example, "ab 12 cd 345 6" becomes "AB12CD3456" and is then cut to
        /// "AB12CD345". The caret is moved to the end after the rewrite.
        /// </summary>
        private void ui_SerialNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ui_SerialNumberTextBox.Text = ui_SerialNumberTextBox.Text.Replace(" ", string.Empty).ToUpperInvariant();
            if (ui_SerialNumberTextBox.Text.Length > 9)
            {
                ui_SerialNumberTextBox.Text = ui_SerialNumberTextBox.Text.Substring(0, 9);
            }
            ui_SerialNumberTextBox.CaretIndex = ui_SerialNumberTextBox.Text.Length;

            // While anything is typed the device list is disabled. Forward is enabled for 8 or 9
            // characters, or for an empty box with a device selected.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (ui_SerialNumberTextBox.Text.Length > 0)
                    {
                        x_DeviceListBox.IsEnabled = false;
                    }
                    else
                    {
                        x_DeviceListBox.IsEnabled = true;
                    }

                    if (ui_SerialNumberTextBox.Text.Length >= 8 || (ui_SerialNumberTextBox.Text.Length == 0 && x_DeviceListBox.SelectedItem != null))
                    {
                        x_ForwardButton.Content = Properties.Resources.ForwardText;
                        x_ForwardButton.IsEnabled = true;
                        (x_RootGrid.FindResource("AnimateButtonStoryboard") as Storyboard).Begin();
                    }
                    else
                    {
                        x_ForwardButton.IsEnabled = false;
                    }
                }

                ));
        }

        /// <summary>
        /// Runs on updateInfoWorker. It measures bandwidth once, 0 meaning not yet measured.
        /// Outside standalone mode it then asks the service for available map updates and stores
        /// them in RmuConfig.AvailableMapInfo.
        /// </summary>
        private void GetAvailableMapUpdates()
        {
            if (RmuConfig.Bandwidth == 0)
            {
                RmuConfig.Bandwidth = Utilities.GetBandwidth();
                RmuLogger.Log(string.Format("Approx. Bandwidth: {0} Kb/s", Math.Round(RmuConfig.Bandwidth, 4)));
            }

            if (!RmuConfig.IsStandalone)
            {
                Int64 ifix = 0;
                // Ifix is sent only for an XmlDevice target and stays 0 for other device types.
                if (RmuConfig.UpdateTarget is XmlDevice)
                    ifix = ((XmlDevice) RmuConfig.UpdateTarget).Ifix;

                String clientId = "Onetime";
                if (RmuConfig.IsCardLocked)
                    clientId = "CardLocked";
                else if (RmuConfig.IsStandalone)
                    clientId = "Standalone";
                var request = new AvailableMapUpdatesRequest
                {
                    ClientId = clientId,
                    Ifix = ifix,
                    Language = Properties.Resources.Language,
                    UnitId = ((long)(RmuConfig.IsCardLocked?RmuConfig.UpdateCardId:RmuConfig.UpdateTargetId))
                };

                RmuLogger.Log(request);
                var response = ServiceInteraction.GetAvailableMapUpdates(request);
                RmuLogger.Log(response);
                RmuConfig.AvailableMapInfo = response.AvailableMapUpdates;
            }
        }

        /// <summary>
        /// Runs on the lookup worker: it reads the serial number through the Dispatcher, since the
        /// text box belongs to the UI thread, measures bandwidth if still 0 and returns the
        /// service's response to the Forward completion handler.
        /// </summary>
        private GetDeviceDetailsResponse GetDeviceDetails()
        {
            string serialNumber = String.Empty;
            
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                                                {
                                                                    serialNumber = ui_SerialNumberTextBox.Text;
                                                                }));
			RmuLogger.Log("Serial #: " + serialNumber);
            if (RmuConfig.Bandwidth == 0)
            {
                RmuConfig.Bandwidth = Utilities.GetBandwidth();
                RmuLogger.Log(string.Format("Approx. Bandwidth: {0} Kb/s", Math.Round(RmuConfig.Bandwidth, 4)));
            }
			

            var request = new GetDeviceDetailsRequest
            {
                Language = Properties.Resources.Language,
                SerialNumber = serialNumber
            };

            RmuLogger.Log(request);
            var response = ServiceInteraction.GetDeviceDetails(request);
            RmuLogger.Log(response);

            return response;
        }

        /// <summary>
        /// Shows the device-connection help text, with parts set in bold by
        /// Utilities.GetBoldStrings, in a non-blocking question dialog.
        /// </summary>
        private void Image_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var textBlock = new TextBlock();
            textBlock.Inlines.AddRange(Utilities.GetBoldStrings(Properties.Resources.DeviceConnectionProblems));
            ShowModal(new GenericMessageDialog(textBlock, MessageImage.Question));
        }
    }
}
