namespace Dorleren.Cartography.MapUpdate.Client.Core.Proxies
{
    /// <summary>
    /// A file sent to the service: its name and its bytes (a zip when compressed).
    /// </summary>
    public class ZipFileObject
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}
