/*
 * Calls SelfUpdateController in process. It sets the static SettingsController.DsaVersion first
 * below and then at the published version before each update check. It then downloads and installs
 * the latest installer into a fresh folder. The constructor's StandIns.Use routes these in-process
 * requests through the proxy and sets up logging.
 */
using System;
using System.IO;
using DSACore;
using DSACore.WcfModels;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// Self-update against the stand-in's IDUU_Version.xml, which publishes 19.9.0.0.
    /// </summary>
    public class SelfUpdateTests
    {
        public SelfUpdateTests()
        {
            StandIns.Use();
        }

        [Fact]
        public void SelfUpdateChecksDownloadsAndInstalls()
        {
            var controller = new SelfUpdateController();
            DsaVersionDetails latest;
            // 19.8 is below the published 19.9, so IsLatestDsa is false; an equal version counts
            // as latest.
            SettingsController.DsaVersion = new Version(19, 8, 0, 0);
            Assert.False(controller.IsLatestDsa(out latest));
            Assert.Equal(new Version(19, 9, 0, 0), latest.VersionNumber);
            SettingsController.DsaVersion = new Version(19, 9, 0, 0);
            Assert.True(controller.IsLatestDsa(out latest));
            Assert.Equal(latest.DownloadUrl, controller.GetVersionDetails().DownloadUrl);

            // The download directory is the Downloads folder that shell32 reports
            Assert.Equal(StandIns.Downloads, SettingsController.GetDownloadDirectory());
            // A new folder for each run keeps the installer log free of lines from earlier runs.
            var folder = Path.Combine(StandIns.Run, "tests", Guid.NewGuid().ToString("N"));
            Assert.True(controller.DownloadLatestIduu(latest.DownloadUrl, folder));
            Assert.True(controller.InstallNewIduu(latest.DownloadUrl, folder));
            Assert.Contains("Intel-Driver-and-Support-Assistant-Installer.exe /norestart /s /v /qn /min",
                File.ReadAllText(Path.Combine(folder, "installer.log")));
            // A URL on another host returns false instead of throwing.
            Assert.False(controller.DownloadLatestIduu("https://downloads.example.org/dsa.exe", folder));
        }
    }
}
