using System;

namespace DSACore.Models
{
    public class DsaVersionDetails
    {
        public Version VersionNumber { get; set; }
        public bool IsCriticalUpdate { get; set; }
        public string DownloadUrl { get; set; }
        public string LaunchFilePath { get; set; }
        public bool Is32BitApp { get; set; }
    }
}
