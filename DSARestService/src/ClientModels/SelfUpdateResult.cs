namespace DSARestService.ClientModels
{
    /// <summary>
    /// Self update status.
    /// </summary>
    internal class SelfUpdateResult
    {
        /// <summary>
        /// DSA is up-to-date.
        /// </summary>
        public bool IsLatest { get; set; }

        /// <summary>
        /// DSA requires a mandatory update to continue.
        /// </summary>
        public bool ForceUpdate { get; set; }
    }
}
