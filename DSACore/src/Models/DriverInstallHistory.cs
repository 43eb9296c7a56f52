/*
 * Records one driver download and its optional install, holding the driver id, versions, file
 * location, status, byte count, OS id and hardware signature.
 */
using System;

namespace DSACore.Models
{
    public class DriverInstallHistory
    {
        public string DriverId { get; set; }
        public string DriverName { get; set; }
        public string DriverVersion { get; set; }
        public string PackageVersion { get; set; }
        public string FileName { get; set; }
        public string DownloadFolder { get; set; }
        public DownloadStoppedEventArgs.DownloadStatus Status { get; set; }
        /// <summary>
        /// Nullable because a download can be recorded with no install, whereas DownloadDate is not
        /// nullable.
        /// </summary>
        public DateTime? InstallDate { get; set; }
        public DateTime DownloadDate { get; set; }
        public bool IsHidden { get; set; }
        public Int64 BytesDownloaded { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int OsId { get; set; }
        public string HwSig { get; set; }
        public int ProductNameId { get; set; }
    }
}
