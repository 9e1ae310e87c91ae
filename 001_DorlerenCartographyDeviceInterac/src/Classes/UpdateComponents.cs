using System.Collections.Generic;

namespace Dorleren.Cartography.DeviceInteraction.Classes
{
    /// <summary>
    /// The parts of an update: the files to put on the unit (sizes in KB) and what they replace.
    /// </summary>
    public class UpdateComponents
    {
        public List<UpdateInfo> FilesToUpdate { get; set; }
        public string MapPartNumberToReplace { get; set; }
        public List<string> AdditionsPartNumbersToRemove { get; set; }
        public List<string> FilenamesToRemove { get; set; }
        public string UpdateArea { get; set; }
    }
}
