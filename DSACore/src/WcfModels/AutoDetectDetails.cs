using System.Runtime.Serialization;

namespace DSACore.WcfModels
{
    /// <summary>
    /// The result of the last scan, as the tray shows it.
    /// </summary>
    [DataContract]
    public class AutoDetectDetails
    {
        [DataMember]
        public int AvailableUpdates { get; set; }
        /// <summary>
        /// The scan time, held as a long tick count rather than a DateTime.
        /// </summary>
        [DataMember]
        public long Ticks { get; set; }
        [DataMember]
        public bool UserInitiatedScan { get; set; }
    }
}
