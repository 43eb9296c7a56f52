namespace DSACore
{
    /// <summary>
    /// Represents a method to be called when all downloads have been stopped
    /// </summary>
    public delegate void AllDownloadsStoppedEvent(object sender);
}
