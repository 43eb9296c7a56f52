/*
 * Checks three things with no set-up: core models parsed from catalog XML, hardware-id extraction
 * by the shared detection instance, and the URL checks of both security helpers.
 */
using System;
using System.Collections.Generic;
using DSACore;
using DSACore.Models;
using Xunit;

namespace DSA.Tests
{
    public class CoreModelTests
    {
        /// <summary>
        /// A catalog entry with two languages, two signatures and two OS ids. The ampersands are
        /// escaped as &amp;amp; in the XML and come back as a plain '&amp;' in HardwareSignatures.
        /// </summary>
        private const string DriverXml = @"<Driver>
  <File_Url>https://downloadmirror.intel.com/28000/gfx.exe</File_Url>
  <Languages>
    <Language><Language_Code>en</Language_Code><Driver_Name>Graphics Driver</Driver_Name><Driver_Details>Latest graphics</Driver_Details></Language>
    <Language><Language_Code>fr</Language_Code><Driver_Name>Pilote graphique</Driver_Name><Driver_Details>Dernier pilote</Driver_Details></Language>
  </Languages>
  <HardwareSignatures><Signature>VEN_8086&amp;DEV_3E92</Signature><Signature>VEN_8086&amp;DEV_3E91</Signature></HardwareSignatures>
  <IsComponent>true</IsComponent><Status>Latest</Status><Release_Date>2019-06-01</Release_Date>
  <Version>26.20.100.7000</Version><File_Name>gfx.exe</File_Name><File_Size>1234</File_Size>
  <Installer_Reboot_Flag>deferred</Installer_Reboot_Flag><Installer_Cmd_Line>-s</Installer_Cmd_Line>
  <OSes><OS>88001</OS><OS>88002</OS></OSes><Type>Driver</Type>
</Driver>";

        [Fact]
        public void DownloadRecordParsesLanguagesSignaturesAndOses()
        {
            // The preferred language is set after construction. Name and ShortDescription follow
            // it on each read, as the later switch to "de" shows.
            var record = new DownloadRecord(DriverXml) { PreferedLanguage = "fr" };

            // The record id is the file URL itself, not a number.
            Assert.Equal("https://downloadmirror.intel.com/28000/gfx.exe", record.Id);
            Assert.Equal("Pilote graphique", record.Name);
            Assert.Equal(new List<string> { "VEN_8086&DEV_3E92", "VEN_8086&DEV_3E91" }, record.HardwareSignatures);
            Assert.Equal(new List<int> { 88001, 88002 }, record.SupportedOsIds);
            Assert.True(record.IntelComponent);
            // IsCurrent is read from the Status element, here "Latest".
            Assert.True(record.IsCurrent);
            Assert.Equal(1234, record.ExpectedFileSize);
            Assert.Equal(new DateTime(2019, 6, 1), record.Release_Date);
            // The lowercase text "deferred" maps to the Deferred member.
            Assert.Equal(DownloadRecord.RebootFlag.Deferred, record.InstallRebootFlag);
            Assert.Equal("26.20.100.7000", record.DetectionInfo.AvailablePackageVersion);

            // A language without text falls back to English
            record.PreferedLanguage = "de";
            Assert.Equal("Graphics Driver", record.Name);
            Assert.Equal("Latest graphics", record.ShortDescription);
        }

        [Fact]
        public void IntelHardwareSignature()
        {
            // SharedInstance is a single object used by all callers, so no device list is needed
            // for this string-only check.
            var detection = SoftwareDetectionController.SharedInstance;
            List<string> matches;

            // Only the VEN_&DEV_ pair is kept, SUBSYS and REV are dropped, and one match is
            // reported.
            Assert.Equal("VEN_8086&DEV_3E92", detection.GetIntelHardwareSignature(@"PCI\VEN_8086&DEV_3E92&SUBSYS_86941043&REV_00", out matches));
            Assert.Single(matches);

            // a USB id wins over the PCI one
            Assert.Equal("VID_8087&PID_0029", detection.GetIntelHardwareSignature(@"USB\VID_8087&PID_0029&REV_0001 VEN_8086&DEV_1", out matches));
            // The PCI id still counts as a match, so two are returned.
            Assert.Equal(2, matches.Count);

            // When no id is found, the input comes back unchanged and the match list is empty, not
            // null.
            Assert.Equal(@"ACPI\PNP0C0A", detection.GetIntelHardwareSignature(@"ACPI\PNP0C0A", out matches));
            Assert.Empty(matches);
        }

        [Fact]
        public void SecurityControllerAcceptsOnlyIntelHttps()
        {
            Assert.True(SecurityController.ValidateUri(new Uri("https://downloadcenter.intel.com/x")));
            // Plain http is refused even on a host that passes over https.
            Assert.False(SecurityController.ValidateUri(new Uri("http://downloadcenter.intel.com/x")));
            // A host that only begins with an accepted name but ends in another domain is refused.
            Assert.False(SecurityController.ValidateUri(new Uri("https://intel.com.example.org/x")));
            Assert.True(SecurityController.VerifyDownloadUrl("https://downloadmirror.intel.com/a.exe"));
            // VerifyDownloadUrl is narrower than ValidateUri: this https host, accepted above, is
            // refused for downloads.
            Assert.False(SecurityController.VerifyDownloadUrl("https://downloadcenter.intel.com/a.exe"));
            // A string that can't be parsed gives false rather than an exception.
            Assert.False(SecurityController.VerifyDownloadUrl("not a url"));
            // DSAUtility has its own SecurityController, checked here against another host of the
            // same domain.
            Assert.True(DSAUtility.SecurityController.ValidateUri(new Uri("https://www.intel.com/")));
        }
    }
}
