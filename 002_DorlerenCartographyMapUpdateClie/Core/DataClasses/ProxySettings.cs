namespace Dorleren.Cartography.MapUpdate.Client.Core.DataClasses
{
    /// <summary>
    /// How the lifetime updater reaches the internet.
    /// </summary>
    public class ProxySettings : SerializableObject
    {
        public bool UseSystemSettings { get; set; }
    }

    /// <summary>
    /// What is installed on the computer: the MSI package to run.
    /// </summary>
    public class ComputerInstallComponents
    {
        public string MsiPath { get; set; }
    }
}
