namespace DSARestService.ClientModels
{
    /// <summary>
    /// Detected device.
    /// </summary>
    internal class Device
    {
        /// <summary>
        /// Download Center record ID of the device's update.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Device name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Device category.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Installed driver version.
        /// </summary>
        public string CurrentDriverVersion { get; set; }

        /// <summary>
        /// Available update.
        /// </summary>
        public AvailableUpdate UpdatedDriver { get; set; }
    }
}
