namespace DSARestService.ClientModels
{
    /// <summary>
    /// Available update.
    /// </summary>
    internal class AvailableUpdate
    {
        /// <summary>
        /// Available update version number.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Available update release date.
        /// </summary>
        public string ReleaseDate { get; set; }

        /// <summary>
        /// Update file size.
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Available update description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Update the source non-current version.
        /// </summary>
        public bool IsUpdate { get; set; }

        /// <summary>
        /// Is update allowed in pre-Creators build.
        /// </summary>
        public bool UpdateAllowed { get; set; }
    }
}
