/*
 * Talks to the service's WCF endpoint through the helper's DsaClient proxy, as the helper itself
 * does. The aliases pick the enum types from the helper assembly, since those are what the proxy's
 * methods take. Settings reads and writes settings, checks that a refused change raises a
 * FaultException and keeps the old value, and then sets values back. ScanVersionAndInstallDetails
 * starts a session over REST, points its downloads at a fresh folder over WCF and compares the
 * install detail with the file that arrives.
 */
extern alias helper;
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json.Linq;
using Xunit;
using AutoCheckScanFrequency = helper::DSACore.AutoCheckScanFrequency;
using LanguageSetting = helper::DSACore.LanguageSetting;

namespace DSA.Tests
{
    /// <summary>
    /// The WCF service Dsa, through the helper's own DsaClient proxy.
    /// </summary>
    public class WcfTests
    {
        [Fact]
        public void Settings()
        {
            using (var client = StandIns.Wcf())
            {
                var logDirectory = client.GetStringSetting("LogDirectory");
                Assert.Equal(Path.GetDirectoryName(StandIns.ServiceLogPath), logDirectory);
                Assert.Equal(StandIns.Downloads, client.GetStringSetting("DownloadDirectory"));
                // An unknown setting name reads as null instead of faulting.
                Assert.Null(client.GetStringSetting("Other"));
                // SettingsController's ACL check, which Mono can't answer, refuses the change: the caller is told and the old value stays
                Assert.Throws<FaultException>(() => client.SetStringSetting("LogDirectory", StandIns.Run));
                Assert.Equal(logDirectory, client.GetStringSetting("LogDirectory"));

                // 2 is accepted and 9 is refused, so 2 stays; the value is then left at 3.
                client.SetIntSetting("ConcurrentDownloads", 2);
                Assert.Equal(2, client.GetIntSetting("ConcurrentDownloads"));
                Assert.Throws<FaultException>(() => client.SetIntSetting("ConcurrentDownloads", 9));
                Assert.Equal(2, client.GetIntSetting("ConcurrentDownloads"));
                client.SetIntSetting("ConcurrentDownloads", 3);
                Assert.Null(client.GetIntSetting("Other"));

                // Frequency and language are each set, read back, and then left at another value
                // for the rest of the suite.
                client.SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency.Monthly);
                Assert.Equal(AutoCheckScanFrequency.Monthly, client.GetAutoCheckScanFrequencySetting());
                client.SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency.Weekly);

                client.SetLanguageSetting(LanguageSetting.PtBr);
                Assert.Equal(LanguageSetting.PtBr, client.GetLanguageSetting());
                client.SetLanguageSetting(LanguageSetting.SystemDefault);
                Assert.Equal(LanguageSetting.SystemDefault, client.GetLanguageSetting());

                // SystemDefault maps fr-CA to fr-FR and an unknown culture to en-US, while an
                // explicit setting ignores the culture passed in.
                Assert.Equal("fr-FR", client.GetCultureFromLanguageSetting(LanguageSetting.SystemDefault, "fr-CA"));
                Assert.Equal("en-US", client.GetCultureFromLanguageSetting(LanguageSetting.SystemDefault, "xx-YY"));
                Assert.Equal("zh-TW", client.GetCultureFromLanguageSetting(LanguageSetting.ZhTw, "en-US"));
            }
        }

        [Fact]
        public void ScanVersionAndInstallDetails()
        {
            var (_, body) = StandIns.Rest("GET", "1/detect/getapplicabledownloadrecords?language=en&country=us");
            // The REST session id arrives as a JSON string, but the WCF calls take it as a ulong.
            var session = ulong.Parse((string)JObject.Parse(body)["sessionId"]);
            var root = Path.Combine(StandIns.Run, "tests", Guid.NewGuid().ToString("N"));
            using (var client = StandIns.Wcf())
            {
                var scan = client.GetLastScanDetails();
                // The detection just run counts as a user-initiated scan, with one available
                // update and a recent timestamp.
                Assert.Equal(1, scan.AvailableUpdates);
                Assert.True(scan.UserInitiatedScan);
                Assert.True(DateTime.UtcNow - new DateTime(scan.Ticks) < TimeSpan.FromMinutes(5));

                // The service's version is older than the published 19.9.
                Assert.False(client.IsLatestDsa());
                Assert.Equal(new Version(19, 9, 0, 0), client.GetVersionDetails().VersionNumber);

                // Does over WCF what the helper's resolve step does, so the download POST is
                // accepted at once.
                client.SetSessionDownloadDirectory(session, root);
                Assert.Equal(200, StandIns.Rest("POST", "1/download", $"{{\"sessionId\":{session},\"ids\":[28000]}}").Status);
                var detail = client.GetInstallDetail(session, 28000);
                // The install detail places the file two folders below the chosen root.
                Assert.Equal(Path.Combine(root, "Intel Driver and Support Assistant", "DZ77GA-70K"), detail.DownloadDirectory);
                Assert.Equal("gfx_win_100.7000.exe", detail.FileName);
                Assert.Equal("-s -overwrite", detail.CommandParameters);
                // The file is complete once its length equals FileSize; only then is its hash
                // computed with DownloadCenterRecordController's own routine.
                Assert.True(StandIns.WaitFor(() => File.Exists(Path.Combine(detail.DownloadDirectory, detail.FileName)) &&
                                                   new FileInfo(Path.Combine(detail.DownloadDirectory, detail.FileName)).Length == detail.FileSize));
                Assert.Equal(detail.FileHash, new Intel.DSADownloadCenter.DownloadCenterRecordController().CalculateFileHash(Path.Combine(detail.DownloadDirectory, detail.FileName)));

                // An unknown id or an unknown session yields null rather than a fault.
                Assert.Null(client.GetInstallDetail(session, 1));
                Assert.Null(client.GetInstallDetail(1, 28000));
            }
        }
    }
}
