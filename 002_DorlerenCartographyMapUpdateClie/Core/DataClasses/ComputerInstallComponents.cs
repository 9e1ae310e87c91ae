namespace Dorleren.Cartography.MapUpdate.Client.Core.DataClasses
{
    /// <summary>
    /// What is installed on the computer: the MSI package to run.
    /// </summary>
    public class ComputerInstallComponents
    {
        public string MsiPath { get; set; }
    }
}
