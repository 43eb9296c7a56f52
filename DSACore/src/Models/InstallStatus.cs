namespace DSACore.Models
{
    /// <summary>
    /// Result of the install of one record.
    /// </summary>
    public class InstallStatus
    {
        /// <summary>
        /// An install keeps only a final state; unlike a download, it has no progress counts.
        /// </summary>
        public InstallationState Status { get; set; }
    }
}
