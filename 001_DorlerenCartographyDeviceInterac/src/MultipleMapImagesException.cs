using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Instructs the calling code that there are multiple
    /// JP_MAP directories that have a valid map image
    /// (.img) in them.
    /// </summary>
    [Serializable]
    public class MultipleMapImagesException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public MultipleMapImagesException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public MultipleMapImagesException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public MultipleMapImagesException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public MultipleMapImagesException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
