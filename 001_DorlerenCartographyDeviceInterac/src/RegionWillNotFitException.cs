using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that the device cannot handle the required map region on storage.
    /// </summary>
    [Serializable]
    public class RegionWillNotFitException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public RegionWillNotFitException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public RegionWillNotFitException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public RegionWillNotFitException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public RegionWillNotFitException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
