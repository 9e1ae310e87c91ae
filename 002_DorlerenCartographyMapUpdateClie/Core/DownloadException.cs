using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    /// <summary>
    /// This exception indicates that a download failed; an HTTP failure is kept as the inner WebException.
    /// </summary>
    [Serializable]
    public class DownloadException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public DownloadException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public DownloadException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public DownloadException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public DownloadException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
