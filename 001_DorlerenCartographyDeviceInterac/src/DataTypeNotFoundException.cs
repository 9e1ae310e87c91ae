using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// This exception indicates that there was a required data type (i.e. contours) expected but
    /// not found in the device.
    /// </summary>
    [Serializable]
    public class DataTypeNotFoundException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public DataTypeNotFoundException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public DataTypeNotFoundException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public DataTypeNotFoundException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public DataTypeNotFoundException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
