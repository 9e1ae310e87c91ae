namespace Dorleren.Cartography.DeviceInteraction.Classes
{
    /// <summary>
    /// The install configuration chosen for an update, with the space figures in KB.
    /// </summary>
    public class InstallConfigurationInfo
    {
        public InstallConfiguration InstallConfiguration { get; set; }
        public long AvailableSpaceInternal { get; set; }
        public long AvailableSpaceSd { get; set; }
        public long SizeRequiredOnSd { get; set; }
    }
}
