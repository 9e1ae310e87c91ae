using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates an invalid MTP command.
    /// </summary>
    [Serializable]
    public class MtpInvalidCommandException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public MtpInvalidCommandException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public MtpInvalidCommandException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public MtpInvalidCommandException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public MtpInvalidCommandException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
