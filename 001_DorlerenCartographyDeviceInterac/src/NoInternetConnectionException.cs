using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that there is no internet connection available.
    /// </summary>
    [Serializable]
    public class NoInternetConnectionException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public NoInternetConnectionException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public NoInternetConnectionException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public NoInternetConnectionException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public NoInternetConnectionException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
