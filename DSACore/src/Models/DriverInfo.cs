namespace DSACore.Models
{
    /// <summary>
    /// Detection information of a download record: the package that the Download Center offers
    /// and the driver or package that is installed on this computer.
    /// </summary>
    public class DriverInfo
    {
        public string HwSignature { get; set; }
        public bool Is4Id { get; set; }
        public string AvailablePackageName { get; set; }
        /// <summary>
        /// The version and date strings start empty rather than null; the other strings stay null
        /// until set.
        /// </summary>
        public string AvailablePackageVersion { get; set; } = "";
        public string AvailablePackageDate { get; set; } = "";
        public string CurrentPackageVersion { get; set; } = "";
        public string CurrentPackageDate { get; set; } = "";
        public string CurrentDriverVersion { get; set; }
        public string RegistrySubkey { get; set; }
        public string InstallerCmdLine { get; set; }
    }
}
