namespace Dorleren.Cartography.DeviceInteraction.Classes
{
    /// <summary>
    /// How (or whether) an update can be put on a unit.
    /// </summary>
    public enum InstallConfiguration
    {
        InternalOnly,
        NeedsFilesRemoved,
        InternalWithSd,
        NeedsLargerSd,
        NeedsSd,
        CannotInstall,
        CannotInstallLargeMaps
    }
}
