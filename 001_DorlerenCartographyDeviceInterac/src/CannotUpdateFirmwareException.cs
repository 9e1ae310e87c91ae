using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that the firmware could not be downloaded for current device.
    /// </summary>
    [Serializable]
    public class CannotUpdateFirmwareException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public CannotUpdateFirmwareException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public CannotUpdateFirmwareException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public CannotUpdateFirmwareException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public CannotUpdateFirmwareException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
