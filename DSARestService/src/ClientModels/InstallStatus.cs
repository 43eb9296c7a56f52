namespace DSARestService.ClientModels
{
    /// <summary>
    /// Install status.
    /// </summary>
    internal class InstallStatus
    {
        /// <summary>
        /// Update ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Current status.
        /// </summary>
        public int Status { get; set; }
    }
}
