namespace DSACore
{
    /// <summary>
    /// Represents a method to be called when a download has stopped
    /// </summary>
    public delegate void DownloadStoppedEvent(object sender, DownloadStoppedEventArgs e);
}
