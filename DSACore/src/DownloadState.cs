namespace DSACore
{
    /// <summary>
    /// int value for being unstarted, failed, queued, downloading, and completed
    /// </summary>
    public enum DownloadState
    {
            Unstarted = 0,
            Failed = 1,
            Queued = 2,
            Downloading = 3,
            Paused = 4,
            Downloaded = 5,
            Partial = 6,
            /// <summary>
            /// Values are explicit and skip 7 and 8, so adding members never shifts existing
            /// numbers.
            /// </summary>
            Cancelled = 9,
            Unavailable = 10,
            Timeout = 11
    }
}
