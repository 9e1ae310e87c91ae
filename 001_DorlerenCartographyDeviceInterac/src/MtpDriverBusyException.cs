using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that the MTP driver disallows the current operation because it is busy.
    /// </summary>
    [Serializable]
    public class MtpDriverBusyException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public MtpDriverBusyException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public MtpDriverBusyException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public MtpDriverBusyException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public MtpDriverBusyException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
