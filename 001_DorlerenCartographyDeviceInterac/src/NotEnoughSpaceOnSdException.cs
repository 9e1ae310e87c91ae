using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Represents that there is not enough space on SD to put a firmware image.
    /// </summary>
    [Serializable]
    public class NotEnoughSpaceOnSdException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public NotEnoughSpaceOnSdException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public NotEnoughSpaceOnSdException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public NotEnoughSpaceOnSdException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public NotEnoughSpaceOnSdException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
