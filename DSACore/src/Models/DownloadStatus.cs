namespace DSACore.Models
{
    /// <summary>
    /// Progress of the download of one record.
    /// </summary>
    public class DownloadStatus
    {
        public long Size { get; set; }
        /// <summary>
        /// Bytes received so far for the record; Size is the total expected.
        /// </summary>
        public long BytesDownloaded { get; set; }
        public DownloadState Status { get; set; }
    }
}
