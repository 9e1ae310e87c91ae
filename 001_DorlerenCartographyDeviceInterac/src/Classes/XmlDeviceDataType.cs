namespace Dorleren.Cartography.DeviceInteraction.Classes
{
    /// <summary>
    /// One MassStorageMode/DataType entry of the device XML: where files of that type live on the
    /// unit and, with the location extension, on the SD card.
    /// </summary>
    public class XmlDeviceDataType
    {
        public string Name { get; set; }
        public string FileExtension { get; set; }
        public string FilePath { get; set; }
        public string SdFilePath { get; set; }
        public string FileBase { get; set; }
        public bool SupportsDtlxExtension { get; set; }
    }
}
