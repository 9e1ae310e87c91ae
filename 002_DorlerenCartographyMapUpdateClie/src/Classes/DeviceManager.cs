namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Classes
{
	/// <summary>
	/// Signature of a handler for device list changes.
	/// </summary>
	public delegate void DeviceChange();
}
