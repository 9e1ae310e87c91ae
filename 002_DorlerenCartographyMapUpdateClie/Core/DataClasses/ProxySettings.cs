namespace Dorleren.Cartography.MapUpdate.Client.Core.DataClasses
{
    /// <summary>
    /// How the lifetime updater reaches the internet.
    /// </summary>
    public class ProxySettings : SerializableObject
    {
        public bool UseSystemSettings { get; set; }
    }
}
