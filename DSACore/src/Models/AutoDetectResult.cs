using System.Collections.Generic;

namespace DSACore.Models
{
    /// <summary>
    /// The result of a scan: the updates that apply to this computer and its motherboard.
    /// </summary>
    public class AutoDetectResult
    {
        /// <summary>
        /// Never null by default. An empty list means nothing applies.
        /// </summary>
        public List<AvailableUpdate> AvailableUpdates { get; set; } = new List<AvailableUpdate>();
        public IntelMotherboard IntelMotherboard { get; set; }
    }
}
