/*
 * Tests device, OS, BIOS and package-version detection, the whole scan flow, and the masked
 * version comparison, all against what StandIns.Use sets up. The device list is found through the
 * DSA_DEVICE_LIST environment variable, which one test points at a list of its own and then
 * restores. The tests share process-wide state: environment variables, registry keys and the
 * static SettingsController values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSACore;
using DSACore.Models;
using Intel.DSADownloadCenter;
using Microsoft.Win32;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// Detection of this computer's devices (the setupapi stand-in's device list) and of their updates.
    /// </summary>
    public class DetectionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so StandIns.Use runs before every test.
        /// </summary>
        public DetectionTests()
        {
            StandIns.Use();
        }

        [Fact]
        public void SoftwareDetection()
        {
            var detection = new SoftwareDetectionController();

            // The battery is not Intel's and the Bluetooth device is not installed
            var drivers = detection.GetDrivers();
            // Ids come back in device-list order, cut down to the vendor and device pair.
            Assert.Equal(new[] { "VEN_8086&DEV_3E92", "VEN_8086&DEV_15BC" }, drivers.Select(d => d.IntelDeviceHardwareId));
            Assert.Equal("26.20.100.6911", drivers[0].VersionString);
            Assert.Equal(new DateTime(2019, 5, 10), drivers[0].DetectedDriverDate);
            Assert.Equal("Intel Corporation", drivers[0].Manufacturer);
            Assert.True(drivers[0].Is4Id);
            Assert.False(drivers[1].Is4Id);
            Assert.EndsWith("stubs/native/inf/e1d68x64.inf", drivers[1].InfFile);

            var os = detection.GetOperatingSystem();
            Assert.False(os.IsWindowsServer);
            Assert.True(os.Is64Bit);
            // Mono reports the Linux kernel, which the Download Center does not know
            Assert.Null(detection.GetOperatingSystemDc());

            // When no BIOS data can be read, the version is the string "UNKNOWN", not null.
            Assert.Equal("UNKNOWN", detection.GetBios().IntelVersion);

            // The key must exist before detection reads it, and the record below names the same
            // path.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intel\Network_Services\NCS2"))
            {
                key.SetValue("version", "23.5.2.1.5");
            }
            var record = new DownloadRecord("<Driver><File_Url>https://downloadmirror.intel.com/1/a.exe</File_Url><Installer_Result_Key>SOFTWARE\\Intel\\Network_Services\\NCS2</Installer_Result_Key></Driver>");
            // Only the first three parts of "23.5.2.1.5" are returned.
            Assert.Equal("23.5.2", detection.GetProsetPackageVersion(record));
        }

        [Fact]
        public void ADeviceThatCantBeReadIsLeftOut()
        {
            // A device whose INF file is missing and one whose hardware ids overflow the 512-byte buffer, before a readable one
            var directory = Path.Combine(StandIns.Run, "tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Kept so the finally block can put the default list back for later tests.
            var deviceList = Environment.GetEnvironmentVariable("DSA_DEVICE_LIST");
            // The readable INF is copied next to the new list, because the list names it by its
            // bare file name.
            File.Copy(Path.Combine(Path.GetDirectoryName(deviceList), "inf", "e1d68x64.inf"), Path.Combine(directory, "e1d68x64.inf"));
            // The first id has 21 characters and each of the 13 copies adds 38, giving 515
            // characters, which is past 512.
            var longIds = @"PCI\VEN_8086&DEV_1111" + string.Concat(Enumerable.Repeat(@";PCI\VEN_8086&DEV_1111&SUBSYS_00000000", 13));
            // Columns are tab-separated; the third holds the description that the assertion below
            // reads back.
            File.WriteAllLines(Path.Combine(directory, "devices.txt"), new[]
            {
                "PCI\\VEN_8086&DEV_2222\t0\tNo INF\tIntel\t1.0.0.0\t2019-01-01\tmissing.inf",
                longIds + "\t0\tLong ids\tIntel\t1.0.0.0\t2019-01-01\te1d68x64.inf",
                "PCI\\VEN_8086&DEV_15BC\t0\tLAN\tIntel\t12.18.9.7\t2019-03-20\te1d68x64.inf"
            });
            Environment.SetEnvironmentVariable("DSA_DEVICE_LIST", Path.Combine(directory, "devices.txt"));
            try
            {
                var drivers = new SoftwareDetectionController().GetDrivers();
                // Neither unreadable device throws. Both are dropped and the LAN device still
                // comes through.
                Assert.Equal(new[] { "LAN" }, drivers.Select(d => d.Description));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DSA_DEVICE_LIST", deviceList);
            }
        }

        [Fact]
        public void AutoDetectDriversFindsTheUpdatesOfTheDetectedDevices()
        {
            // The scan asks for French text, which the Details check below relies on.
            var result = new DetectionFlowController().AutoDetectDrivers(UserLanguage.Fr);

            Assert.Equal(88, result.IntelMotherboard.Id);
            Assert.Equal("DZ77GA-70K", result.IntelMotherboard.Model);
            var graphics = result.AvailableUpdates.Single(u => u.RecordId == 28000);
            Assert.True(graphics.IsSelectedForDownload);
            Assert.Equal("Intel(R) UHD Graphics 630", graphics.DeviceName);
            // Both versions go through the X.X.O.O display mask, which shows the first two parts
            // as "x".
            Assert.Equal("x.x.100.6911", graphics.DisplayInstalledVersion);
            Assert.Equal("x.x.100.7000", graphics.DisplayVersion);
            Assert.StartsWith("Pilote graphique", graphics.Details);
            // The command line comes from the board's catalog record, not from the device list.
            Assert.Equal("-s -overwrite", graphics.CommandParameters);
            Assert.Equal("https://downloadmirror.intel.com/28000/gfx_win_100.7000.exe", graphics.DownloadUrl);
            // 32 characters is the length of a 128-bit digest written in hex.
            Assert.Equal(32, graphics.FileHash.Length);

            Assert.False(result.AvailableUpdates.Single(u => u.RecordId == 28100).IsSelectedForDownload);
            var bios = result.AvailableUpdates.Single(u => u.RecordId == 28200);
            Assert.Equal(ManifestTypes.ComponentType.BIOS, bios.ComponentType);
            Assert.False(bios.IsSelectedForDownload);

            // The count of 1 matches the single update selected above.
            Assert.Equal(1, SettingsController.NumberUpdatesAvailable);
            Assert.True(SettingsController.AutoCheckScanUserInitiated);
            // This scan marks itself as user-started and stamps the last scan time in UTC.
            Assert.True(DateTime.UtcNow - SettingsController.AutoCheckScanLastScan < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void VersionsAreComparedThroughTheDetectionMask()
        {
            // Only the O parts of the mask count
            Assert.True(DetectionFlowController.IsNewerVersion("26.20.100.7000", "27.21.100.6911", "X.X.O.O"));
            Assert.False(DetectionFlowController.IsNewerVersion("27.21.100.6911", "26.20.100.7000", "X.X.O.O"));
            // Equal versions are not newer.
            Assert.False(DetectionFlowController.IsNewerVersion("26.20.100.7000", "26.20.100.7000", null));
            // Parts are compared as numbers and the part counts may differ: 10 > 9 decides before
            // any fourth part is reached.
            Assert.True(DetectionFlowController.IsNewerVersion("12.18.10", "12.18.9.7", null));
            // Leading zeros don't matter, because 100 > 99.
            Assert.True(DetectionFlowController.IsNewerVersion("0100", "0099", null));
            // What can't be read is no update
            Assert.False(DetectionFlowController.IsNewerVersion("0099", "UNKNOWN", null));
            // A three-part version can't fill a four-part mask, so there is no masked form and the
            // result is false.
            Assert.False(DetectionFlowController.IsNewerVersion("26.20.100", "26.20.100.1", "X.X.O.O"));
        }
    }
}
