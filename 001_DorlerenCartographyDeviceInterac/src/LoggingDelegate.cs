namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Receives log lines in string.Format style.
    /// </summary>
    /// <param name="format">The format string.</param>
    /// <param name="args">The format arguments.</param>
    public delegate void LoggingDelegate(string format, params object[] args);
}
