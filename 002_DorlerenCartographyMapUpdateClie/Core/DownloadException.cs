using System;

namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    /// <summary>
    /// This exception indicates that a download failed; an HTTP failure is kept as the inner WebException.
    /// </summary>
    public class DownloadException : Exception
    {
        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public DownloadException (String message, Exception innerException)
            : base (message, innerException) { }
    }
}
