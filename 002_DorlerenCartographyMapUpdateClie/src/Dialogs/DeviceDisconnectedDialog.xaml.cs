using System.Windows;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Classes;
using System.ComponentModel;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
    /// <summary>
    /// This dialog alerts the user to that his device is disconnected
    /// </summary>
    public partial class DeviceDisconnectedDialog : RmuDialog
    {
        /// <summary>
        /// Runs the device rescan off the UI thread so the dialog stays responsive while attached
        /// devices are enumerated.
        /// </summary>
        private BackgroundWorker m_DeviceUpdateWorker;
        /// <summary>
        /// constructor
        /// </summary>
        public DeviceDisconnectedDialog()
        {
            InitializeComponent();
            m_DeviceUpdateWorker = new BackgroundWorker();
            m_DeviceUpdateWorker.DoWork += new DoWorkEventHandler(m_DeviceUpdateWorker_DoWork);
        }

        void m_DeviceUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DeviceManager.UpdateAttachedDevices();
        }

        /// <summary>
        /// tell device manager to refresh attached device list
        /// </summary>
        void x_RefreshDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            // RunWorkerAsync throws if the worker is already running, so a second click during a
            // rescan is ignored rather than starting another.
            if (!m_DeviceUpdateWorker.IsBusy)
            {
                m_DeviceUpdateWorker.RunWorkerAsync();
            }
            // The result is set without waiting for the rescan, so the caller may see OK before
            // the device list has been refreshed.
            Result = MessageBoxResult.OK;
        }

        /// <summary>
        /// exposes the scale
        /// </summary>
        public override System.Windows.Media.ScaleTransform Scale
        {
            get
            {
                return this.x_ScaleTransform;
            }
        }
    }
}
