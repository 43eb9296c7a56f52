/*
 * Tests the two catalog clients against the sample catalog that StandIns.Use sets up. The static
 * DSACore client, aliased as CoreDownloadCenter, covers boards, product lines, OS lists, board and
 * component records, and the latest app version. The instance controllers cover products, filtered
 * downloads, hash-checked manifests and lookups by record id. The OS lists are cached in private
 * static fields that all tests share, so one test clears them by reflection to force a fresh read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Intel.DSADownloadCenter;
using Xunit;
using CoreDownloadCenter = DSACore.DownloadCenterController;

namespace DSA.Tests
{
    /// <summary>
    /// Both Download Center clients against the Download Center stand-in and its sample catalog.
    /// </summary>
    public class DownloadCenterStandInTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so StandIns.Use runs before every test.
        /// </summary>
        public DownloadCenterStandInTests()
        {
            StandIns.Use();
        }

        [Fact]
        public void IduuApi()
        {
            var board = CoreDownloadCenter.GetIntelMotherboardDetails("DZ77GA-70K");
            Assert.Equal(88, board.Id);
            Assert.Equal("Intel® Desktop Board DZ77GA-70K", board.Name);
            // An unknown model gives a board with Id 0 rather than null.
            Assert.Equal(0, CoreDownloadCenter.GetIntelMotherboardDetails("NOBOARD").Id);

            var group = CoreDownloadCenter.GetProductLines().Single();
            Assert.Equal("Intel® Desktop Boards", group.Name);
            var boards = CoreDownloadCenter.GetMotherboards(group.Id);
            Assert.True(boards.Single().IsIntel);

            // GetOsDetails is keyed by OS id.
            Assert.True(CoreDownloadCenter.GetOsDetails()[88002].Is64Bit);
            Assert.True(CoreDownloadCenter.GetOperatingSystems().Single(o => o.Id == 95957).IsServer);

            var boardRecords = CoreDownloadCenter.GetSupportedDriversAndOperatingSystems(88);
            Assert.Equal(3, boardRecords.Count);
            // A record's signatures come joined by '|' in one string.
            Assert.Equal("VEN_8086&DEV_3E92|VEN_8086&DEV_3E91", boardRecords[0].HardwareSignature);
            Assert.Equal("-s -overwrite", boardRecords[0].Installer_Cmd_Line);

            // One record a signature, for the components of an OS: graphics (2) and LAN, not the BIOS
            var components = CoreDownloadCenter.GetSupportedDriversForIntelComponents(88002);
            // Records are split one per signature, so the graphics record with two signatures
            // appears twice.
            Assert.Equal(new[] { "VEN_8086&DEV_3E92", "VEN_8086&DEV_3E91", "VEN_8086&DEV_15BC" }, components.Select(c => c.HardwareSignature));
            // An OS with no components yields an empty list, not null.
            Assert.Empty(CoreDownloadCenter.GetSupportedDriversForIntelComponents(42656));

            var latest = CoreDownloadCenter.GetLatestIduuDetails();
            // VersionNumber is a System.Version built from all four parts.
            Assert.Equal(new Version(19, 9, 0, 0), latest.VersionNumber);
            Assert.Equal("https://downloadmirror.intel.com/dsa/Intel-Driver-and-Support-Assistant-Installer.exe", latest.DownloadUrl);
            Assert.True(CoreDownloadCenter.IsApiAvailable());
        }

        [Fact]
        public void TheOperatingSystemsAreReadAgainAfterAFailedDownload()
        {
            foreach (var cache in new[] { "_osById", "_osList" })
            {
                // Setting both fields to null forces the next call to fetch the lists again.
                typeof(CoreDownloadCenter).GetField(cache, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            var proxy = WebRequest.DefaultWebProxy;
            // Nothing listens there: the Download Center is out of reach
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true);
            try
            {
                // The call must throw WebException itself, because Assert.Throws fails on a
                // subclass.
                Assert.Throws<WebException>(() => CoreDownloadCenter.GetOsDetails());
            }
            finally
            {
                // Restored in finally so that a failed assertion can't leave later tests unable to
                // connect.
                WebRequest.DefaultWebProxy = proxy;
            }
            // The failed fetch left no cache behind, so with the proxy restored the lists are read
            // again and the call succeeds.
            Assert.True(CoreDownloadCenter.GetOsDetails()[88002].Is64Bit);
        }

        [Fact]
        public void DownloadCenterApi()
        {
            var controller = new DownloadCenterController();
            List<string> messages;
            Assert.Equal(88, controller.GetProductFromModel("DZ77GA-70K", "en", out messages).ProductId);
            Assert.Null(controller.GetProductFromModel("NOBOARD", "en", out messages));
            // An unknown model gives null and a single message.
            Assert.StartsWith("The Download Center API call failed.", messages.Single());
            Assert.Null(controller.GetProductFromModel(" ", "en", out messages));
            // A blank alias is refused with its own message.
            Assert.Equal("No product alias was given.", messages.Single());

            // The arguments are OS id, product id and language. All three records of product 88
            // come back in id order.
            var records = controller.GetDownloads(88002, 88, "fr", out messages);
            Assert.Equal(new[] { 28000, 28100, 28200 }, records.Select(r => r.RecordId));
            Assert.StartsWith("Pilote graphique", records[0].Details);
            // Record 28100 keeps its English details even though French was asked for.
            Assert.Equal("Ethernet driver for Intel® Ethernet connections.", records[1].Details);
            // With no product only the OS filter applies, and 28100 drops out for OS 88001.
            Assert.Equal(new[] { 28000, 28200 }, controller.GetDownloads(88001, null, "en", out messages).Select(r => r.RecordId));
            Assert.Empty(controller.GetDownloads(42656, null, "en", out messages));
            // With neither filter set, all three records come back.
            Assert.Equal(3, controller.GetDownloads(null, null, "en", out messages).Count);

            var manifestFile = records[0].Files.Single(f => f.FileType == DownloadCenterTypes.FileType.DSAManifest);
            // The manifest is fetched from its file URL and checked against the file's hash.
            var manifest = controller.GetManifest(manifestFile, out messages);
            Assert.Equal(28000, manifest.RecordId);
            Assert.Equal("VEN_8086&DEV_3E92", manifest.Components.Single().HardwareSignatures[0]);

            manifestFile.Hash = "0123456789abcdef0123456789abcdef";
            // Any other hash makes GetManifest return null with one mismatch message naming the
            // file.
            Assert.Null(controller.GetManifest(manifestFile, out messages));
            Assert.Equal("File gfx_win_100.7000.xml hash does not match", messages.Single());
            // An installer file is not read as a manifest, so the result is null.
            Assert.Null(controller.GetManifest(records[0].Files.Single(f => f.FileType == DownloadCenterTypes.FileType.Download), out messages));

            var admin = new DownloadCenterAdminController();
            var record = admin.GetDownloadCenterRecord(28100, out messages);
            Assert.Equal("12.18.9.7", record.Version);
            // An id the catalog doesn't hold gives null.
            Assert.Null(admin.GetDownloadCenterRecord(1, out messages));
            // This GetManifest takes the URL directly and is given no hash.
            var adminManifest = admin.GetManifest(new Uri(record.Files.Single(f => f.FileType == DownloadCenterTypes.FileType.DSAManifest).Url), out messages);
            Assert.Equal(ManifestTypes.ComponentType.LAN, adminManifest.Components.Single().Type);
        }
    }
}
