namespace DSARestService.ClientModels
{
    /// <summary>
    /// Download status.
    /// </summary>
    internal class DownloadStatus
    {
        /// <summary>
        /// Update ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// File size.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Downloaded bytes.
        /// </summary>
        public long BytesDownloaded { get; set; }

        /// <summary>
        /// Current status.
        /// </summary>
        public int Status { get; set; }
    }
}
