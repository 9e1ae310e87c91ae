using System.Collections.Generic;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Fixed data about units.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Patterns of unit descriptions that cannot take a map file over 2 GB.
        /// </summary>
        public static readonly List<string> Under2GigPromUnits = new List<string>();

        /// <summary>
        /// DataType names whose files are uploaded, with the asset type sent to the server.
        /// </summary>
        public static readonly Dictionary<string, string> Assets = new Dictionary<string, string>();

        /// <summary>
        /// Part numbers of voice files that are never removed.
        /// </summary>
        public static readonly List<string> EfigsPartNumbers = new List<string>();
    }
}
