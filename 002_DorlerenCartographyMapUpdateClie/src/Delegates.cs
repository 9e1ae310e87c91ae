/*
 * Delegate types for screen changes, modal closing, navigation state and device list changes.
 */
using System;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
    public delegate void MainWindowContentChangedHandler(IScreenControl newControl);

    public delegate void ModalViewClosedHandler(object sender, EventArgs e);

    public delegate void NavigationDelegate();

    /// <summary>
    /// Type of DeviceManager.DevicesChanged, raised after a rescan.
    /// </summary>
    public delegate void DeviceChange();
}
