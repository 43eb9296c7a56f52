using System;

namespace DSACore.Models
{
    /// <summary>
    /// Way to store the version of the OS that DSA detects since OperatingSystem class doesn't keep track of whether or not the OS is a workstation or server (? why not!) or 32/64 bit.
    /// This can be useful to delineate the kind of OS I'm running on.  Sometimes I'll want it at the System.OperatingSystem level, but other times I'll want this.
    /// </summary>
    public class DetectedOperatingSystem
    {
        /// <summary>
        /// Platform and version as System.OperatingSystem reports them; the flags below hold what
        /// it lacks.
        /// </summary>
        public OperatingSystem OsVersion { get; set; }
        public string CurrentOsVersion { get; set; } // Version pulling from registry
        public bool IsWindowsServer { get; set; }
        public bool Is64Bit { get; set; }
    }
}
