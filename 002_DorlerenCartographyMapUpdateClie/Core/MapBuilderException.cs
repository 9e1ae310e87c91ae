using System;

namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    /// <summary>
    /// This exception indicates that the map image could not be built from its parts.
    /// </summary>
    public class MapBuilderException : Exception
    {
        /// <summary>
        /// Simple ctor.
        /// </summary>
        /// <param name="message">Message.</param>
        public MapBuilderException (String message) : base (message) { }
    }
}
