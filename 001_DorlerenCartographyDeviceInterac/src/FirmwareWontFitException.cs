using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that the firmware image won't fit into the device storage.
    /// </summary>
    [Serializable]
    public class FirmwareWontFitException : Exception
    {
        /// <summary>
        /// Gets or sets required space.
        /// </summary>
        public Int64 RequiredSpace { get; set; }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        public FirmwareWontFitException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public FirmwareWontFitException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public FirmwareWontFitException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public FirmwareWontFitException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
