/*
 * Parses catalog records, products and update manifests from XML nodes, adding each problem as
 * text to a list the caller passes in and returning null when an entry can't be used. Manifests
 * are also written back to XML, so one test reads back what it wrote and another writes a manifest
 * that reading refuses. Further tests check version masks, OS names and the file and XML hashes.
 * Every input is built in memory or in a temporary file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Intel.DSADownloadCenter;
using Xunit;

namespace DSA.Tests
{
    public class DownloadCenterLibraryTests
    {
        /// <summary>
        /// Two files for one OS: an installer with type 1, a hash and a size, and a manifest with
        /// type 4 and neither.
        /// </summary>
        private const string RecordXml = @"<Record>
  <RecordId>28000</RecordId><Name>Intel Graphics Driver</Name><Version>26.20.100.7000</Version>
  <ReleaseDate>2019-06-01</ReleaseDate><FileDate>2019-05-30</FileDate><Details>Graphics driver</Details>
  <Files>
    <File><Name>gfx.exe</Name><TypeId>1</TypeId><Url>https://downloadmirror.intel.com/28000/gfx.exe</Url><MD5>abc</MD5><Size>1234</Size><LanguageCode>eng</LanguageCode><OSes><OS>88002</OS></OSes></File>
    <File><Name>gfx.xml</Name><TypeId>4</TypeId><Url>https://downloadmirror.intel.com/28000/gfx.xml</Url><LanguageCode>eng</LanguageCode><OSes><OS>88002</OS></OSes></File>
  </Files>
</Record>";

        /// <summary>
        /// Returns the root element, which is the node the Read...FromXml methods take.
        /// </summary>
        private static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void ReadsRecordAndProductFromXml()
        {
            var messages = new List<string>();
            var record = new DownloadCenterRecordController().ReadDownloadCenterRecordFromXml(Node(RecordXml), messages);

            Assert.Equal(28000, record.RecordId);
            Assert.Equal("26.20.100.7000", record.Version);
            // Both files are kept even though they draw warnings.
            Assert.Equal(2, record.Files.Count);
            // Type id 4 maps to DSAManifest.
            Assert.Equal(DownloadCenterTypes.FileType.DSAManifest, record.Files[1].FileType);
            Assert.Equal(1234, record.Files[0].Size);
            // OS id 88002 maps to Windows10_64bit.
            Assert.Equal(DownloadCenterTypes.OperatingSystem.Windows10_64bit, record.Files[0].OSes.Single());
            // Two files for the same OS are reported, and the manifest has no hash nor size.
            Assert.Contains(messages, m => m.Contains("gfx.exe, gfx.xml"));
            // The warnings don't make the record null; exactly three are collected.
            Assert.Equal(3, messages.Count);

            var product = new DownloadCenterProductController().ReadDownloadCenterProductFromXml(
                Node("<Product><ProductId>88</ProductId><ProductName>Board DZ77</ProductName><Model>DZ77GA-70K</Model></Product>"), messages);
            Assert.Equal(88, product.ProductId);
            Assert.Equal("DZ77GA-70K", product.Model);
        }

        [Fact]
        public void BrokenRecordIsRefusedWithItsMessages()
        {
            var messages = new List<string>();
            // The id is not a number, the release date doesn't parse, and the only file has the
            // unknown type 99 and no URL.
            var record = new DownloadCenterRecordController().ReadDownloadCenterRecordFromXml(
                Node("<Record><RecordId>x</RecordId><Name>n</Name><Version>1</Version><ReleaseDate>bad</ReleaseDate><FileDate>2019-01-01</FileDate><Files><File><Name>a.exe</Name><TypeId>99</TypeId></File></Files></Record>"), messages);

            // Reading goes on past the first fault, so every message below is collected before
            // null is returned.
            Assert.Null(record);
            Assert.Contains("The record has no valid id.", messages);
            Assert.Contains("The record has no valid release date.", messages);
            Assert.Contains("The file has no valid type.", messages);
            Assert.Contains("The file has no URL.", messages);
            // Once its only file is refused, the record has no valid files left.
            Assert.Contains("The record has no valid files.", messages);

            // A null node yields null rather than an exception.
            Assert.Null(new DownloadCenterProductController().ReadDownloadCenterProductFromXml(null, messages));
        }

        /// <summary>
        /// Built fresh on each call, so a test can change one copy and still compare it against a
        /// new one.
        /// </summary>
        private static Manifest SampleManifest()
        {
            var manifest = new Manifest
            {
                RecordId = 28000,
                CommandParameters = "-s -overwrite",
                Reboot = ManifestTypes.RebootType.Deferred,
                OnlyForIntelSystems = true,
                CreatedByUser = "tester",
                CreatedByTool = "DSA.Tests",
                CreatedByToolVersion = "1.0",
                CreatedDate = new System.DateTime(2019, 6, 1, 12, 0, 0, System.DateTimeKind.Utc)
            };
            // The lists are filled without being assigned, so Manifest and ManifestComponent
            // create them themselves.
            manifest.ExcludedFiles.Add("readme.txt");
            var component = new ManifestComponent
            {
                Type = ManifestTypes.ComponentType.Graphics,
                Version = "26.20.100.7000",
                FileDate = new System.DateTime(2019, 5, 30),
                VersionDetectionType = ManifestTypes.DetectionType.Default,
                ReleaseDateDetectionType = ManifestTypes.DetectionType.Default,
                VersionDisplayMask = "X.X.O.O",
                VersionDetectionMask = "X.X.O.O",
                Overwrite4Id = false
            };
            component.HardwareSignatures.Add("VEN_8086&DEV_3E92");
            component.OsOverrides.Add(DownloadCenterTypes.OperatingSystem.Windows10_64bit);
            manifest.Components.Add(component);
            return manifest;
        }

        [Fact]
        public void ManifestWrittenReadsBackEqual()
        {
            var controller = new ManifestController();
            var doc = new XmlDocument();
            // ToMemoryStream writes the manifest under a root element, and the reader takes that
            // root's first child.
            doc.Load(SampleManifest().ToMemoryStream());

            var messages = new List<string>();
            // Read back on a thread whose culture puts the day first
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // fr-FR writes dates day first, so a reader that parsed with the current culture would
            // misread or refuse them.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            var read = controller.ReadDSAManifestFromXml(doc.DocumentElement.FirstChild, messages);
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;

            // No messages means no field drew a warning.
            Assert.Empty(messages);
            var expected = SampleManifest();
            Assert.Equal(expected.RecordId, read.RecordId);
            Assert.Equal(expected.CommandParameters, read.CommandParameters);
            Assert.Equal(expected.Reboot, read.Reboot);
            Assert.True(read.OnlyForIntelSystems);
            // The date may come back in local time, so it is turned to UTC before comparing.
            Assert.Equal(expected.CreatedDate, read.CreatedDate.Value.ToUniversalTime());
            Assert.Equal(expected.CreatedByTool, read.CreatedByTool);
            Assert.Equal(expected.ExcludedFiles, read.ExcludedFiles);
            var component = read.Components.Single();
            Assert.Equal(ManifestTypes.ComponentType.Graphics, component.Type);
            Assert.Equal("26.20.100.7000", component.Version);
            Assert.Equal(new System.DateTime(2019, 5, 30), component.FileDate);
            Assert.Equal(expected.Components[0].HardwareSignatures, component.HardwareSignatures);
            Assert.Equal(expected.Components[0].OsOverrides, component.OsOverrides);
            Assert.Equal("X.X.O.O", component.VersionDetectionMask);
        }

        [Fact]
        public void BadComponentIsRefusedWithItsMessage()
        {
            var controller = new ManifestController();
            var manifest = SampleManifest();
            manifest.Components[0].HardwareSignatures.Clear();
            // "OX" has no dot between its letters, so it is not a valid mask.
            manifest.Components[0].VersionDisplayMask = "OX";
            // Writing does not validate, so the broken manifest still reaches XML.
            var doc = controller.DSAManifestToXmlDocument(manifest);

            var messages = new List<string>();
            // Both component faults are reported, and then the manifest is refused for having no
            // component left.
            Assert.Null(controller.ReadDSAManifestFromXml(doc.DocumentElement.FirstChild, messages));
            Assert.Contains("The component has no hardware signatures.", messages);
            Assert.Contains("The component version display mask OX is not valid.", messages);
            Assert.Contains("The manifest has no valid components.", messages);

            // A BIOS component needs no hardware signature.
            manifest = SampleManifest();
            manifest.Components[0].Type = ManifestTypes.ComponentType.BIOS;
            manifest.Components[0].HardwareSignatures.Clear();
            doc = controller.DSAManifestToXmlDocument(manifest);
            Assert.NotNull(controller.ReadDSAManifestFromXml(doc.DocumentElement.FirstChild, new List<string>()));
        }

        [Fact]
        public void VersionMasks()
        {
            var masks = new MaskController();
            // Each part is a single X or O between dots; "X.X.O.O" and "O.X" pass.
            Assert.True(masks.IsValidMask("X.X.O.O"));
            Assert.True(masks.IsValidMask("O.X"));
            // "O.X.O" and "O.O" are refused even though every part is one letter, while "X.XX.O"
            // and ".X.O" fail on a two-letter part and an empty part.
            Assert.False(masks.IsValidMask("O.X.O"));
            Assert.False(masks.IsValidMask("X.XX.O"));
            Assert.False(masks.IsValidMask(".X.O"));
            Assert.False(masks.IsValidMask("O.O"));

            // Comparison keeps only the O parts, so "26.20.100.7000" gives "100.7000".
            Assert.Equal("100.7000", masks.ApplyMaskForComparison("26.20.100.7000", "X.X.O.O"));
            // The part count must match the mask: three parts against four gives null.
            Assert.Null(masks.ApplyMaskForComparison("26.20.100", "X.X.O.O"));
            // Any part that isn't a number gives null, even one under an X.
            Assert.Null(masks.ApplyMaskForComparison("26.a.100.1", "X.X.O.O"));

            // Display keeps the O parts and writes each X part as a lowercase "x".
            Assert.Equal("x.x.100.7000", masks.ApplyMaskForDisplay("26.20.100.7000", "X.X.O.O"));
            Assert.Equal("26.x", masks.ApplyMaskForDisplay("26.20", "O.X"));
        }

        [Fact]
        public void OsIsSupported()
        {
            var controller = new DownloadCenterController();
            // The OS is given by its display name exactly as written, including the ® sign.
            Assert.True(controller.OsIsSupported("Windows® 10, 64-bit"));
            Assert.False(controller.OsIsSupported("Windows® Vista, 32-bit"));
            // A name outside the known list is not supported.
            Assert.False(controller.OsIsSupported("Linux"));
        }

        [Fact]
        public void FileAndXmlHashes()
        {
            var controller = new DownloadCenterRecordController();
            // GetTempFileName creates an empty file, which WriteAllText then overwrites.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The expected value is the MD5 digest of "abc" in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", controller.CalculateFileHash(path));
            File.Delete(path);

            var doc = new XmlDocument();
            doc.LoadXml("<a>b</a>");
            using (var stream = new MemoryStream())
            {
                doc.Save(stream);
                // Rewound so that ComputeHash reads the saved bytes from the start.
                stream.Position = 0;
                // CalculateXmlHash hashes the document in the form XmlDocument.Save writes to a
                // stream.
                Assert.Equal(controller.ComputeHash(stream), controller.CalculateXmlHash(doc));
            }
        }
    }
}
