/*
 * Queries the download service without explicit credentials. It can look up a product by alias,
 * list download records filtered by OS and product, or fetch a manifest file named by a record.
 * Each method resets its messages list, builds a path from a Settings format string, fetches
 * through Common and passes the XML to the matching reader. On failure each returns null with
 * messages. OsIsSupported checks a display string against the OperatingSystem descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DSADownloadCenter.Resources;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterController
    {
        public string UserAgent { get; set; } = "DSA";

        public DownloadCenterProduct GetProductFromModel(string alias, string language, out List<string> messages,
            DownloadCenterTypes.Environment environment = DownloadCenterTypes.Environment.Production)
        {
            messages = new List<string>();

            // A blank alias is rejected before any network request is made.
            if (string.IsNullOrWhiteSpace(alias))
            {
                messages.Add(Errors.MissingAlias);
                return null;
            }

            var path = string.Format(Settings.DownloadCenterGetProductsByAliasV1Api, alias);
            var doc = Common.GetXmlDocumentFromDownloadCenter(DownloadCenterTypes.Host.DownloadCenter, environment, language, path, UserAgent, out var error);
            if (doc != null)
            {
                var dcProductController = new DownloadCenterProductController();
                // Here the root element itself is the product, whereas the record and manifest
                // readers are given the root's first child.
                return dcProductController.ReadDownloadCenterProductFromXml(doc.DocumentElement, messages);
            }
            messages.Add($"{Errors.ApiError} {error}");
            return null;
        }

        public List<DownloadCenterRecord> GetDownloads(int? osId, int? productId, string language, out List<string> messages,
            DownloadCenterTypes.Environment environment = DownloadCenterTypes.Environment.Production)
        {
            string path;
            // Chooses one of four endpoints. For example, osId 5 with productId null uses the
            // by-OS format filled with 5.
            if (!productId.HasValue && !osId.HasValue )
            {
                path = Settings.DownloadCenterGetDownloadsV1Api;
            }
            else if (!productId.HasValue)
            {
                path = string.Format(Settings.DownloadCenterGetDownloadsByOsV1Api, osId.Value);
            }
            else if (!osId.HasValue)
            {
                path = string.Format(Settings.DownloadCenterGetDownloadsByProductV1Api, productId.Value);
            }
            else
            {
                path = string.Format(Settings.DownloadCenterGetDownloadsByOsAndProductV1Api, osId, productId.Value);
            }

            messages = new List<string>();
            var anyParsingFailures = false;

            var doc = Common.GetXmlDocumentFromDownloadCenter(DownloadCenterTypes.Host.DownloadCenter, environment, language, path, UserAgent, out var error);
            if (doc?.DocumentElement != null)
            {
                var dcRecordController = new DownloadCenterRecordController();
                var records = new List<DownloadCenterRecord>();
                foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    // Each child of the root is one record. When a record fails, the loop still
                    // continues, so every problem reaches messages.
                    var record = dcRecordController.ReadDownloadCenterRecordFromXml(node, messages);
                    if (record != null)
                    {
                        // The record reader never sets Language, so it is stamped here with the
                        // requested value.
                        record.Language = language;
                        records.Add(record);
                    }
                    else
                    {
                        anyParsingFailures = true;
                    }
                }

                // All or nothing: one unreadable record discards the whole list, while its
                // messages stay for the caller.
                return anyParsingFailures ? null : records;
            }
            messages.Add($"{Errors.ApiError} {error}");
            return null;
        }

        public Manifest GetManifest(DownloadCenterFile file, out List<string> messages)
        {
            messages = new List<string>();

            if (file.FileType != DownloadCenterTypes.FileType.DSAManifest)
            {
                messages.Add($"File {file.Name} is not a manifest");
                return null;
            }

            // The file's URL is used as an absolute address, and a failure's error is added
            // without the ApiError prefix.
            var doc = Common.GetXmlDocumentFromDownloadCenter(file.Url, UserAgent, out var error);
            if (doc == null)
            {
                messages.Add(error);
                return null;
            }

            var manifestController = new ManifestController();
            var manifest = manifestController.ReadDSAManifestFromXml(doc.DocumentElement?.FirstChild, messages);

            var dcRecordController = new DownloadCenterRecordController();
            // The MD5 is taken over the document as XmlDocument re-saves it, not over the
            // downloaded bytes, and is compared case-sensitively as lowercase hex. A file whose
            // Hash is null never matches.
            var hash = dcRecordController.CalculateXmlHash(doc);
            if (hash != file.Hash)
            {
                messages.Add($"File {file.Name} hash does not match");
                // On a mismatch the parsed manifest is discarded, though any reader messages stay
                // in the list.
                return null;
            }

            return manifest;
        }

        public bool OsIsSupported(string os)
        {
            // Matching is an exact, case-sensitive comparison with the Description text. "Windows®
            // 10, 64-bit" returns true, while the same text without the ® sign returns false.
            var keys = Enum.GetValues(typeof(DownloadCenterTypes.OperatingSystem)).Cast<DownloadCenterTypes.OperatingSystem>()
                .Where(x =>
                    x != DownloadCenterTypes.OperatingSystem.Unknown
                    && x != DownloadCenterTypes.OperatingSystem.WindowsVista_32bit
                    && x != DownloadCenterTypes.OperatingSystem.WindowsVista_64bit);
            foreach (var key in keys)
            {
                if (os == key.Description())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
