using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that the given firmware file was not valid.
    /// </summary>
    [Serializable]
    public class Md5ValidationException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public Md5ValidationException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public Md5ValidationException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public Md5ValidationException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public Md5ValidationException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
