/*
 * Shared HTTP helpers for fetching Intel feeds: an XML feed is read into a DataSet and one named
 * table is returned, a file is downloaded into a directory, and the DSA user agent is set on
 * outgoing requests. Each fetch checks its request or URI through SecurityController before
 * sending.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using DSAUtility;

namespace DSACore
{
    public class DownloadController
    {
        //Web Request Timeout in milliseconds
        public const int ResponseTimeout = 10000;

        /// <summary>
        /// Built once when the class is first initialized, as "DSA" followed by
        /// SettingsController.DsaVersion.
        /// </summary>
        public static readonly string DsaUserAgent = "DSA" + SettingsController.DsaVersion;

        /// <summary>
        /// Reads a DataTable from the URL.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static DataTable ReadDataTableFromUrl(Uri uri, string tableName)
        {
            DataTable retVal;

            var dataSet = new DataSet();

            var request = (HttpWebRequest)WebRequest.Create(uri);
            if (!SecurityController.ValidateHttpWebRequest(request))
            {
                throw new Exception("Incorrect domain");
            }

            AddUserAgentToHttpWebRequest(request);

            using (var response = request.GetResponse())
            {
                // ResponseUri is the address that finally answered after any redirects, so a
                // redirect that lands outside ".intel.com" throws here.
                if (!response.ResponseUri.Host.ToLower().EndsWith(".intel.com"))
                {
                    throw new Exception("Incorrect domain");
                }

                using (var xmlResponseStream = response.GetResponseStream())
                {
                    if (xmlResponseStream == null)
                    {
                        // A missing response stream gives an empty table rather than null.
                        return new DataTable();
                    }

                    dataSet.ReadXml(xmlResponseStream);
                    // The indexer returns null when the XML has no table with this name, so
                    // callers must check for null as well as for an empty table.
                    retVal = dataSet.Tables[tableName];
                }
            }

            return retVal;
        }

        /// <summary>
        /// Downloads a file from the destination URL.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="directory"></param>
        public static void DownloadFile(Uri uri, string directory)
        {
            if (!SecurityController.ValidateUri(uri))
            {
                LoggingController.TraceError(string.Format("Invalid URL - {0}", uri), false);
                throw new Exception("Invalid URL");
            }

            using (var webClient = new WebClient())
            {
                AddUserAgentToWebClient(webClient);
                // The saved file takes its name from the last URL segment, e.g.
                // ".../IDUU/Setup.exe" is saved as directory\Setup.exe.
                webClient.DownloadFile(uri.AbsoluteUri, Path.Combine(directory, uri.Segments[uri.Segments.Length - 1]));
            }
        }

        /// <summary>
        /// Add Intel User Agent to Web Client
        /// </summary>
        /// <param name="webClient"></param>
        public static void AddUserAgentToWebClient(WebClient webClient)
        {
            webClient.Headers.Add("User-Agent", DsaUserAgent);
        }

        /// <summary>
        /// Add Intel User Agent to HttpWebRequest
        /// </summary>
        /// <param name="httpWebRequest"></param>
        public static void AddUserAgentToHttpWebRequest(HttpWebRequest httpWebRequest)
        {
            httpWebRequest.UserAgent = DsaUserAgent;
        }
    }
}
