/*
 * Serializable description of an available release: version, critical flag, download URL, launch
 * path and whether it is 32-bit.
 */
using System;
using System.Runtime.Serialization;

namespace DSACore.WcfModels
{
    /// <summary>
    /// DataContractSerializer writes only the members marked DataMember.
    /// </summary>
    [DataContract]
    public class DsaVersionDetails
    {
        [DataMember]
        public Version VersionNumber { get; set; }
        [DataMember]
        public bool IsCriticalUpdate { get; set; }
        [DataMember]
        public string DownloadUrl { get; set; }
        [DataMember]
        public string LaunchFilePath { get; set; }
        [DataMember]
        public bool Is32BitApp { get; set; }
    }
}
