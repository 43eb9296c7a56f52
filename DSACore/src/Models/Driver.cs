/* Use:      Instances of Driver contain detailed information about a given driver.
 */

using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace DSACore.Models
{
    /// <summary>
    /// Pairs managed driver fields with raw SetupAPI-shaped structures, and keeps separate detail
    /// layouts for 32-bit and 64-bit processes.
    /// </summary>
    public class Driver
    {
        public SP_DRVINFO_DATA DriverData { get; set; }
        public SP_DRVINFO_DETAIL_DATA DriverDetails { get; set; }
        public SP_DRVINFO_DETAIL_DATA_X64 DriverDetailsX64 { get; set; }
        public string DeviceHardwareId { get; set; }
        public string Description { get; set; }
        public DateTime DetectedDriverDate { get; set; }
        public string InfFile { get; set; }
        public bool Is4Id { get; set; }
        public string VersionString { get; set; }
        public string Manufacturer { get; set; }
		public string IntelDeviceHardwareId { get; set; }

        /// <summary>
        /// Sequential Unicode layout in which each ByValTStr field is an inline array of 256 UTF-16
        /// characters, so longer text is cut off; cbSize and DriverType put Reserved at offset 8
        /// under any packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct SP_DRVINFO_DATA
        {
            /// <summary>
            /// Holds this structure's size in bytes, which SetupAPI expects to be filled in before
            /// the structure is passed to it.
            /// </summary>
            public int cbSize;
            public int DriverType;
            private IntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string MfgName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProviderName;
            public FILETIME DriverDate;
            /// <summary>
            /// The driver version packed into one 64-bit value, kept raw here.
            /// </summary>
            public Int64 DriverVersion;
        }

        /// <summary>
        /// Pack = 4 gives the 32-bit layout: cbSize (4) plus InfDate (8) plus two ints (8) place
        /// Reserved at offset 20 with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct SP_DRVINFO_DETAIL_DATA
        {
            public int cbSize;
            public FILETIME InfDate;
            public int CompatIDsOffset;
            public int CompatIDsLength;
            public IntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string SectionName;
            /// <summary>
            /// Sized at 260 characters, the Windows path limit, for the INF file path.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string InfFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DrvDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string HardwareID;
        }

        /// <summary>
        /// Same fields with default packing, so in a 64-bit process the 8-byte Reserved pointer is
        /// aligned from offset 20 to 24; using the wrong variant shifts every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SP_DRVINFO_DETAIL_DATA_X64
        {
            public int cbSize;
            public FILETIME InfDate;
            public int CompatIDsOffset;
            public int CompatIDsLength;
            public IntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string SectionName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string InfFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DrvDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string HardwareID;
        }
    }
}
