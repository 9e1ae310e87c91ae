namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// A mobile PC running the Dorleren software.
    /// </summary>
    public abstract class DorlerenMobilePC : DorlerenDevice
    {
    }
}
