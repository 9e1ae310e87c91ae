using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// Interaction logic for ProductKeyControl.xaml: takes the product key and checks it with the server.
    /// </summary>
    public partial class ProductKeyControl : UserControl, IScreenControl
    {
        bool m_IsBusy;

        public ProductKeyControl()
        {
            InitializeComponent();
            x_ProductKeyText.Inlines.AddRange(Utilities.GetHyperlinks(Properties.Resources.EnterProductKey, RmuConstants.ProductKeyUrl));
        }

        /// <summary>
        /// True for the refusal codes of <see cref="RmuConstants.Messages"/>; any other code accepts the request.
        /// </summary>
        internal static bool IsRefused(int actionCode)
        {
            return actionCode >= RmuConstants.Messages.SERVER_PROBLEMS && actionCode <= RmuConstants.Messages.PRODUCT_KEY_NOT_VALID_FOR_UPDATE;
        }

        #region IScreenControl

        public event NavigationDelegate NavigationStateChanged;

        public bool CanMoveForward
        {
            get { return !m_IsBusy && x_ProductKeyTextBox.Text.Length > 0; }
        }

        public string ForwardButtonText
        {
            get { return Properties.Resources.ForwardText; }
        }

        /// <summary>
        /// Sends the key in the background: the version request for a unit, the registration code validation without one.
        /// </summary>
        public void NextClicked()
        {
            if (!CanMoveForward)
                return;

            // The requests read the key from UpdateInfo, so it is set before they run.
            RmuConfig.UpdateInfo = new MapUpdateVersionResponse { ProductKey = x_ProductKeyTextBox.Text };
            RmuLogger.Log("Checking product key");
            SetBusy(true);

            var worker = new BackgroundWorker();
            worker.DoWork += (s, a) =>
            {
                if (RmuConfig.IsStandalone)
                {
                    a.Result = Utilities.MakeRegCodeValidationRequest().MapUpdateVerson;
                }
                else
                {
                    Utilities.WaitIfDeviceNotConnected();
                    a.Result = Utilities.MakeVersionRequest(RmuConfig.UpdateTarget.MapPartNumbers, RmuConfig.UpdateTargetId);
                }

                // The licence of the update's EULA code is shown by the next screen, which skips itself without it.
                var version = (MapUpdateVersionResponse)a.Result;
                if (!IsRefused(version.ActionCode) && !String.IsNullOrEmpty(version.EulaCode) && !RmuConfig.EulaTexts.ContainsKey(version.EulaCode))
                {
                    try
                    {
                        App.eulaWorker_DoWork(s, new DoWorkEventArgs(version.EulaCode));
                    }
                    catch (Exception)
                    {
                    }
                }
            };
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        #endregion

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBusy(false);
            // Errors go to the application's handler on this thread.
            if (e.Error != null)
                throw e.Error;

            var response = (MapUpdateVersionResponse)e.Result;
            if (IsRefused(response.ActionCode))
            {
                RmuLogger.Log("Product key refused: " + response.ActionCode);
                RmuConfig.UpdateInfo = null;
                App.MainWindow.ShowModal(new GenericMessageDialog(response.ErrorMessage, MessageImage.Warning));
                return;
            }

            // The whole answer becomes the update info, so fields the request helpers do not copy are kept too.
            response.ProductKey = RmuConfig.UpdateInfo.ProductKey;
            RmuConfig.UpdateInfo = response;

            if (!String.IsNullOrEmpty(response.MinimumPcVersion) && Utilities.IsNewClientNeeded())
            {
                // The dialog downloads and starts the new client, then ends this one.
                RmuLogger.Log("New client needed: " + response.MinimumPcVersion);
                App.MainWindow.ShowModal(new DownloadProgressDialog());
                return;
            }

            App.GoToNextScreen(this);
        }

        void SetBusy(bool isBusy)
        {
            m_IsBusy = isBusy;
            x_TalkingToServerPanel.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            x_ProductKeyPanel.IsEnabled = !isBusy;
            NavigationStateChanged();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The available updates are fetched in the background after the unit was picked.
            var worker = App.MainWindow.updateInfoWorker;
            if (worker != null && worker.IsBusy)
                worker.RunWorkerCompleted += (s, a) => ShowAvailableUpdates();
            else
                ShowAvailableUpdates();
        }

        void ShowAvailableUpdates()
        {
            if (RmuConfig.AvailableMapInfo != null && RmuConfig.AvailableMapInfo.Count > 0)
            {
                x_AvailableUpdatesListBox.ItemsSource = RmuConfig.AvailableMapInfo;
                x_AvailableUpdatesPanel.Visibility = Visibility.Visible;
            }
        }

        void x_AvailableUpdatesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var update = x_AvailableUpdatesListBox.SelectedItem as MapUpdateVersionResponse;
            if (update != null && !String.IsNullOrEmpty(update.ProductKey))
                x_ProductKeyTextBox.Text = update.ProductKey;
        }

        void x_ProductKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (NavigationStateChanged != null)
                NavigationStateChanged();
        }
    }
}
