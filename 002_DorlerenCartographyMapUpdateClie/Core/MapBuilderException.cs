using System;
using System.Runtime.Serialization;

namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    /// <summary>
    /// This exception indicates that the map image could not be built from its parts.
    /// </summary>
    [Serializable]
    public class MapBuilderException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        public MapBuilderException () { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public MapBuilderException (String message) : base (message) { }

        /// <summary>
        /// Simple ctor
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public MapBuilderException (String message, Exception innerException)
            : base (message, innerException) { }

        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context.</param>
        public MapBuilderException (SerializationInfo info, StreamingContext context)
            : base (info, context) { }
    }
}
