/*
 * Collects what is installed on the machine: the compatible drivers of present devices through
 * SetupAPI, the Windows version and edition, the BIOS version strings through WMI, and a package
 * version from the registry. GetDrivers walks the present devices and reduces each hardware ID to
 * a vendor/device, USB or NTN signature with GetIntelHardwareSignature. For installed devices with
 * a signature, it builds a Driver for each compatible driver it enumerates, using
 * GetDriverInfoDetail for the INF path and IsDriver4Id to scan that INF. GetOperatingSystem and
 * GetBios cache their first result in instance fields, and GetOperatingSystemDc reuses the cached
 * OS to pick a matching download-center entry. Results also go to LoggingController as trace lines
 * and logged elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Management;
using System.Text.RegularExpressions;
using DSACore.Models;
using System.IO;
using System.Globalization;
using Driver = DSACore.Models.Driver;
using DSAUtility;

namespace DSACore
{
    public class SoftwareDetectionController
    {
        /// <summary>
        /// Created once with the class; the cache fields below live on this instance, so callers
        /// going through it share one cached OS and BIOS result.
        /// </summary>
        public static SoftwareDetectionController SharedInstance { get; } = new SoftwareDetectionController();

        /// <summary>
        /// SetupAPI and shell constants used by the calls below; GetDrivers combines the two DIGCF
        /// flags to list present devices of all classes.
        /// </summary>
        const int DIGCF_PRESENT = 0x00000002;
        const int DIGCF_ALLCLASSES = 0x00000004;
        const int SPDIT_COMPATDRIVER = 0x00000002;
        const int ERROR_NO_MORE_ITEMS = 259;
        const int SPDRP_HARDWAREID = (0x00000001);
        const int SPDRP_INSTALL_STATE = (0x00000022);
        const int OS_ANYSERVER = 29;

        /// <summary>
        /// Managed form of the SetupAPI device record; GetDrivers sets cbSize once and reuses the
        /// same instance for every device it enumerates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SetupDiGetClassDevs(IntPtr guid, IntPtr Enumerator, IntPtr hwndParent, int Flags);

        [DllImport("setupapi.dll")]
        static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int Supplies, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiEnumDriverInfo(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int DriverType, int MemberIndex, ref Driver.SP_DRVINFO_DATA DriverInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiBuildDriverInfoList(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int DriverType);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiDestroyDriverInfoList(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int DriverType);

        /// <summary>
        /// The two overloads share one entry point and differ only in the detail struct, so
        /// GetDriverInfoDetail can pass the 64-bit or 32-bit layout it picks at run time.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDriverInfoDetail(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref Driver.SP_DRVINFO_DATA DriverInfoData, ref Driver.SP_DRVINFO_DETAIL_DATA_X64 DriverInfoDetailData, int DriverInfoDetailDataSize, ref int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDriverInfoDetail(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref Driver.SP_DRVINFO_DATA DriverInfoData, ref Driver.SP_DRVINFO_DETAIL_DATA DriverInfoDetailData, int DriverInfoDetailDataSize, ref int RequiredSize);

        /// <summary>
        /// The IntPtr overload reads the hardware ID into the unmanaged buffer; the byte[] overload
        /// below reads the install-state value into a managed array.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int Property, ref uint PropertyRegDataType, IntPtr PropertyBuffer, int PropertyBufferSize, ref uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError= true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int Property, ref uint PropertyRegDataType, byte[] PropertyBuffer, int PropertyBufferSize, ref uint RequiredSize);

        /// <summary>
        /// Imported by ordinal from shlwapi; IsWindowsServer calls it with OS_ANYSERVER.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError = true)]
        static extern bool IsOS(int os);

        /// <summary>
        /// Returns a Driver for each compatible driver of each installed device whose hardware ID
        /// yields a signature; if the device walk throws, the outer catch only logs and the list
        /// gathered so far is still returned.
        /// </summary>
        public List<Driver> GetDrivers()
        {
            // Don't save session until we are done.
            LoggingController.AutoSaveSession = false;
            LoggingController.TraceInformation("Software Detection: Start device detection");
            uint requiredSize = 0;
            const int bufferSize = 512;
            uint dataType = 0;

            Driver.SP_DRVINFO_DATA DrvData;

            var DevInfo = new SP_DEVINFO_DATA();
            // SetupAPI expects cbSize to equal the marshaled struct size before enumeration.
            DevInfo.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            int DeviceIndex = 0;

            var DrvInfoList = new List<Driver>();

            // With no class GUID or enumerator and DIGCF_ALLCLASSES, the set holds present devices
            // of every class; the outer finally releases it.
            var deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, (DIGCF_PRESENT | DIGCF_ALLCLASSES));
            // One 512-byte unmanaged buffer is allocated once and reused for each device's
            // hardware ID; an ID that does not fit makes the property call fail, and that device
            // is logged and skipped.
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                // Walk through the device list
                while (SetupDiEnumDeviceInfo(deviceInfoSet, DeviceIndex, ref DevInfo))
                {
                    // DeviceIndex is advanced both on this early path and at the end of the loop
                    // body; without either, the same device would be fetched again forever.
                    if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref DevInfo, SPDRP_HARDWAREID, ref dataType, buffer, bufferSize, ref requiredSize))
                    {
                        LoggingController.TraceWarning($"Software Detection: Failed to read the hardware id of device {DeviceIndex}: {Marshal.GetLastWin32Error()}");
                        DeviceIndex++;
                        continue;
                    }
                    // PtrToStringAuto stops at the first null character, so only the first string
                    // of the hardware ID multi-string is kept.
                    string deviceHardwareId = Marshal.PtrToStringAuto(buffer);

                    List<string> strippedDeviceHardwareIds;
                    // strippedDeviceHardwareIds is empty exactly when no signature pattern
                    // matched; intelDeviceHardwareId is then the whole hardware ID, and the device
                    // is skipped below.
                    string intelDeviceHardwareId = GetIntelHardwareSignature(deviceHardwareId, out strippedDeviceHardwareIds);

                    if (strippedDeviceHardwareIds.Count > 0)
                    {
                        const int dataSize = 512;
                        var data = new byte[dataSize];

                        bool? isInstalled = null;
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref DevInfo, SPDRP_INSTALL_STATE, ref dataType, data, dataSize, ref requiredSize))
                        {
                            // An install state of 0 means installed; isInstalled stays null when
                            // the read fails, and both null and false skip the driver scan.
                            isInstalled = BitConverter.ToInt32(data, 0) == 0;
                        }
                        else
                        {
                            LoggingController.TraceWarning($"Software Detection: Failed to determine if hardware ({deviceHardwareId}) was installed: {Marshal.GetLastWin32Error()}");
                        }

                        if (isInstalled != null && isInstalled.Value)
                        {
                            try
                            {
                                // Builds the compatible-driver list for this one device; a failure
                                // becomes an exception carrying the Win32 error code, which the
                                // catch below logs, and the finally still destroys the list.
                                if (!SetupDiBuildDriverInfoList(deviceInfoSet, ref DevInfo, SPDIT_COMPATDRIVER))
                                {
                                    throw new Exception(Marshal.GetLastWin32Error().ToString());
                                }

                                DrvData = new Driver.SP_DRVINFO_DATA();
                                DrvData.cbSize = Marshal.SizeOf(typeof(Driver.SP_DRVINFO_DATA));
                                var idx = 0;

                                // Drivers are enumerated by index from 0 until
                                // SetupDiEnumDriverInfo returns false, with DrvData refilled in
                                // place on each call.
                                var found = SetupDiEnumDriverInfo(deviceInfoSet, ref DevInfo, SPDIT_COMPATDRIVER, idx, ref DrvData);
                                while (found)
                                {
                                    var d = new DSACore.Models.Driver { DriverData = DrvData, DeviceHardwareId = deviceHardwareId };
                                    d.Description = d.DriverData.Description;
                                    d.IntelDeviceHardwareId = intelDeviceHardwareId;
                                    //Convert FILETIME which uses 64-bits into a more usable dateTime format
                                    var convertedDate = (uint)DrvData.DriverDate.dwLowDateTime;
                                    // The low half goes through uint, so widening it to long
                                    // leaves its upper 32 bits zero and the OR takes those bits
                                    // only from dwHighDateTime; the result counts 100-ns ticks
                                    // since 1601 UTC.
                                    var dateTime = DateTime.FromFileTimeUtc(((long)DrvData.DriverDate.dwHighDateTime << 32) | convertedDate);
                                    d.DetectedDriverDate = dateTime;
                                    d.VersionString = GetDriverVersionString(DrvData.DriverVersion);

                                    LoggingController.TraceInformation($"Software Detection: Found driver {d.Description} (version: {d.VersionString}, date: {d.DetectedDriverDate.ToShortDateString()}) on this computer");

                                    // Fills the detail struct for the process bitness and sets
                                    // InfFile; a failure is only logged, and the 4ID check below
                                    // runs only when InfFile holds text.
                                    GetDriverInfoDetail(deviceInfoSet, ref DevInfo, ref DrvData, d);

                                    if (!string.IsNullOrWhiteSpace(d.InfFile))
                                    {
                                        // IsDriver4Id opens the INF file; if that throws, the
                                        // catch below ends this device's driver loop before the
                                        // current driver is added to the list.
                                        d.Is4Id = IsDriver4Id(d);
                                    }

                                    d.Manufacturer = DrvData.ProviderName;

                                    DrvInfoList.Add(d);

                                    // Only one of DriverDetails and DriverDetailsX64 is filled,
                                    // depending on process bitness, so ?? takes HardwareID and
                                    // SectionName from the filled one.
                                    var elementData = new Dictionary<string, object>
                                                    {
                                                        { "Description", d.DriverData.Description },
                                                        { "ProviderName", d.DriverData.ProviderName },
                                                        { "DeviceHardwareId", d.DeviceHardwareId },
                                                        { "IntelDeviceHardwareId", d.IntelDeviceHardwareId },
                                                        { "InfFileName", d.InfFile },
                                                        { "HardwareId", d.DriverDetails.HardwareID ?? d.DriverDetailsX64.HardwareID },
                                                        { "SectionName", d.DriverDetails.SectionName ?? d.DriverDetailsX64.SectionName },
                                                        { "DetectedDriverDate", d.DetectedDriverDate.ToString(CultureInfo.InvariantCulture) },
                                                        { "DetectedVersionString", d.VersionString },
                                                        { "Is4Id", d.Is4Id.ToString() }
                                                    };
                                    LoggingController.LogElement("Software/Drivers", "Driver", elementData);

                                    //Call SetupDiEnumDriverInfo again with idx+1 to get the next driver in the list
                                    idx++;
                                    found = SetupDiEnumDriverInfo(deviceInfoSet, ref DevInfo, SPDIT_COMPATDRIVER, idx, ref DrvData);
                                }
                            }
                            catch (Exception e)
                            {
                                LoggingController.TraceError($"Software Detection: Exception while reading the drivers of {deviceHardwareId}: {e}", false);
                            }
                            finally
                            {
                                // Runs after the build attempt, also after an exception, so each
                                // device's driver list is released before the walk moves on.
                                SetupDiDestroyDriverInfoList(deviceInfoSet, ref DevInfo, SPDIT_COMPATDRIVER);
                            }
                        }
                    }
                    DeviceIndex++;
                }
            }
            catch (Exception e)
            {
                LoggingController.TraceError($"Software Detection: Exception while executing GetDrivers method. Exception is: {e}", false);
            }
            finally
            {
                // Releases the device set and the hardware ID buffer even when the walk throws.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
                Marshal.FreeHGlobal(buffer);
            }

            LoggingController.TraceInformation("Software Detection: Stop device detection");

            // save session now that the session detection process is done.
            LoggingController.SaveSession();
            // Auto-save is switched back on only after the explicit save, pairing with the
            // switch-off at the start of the method.
            LoggingController.AutoSaveSession = true;

            return DrvInfoList;
        }

        /// <summary>
        /// Caches the first detection; later calls return it without logging again.
        /// </summary>
        Models.DetectedOperatingSystem _operatingSystem;
        public Models.DetectedOperatingSystem GetOperatingSystem()
        {
            if (_operatingSystem != null)
                return _operatingSystem;

            _operatingSystem = new Models.DetectedOperatingSystem();
            _operatingSystem.OsVersion = Environment.OSVersion;
            // Only major and minor are kept, e.g. a Version of 6.3.9600.0 gives "6.3";
            // GetOperatingSystemDc compares this form with download-center entries.
            _operatingSystem.CurrentOsVersion = _operatingSystem.OsVersion.Version.Major + "." + _operatingSystem.OsVersion.Version.Minor;
            _operatingSystem.IsWindowsServer = IsWindowsServer();
            _operatingSystem.Is64Bit = Environment.Is64BitOperatingSystem;

            LoggingController.TraceInformation("Detected current OS version: " + _operatingSystem.CurrentOsVersion);
            LoggingController.TraceInformation("Is the current OS a server version? " + _operatingSystem.IsWindowsServer);

            LoggingController.LogElement("Software/OS", "Version", _operatingSystem.CurrentOsVersion);
            LoggingController.LogElement("Software/OS", "IsWindowsServer", _operatingSystem.IsWindowsServer.ToString());
            LoggingController.LogElement("Software/OS", "Is64Bit", _operatingSystem.Is64Bit.ToString());

            return _operatingSystem;
        }

        /// <summary>
        /// Cached only when a match is found; a null result leaves it null, so the next call
        /// queries the download center again.
        /// </summary>
        Models.DownloadCenterOperatingSystem _operatingSystemDc;
        public Models.DownloadCenterOperatingSystem GetOperatingSystemDc()
        {
            if (_operatingSystemDc != null)
                return _operatingSystemDc;

            // CurrentOsVersion and IsWindowsServer come from the cached detection, so that
            // detection has to run first.
            if (_operatingSystem == null)
                GetOperatingSystem();

            // The first entry matching version, bitness and server flag wins; bitness is read from
            // Environment directly, the same value the cached Is64Bit holds.
            _operatingSystemDc = DownloadCenterController.GetOperatingSystems().FirstOrDefault(
                operatingSystem => operatingSystem.Version == _operatingSystem.CurrentOsVersion &&
                                   operatingSystem.Is64Bit == Environment.Is64BitOperatingSystem &&
                                   operatingSystem.IsServer == _operatingSystem.IsWindowsServer);

            return _operatingSystemDc;
        }

        /// <summary>
        /// _bios is assigned its defaults before the WMI query, so even a failed or partial query
        /// is cached and never retried.
        /// </summary>
        Models.Bios _bios;
        public Models.Bios GetBios()
        {
            if (_bios != null)
                return _bios;

            // Defaults that remain when the query fails or yields too few parts: empty Version,
            // "UNKNOWN" IntelVersion and no version strings.
            _bios = new Models.Bios { Version = "", IntelVersion = "UNKNOWN", BiosVersions = new string[0] };

            try
            {
                using (var query = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS"))
                using (var results = query.Get())
                {
                    // Only the first object with a BIOSVersion array is used; every branch below
                    // leaves the loop with break.
                    foreach (var biosObject in results)
                    {
                        if (biosObject["BIOSVersion"] != null)
                        {
                            _bios.BiosVersions = (string[])biosObject["BIOSVersion"];

                            if (_bios.BiosVersions.Length < 2)
                                break;

                            // Version is the second string of the array, and IntelVersion is its
                            // third dot-separated field when it has at least four, e.g. "A.B.C.D"
                            // gives "C"; with fewer fields IntelVersion stays "UNKNOWN".
                            _bios.Version = _bios.BiosVersions[1];
                            var split = _bios.Version.Split('.');

                            if (split.Length < 4)
                                break;

                            _bios.IntelVersion = split[2];
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggingController.TraceError($"Software Detection: Exception while executing GetBios method. Exception is: {e}", false);
            }

            LoggingController.TraceInformation($"Software Detection: IntelVerion {_bios.IntelVersion}");

            LoggingController.LogElement("Software/BIOS", "Version", _bios.Version);
            LoggingController.LogElement("Software/BIOS", "IntelVersion", _bios.IntelVersion);

            // Joins all strings as "a,b," and trims the last comma for one trace line, while each
            // string is also logged as its own BIOSPart element numbered from 0.
            var sb = new StringBuilder();
            for (int i = 0; i < _bios.BiosVersions.Length; i++)
            {
                sb.AppendFormat("{0},", _bios.BiosVersions[i]);
                LoggingController.LogElement("Software/BIOS", "BIOSPart" + i, _bios.BiosVersions[i]);
            }
            LoggingController.TraceInformation($"Software Detection: BIOSVersion {sb.ToString().TrimEnd(',')}");

            return _bios;
        }

        /// <summary>
        /// Asks shlwapi IsOS whether this is any server edition of Windows.
        /// </summary>
        static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }

        /// <summary>
        /// Fetches the driver's detail record into the struct layout that matches the process
        /// pointer size and stores it and its INF path on d; on failure the error is logged and the
        /// struct is stored as it stands.
        /// </summary>
        private static void GetDriverInfoDetail(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
                                                ref Driver.SP_DRVINFO_DATA drvData,
                                                DSACore.Models.Driver d)
        {
            const int bufferSize = 2048;
            int requiredSize = bufferSize;

            // IntPtr.Size is 8 in a 64-bit process, which takes the X64 layout; a 32-bit process,
            // even on 64-bit Windows, takes the other branch.
            if (IntPtr.Size == 8)
            {
                var detailData = new Driver.SP_DRVINFO_DETAIL_DATA_X64
                {
                    cbSize = 1584
                }; // size for 64-bit operating system

                if (!SetupDiGetDriverInfoDetail(deviceInfoSet, ref deviceInfoData, ref drvData, ref detailData,
                                                bufferSize, ref requiredSize))
                {
                    var err = Marshal.GetLastWin32Error();
                    LoggingController.TraceError($"Software Detection: Error getting detail data for {d.Description}: {err}", false);
                }
                d.DriverDetailsX64 = detailData;
                d.InfFile = detailData.InfFileName;
            }
            else
            {
                var detailData = new Driver.SP_DRVINFO_DETAIL_DATA
                {
                    cbSize = 1570
                }; // size for 32-bit operating system

                if (!SetupDiGetDriverInfoDetail(deviceInfoSet, ref deviceInfoData, ref drvData, ref detailData,
                                                bufferSize, ref requiredSize))
                {
                    var err = Marshal.GetLastWin32Error();
                    LoggingController.TraceError($"Software Detection: Error getting detail data for {d.Description}: {err}", false);
                }
                d.DriverDetails = detailData;
                d.InfFile = detailData.InfFileName;
            }
        }

        /// <summary>
        /// Returns the "version" value read from HKLM under Installer_Result_Key, cut to its first
        /// three parts, and falls back to InstalledVersion when the value is missing.
        /// </summary>
        public string GetProsetPackageVersion(DownloadRecord currentDownloadRecord)
        {
            string packageVersion = currentDownloadRecord.InstalledVersion;

            try
            {
                var keyPath = currentDownloadRecord.Installer_Result_Key;
                packageVersion = RegistryController.GetStringValue(Microsoft.Win32.RegistryHive.LocalMachine, keyPath, "version");

                if (packageVersion != null)
                {
                    // For some reason we get wireless driver versions with extra parts. Need to strip the extra parts of the version string to
                    // make the comparison with the version from the download center.
                    if (packageVersion.Split('.').Length > 3)
                    {
                        var dotIndex = packageVersion.IndexOf('.');
                        dotIndex = packageVersion.IndexOf('.', dotIndex + 1);
                        dotIndex = packageVersion.IndexOf('.', dotIndex + 1);

                        packageVersion = packageVersion.Substring(0, dotIndex);
                    }

                    LoggingController.TraceInformation($"Sofware Detection: Wireless driver version from {keyPath} is {packageVersion}");
                }
                else
                {
                    packageVersion = currentDownloadRecord.InstalledVersion;
                    LoggingController.TraceWarning($"Software Detection: Failed to get wireless driver version at {keyPath}");
                }
            }
            catch (Exception e)
            {
                // The value returned is whatever packageVersion held when the exception hit, which
                // is InstalledVersion if the registry read itself threw.
                LoggingController.TraceError($"Software Detection: Failed to get wireless driver version: {e}", false);
            }

            return packageVersion;
        }

        /// <summary>
        /// Fills matches with the PCI VEN/DEV, USB VID/PID and NTN patterns found and returns the
        /// USB value when present, else the first of PCI and NTN, else the input unchanged with
        /// matches empty. For example, "PCI\VEN_8086&amp;DEV_1502&amp;REV_04" returns
        /// "VEN_8086&amp;DEV_1502", and matches holds just that value.
        /// </summary>
        public string GetIntelHardwareSignature(string deviceSignature, out List<string> matches)
        {
            // Device ID (also called HardwareID) formatted, for example, as VEN_8086&DEV_1502.
                var pciMatch = Regex.Match(deviceSignature, "VEN_[0-9a-zA-Z]+&DEV_[0-9a-zA-Z]+");
                var usbMatch = Regex.Match(deviceSignature, "VID_[0-9a-zA-Z]+&PID_[0-9a-zA-Z]+");
                var ntnMatch = Regex.Match(deviceSignature, "NTN[0-9a-zA-Z]+");

            matches = new List<string>();

            // No pattern matched: the empty matches list is how GetDrivers knows to skip the
            // device.
            if (!pciMatch.Success && !usbMatch.Success && !ntnMatch.Success)
            {
                return deviceSignature;
            }

            if (pciMatch.Success)
            {
                    matches.Add(pciMatch.Value);
            }
            // When USB matches, the NTN check is skipped, so matches then holds at most the PCI
            // and USB values.
            if (usbMatch.Success)
            {
                    matches.Add(usbMatch.Value);
                    return usbMatch.Value;
            }
                if (ntnMatch.Success)
                {
                    matches.Add(ntnMatch.Value);
                }

            // Only PCI and NTN can be in the list here, and PCI was added first, so it wins over
            // NTN.
            return matches.First();
        }


        /// <summary>
        /// Detects wether the driver is a 4ID driver or not.
        /// A driver with the X4Id is similar to a SKU based driver where the Intel SW checks PCI device,
        /// Vendor, Device, Subsystem, Revision ID values and emulates Intel hardware
        /// </summary>
        private static bool IsDriver4Id(Driver driver)
        {
            // The INF path comes from GetDriverInfoDetail; the reader is opened before the try, so
            // a missing file throws here and the exception reaches the per-device catch in
            // GetDrivers.
            var infReader = new StreamReader(driver.InfFile);

            try
            {
                string infData = infReader.ReadToEnd();
                // Matches every whole line of the INF that contains the escaped signature; under
                // Multiline, ^ and $ anchor at each line.
                var hardwareIdLine = new Regex(@"^.*" + Regex.Escape(driver.IntelDeviceHardwareId) + @".*$",
                                        RegexOptions.Multiline);
                var matches = hardwareIdLine.Matches(infData);
                int numMatches = matches.Count;

                LoggingController.TraceInformation(
                    $"Software Detection: Found {numMatches} iterations of {driver.IntelDeviceHardwareId} in {driver.InfFile} for {driver.Description}");

                if (numMatches <= 0)
                    return false;

                for (var i = 0; i < numMatches; i++)
                {
                    // With Multiline, $ stops before \n, so lines of a CRLF file keep a trailing
                    // \r; TrimEnd with an empty char array strips trailing white space for the
                    // log.
                    LoggingController.TraceInformation(
                        $"Software Detection: Device ID match: {matches[i].Value.TrimEnd("".ToCharArray())}");
                    // A driver counts as 4ID if any matching line contains &SUBSYS after its first
                    // character; a line with only vendor and device IDs does not count.
                    if (matches[i].Value.IndexOf("&SUBSYS", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        LoggingController.TraceInformation(
                            $"Software Detection: Found '&SUBSYS'. Driver {driver.Description} is 4ID");

                        return true;
                    }
                }
                return false;
            }
            finally
            {
                // Closes the reader on every return path of the try.
                infReader.Close();
            }
        }

        static string GetDriverVersionString(Int64 driverVersion)
        {
            int v1 = (int)(driverVersion & 0xFFFF);
            int v2 = (int)((driverVersion >> 16) & 0xFFFF);
            int v3 = (int)((driverVersion >> 32) & 0xFFFF);
            int v4 = (int)(driverVersion >> 48);

            return $"{v4}.{v3}.{v2}.{v1}";
        }
    }
}
