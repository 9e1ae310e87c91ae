namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Reports progress as current out of total (bytes, or files done for backup and removal).
    /// </summary>
    /// <param name="current">The amount done so far.</param>
    /// <param name="total">The whole amount.</param>
    public delegate void ProgressDelegate(long current, long total);
}
