namespace DSACore.Models
{
    /// <summary>
    /// Contains pertinent information about an Operating System as Intel sees it.
    /// </summary>
    public class DownloadCenterOperatingSystem
    {
        public string Name { get; set; }
        public bool Is64Bit { get; set; }
        public bool IsServer { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Kept as a string, so versions compare as text, not numerically.
        /// </summary>
        public string Version { get; set; }

    }

}
