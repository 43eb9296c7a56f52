/*
 * Fetches a single record and a manifest from the admin host, sending DcAdminCredentials, and
 * hands the first child of the returned root element to the record or manifest reader. A failed
 * download becomes one Errors.ApiError message, while parse failures leave the reader's own
 * messages. Both methods return null on any failure.
 */
using Intel.DSADownloadCenter.Resources;
using System.Collections.Generic;
using System.Net;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterAdminController
    {
        public string UserAgent { get; set; } = "DSADashboard";

        public NetworkCredential DcAdminCredentials { get; set; }

        public DownloadCenterRecord GetDownloadCenterRecord(int recordId, out List<string> messages,
            DownloadCenterTypes.Environment environment = DownloadCenterTypes.Environment.Production)
        {
            messages = new List<string>();

            var path = string.Format(Settings.DownloadCenterAdminRecordApi, recordId);
            // language is null because only the DownloadCenter host uses it, as a path prefix.
            var doc = Common.GetXmlDocumentFromDownloadCenter(DownloadCenterTypes.Host.DownloadCenterAdmin, environment, null, path, UserAgent, out var error, DcAdminCredentials);
            if (doc != null)
            {
                var dcRecordController = new DownloadCenterRecordController();
                return dcRecordController.ReadDownloadCenterRecordFromXml(doc.DocumentElement?.FirstChild, messages);
            }
            messages.Add($"{Errors.ApiError} {error}");
            return null;
        }

        public Manifest GetManifest(System.Uri manifestUri, out List<string> messages,
            DownloadCenterTypes.Environment environment = DownloadCenterTypes.Environment.Production)
        {
            messages = new List<string>();

            // Only the path of manifestUri is kept, so its scheme, host and query string are
            // dropped before it is formatted into the admin file API.
            var path = string.Format(Settings.DownloadCenterAdminFileApi, manifestUri.AbsolutePath);
            var doc = Common.GetXmlDocumentFromDownloadCenter(DownloadCenterTypes.Host.DownloadCenterAdmin, environment, null, path, UserAgent, out var error, DcAdminCredentials);
            if (doc != null)
            {
                var manifestController = new ManifestController();
                // Unlike DownloadCenterController.GetManifest, this method makes no hash check on
                // the document.
                return manifestController.ReadDSAManifestFromXml(doc.DocumentElement?.FirstChild, messages);
            }
            messages.Add($"{Errors.ApiError} {error}");
            return null;
        }
    }
}
