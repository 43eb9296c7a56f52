/*
 * Fetches resources over HTTP: it reads an XML document from a URL into a DataTable, saves a
 * remote file into a directory, stamps each request with one shared user-agent string, and
 * resolves a download directory. Both network methods check the URI with SecurityController before
 * any request is sent. ReadDataTableFromUrl also checks the host again once the response arrives.
 * DsaUserAgent is read on every request, so it should be set before the first one.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;

namespace DSAUtility
{
    public class DownloadController
    {
        public const int ResponseTimeout = 10000;

        private static string _dsaUserAgent;
        private static Guid _folderDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        public static string DsaUserAgent
        {
            get
            {
                return _dsaUserAgent;
            }
            set
            {
                // The setter adds a prefix, so assigning "1.0" makes the getter return "DSA 1.0";
                // assigning the getter's result back would add the prefix twice.
                _dsaUserAgent = $"DSA {value}";
            }
        }

        public static System.Data.DataTable ReadDataTableFromUrl(Uri uri, string tableName)
        {
            var dataSet = new System.Data.DataSet();
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);

            // The check runs before the header is added and before any connection is opened, so a
            // non-HTTPS or off-domain URI never reaches the network.
            if (!SecurityController.ValidateHttpWebRequest(httpWebRequest))
                throw new Exception("Incorrect domain");
            
            AddUserAgentToHttpWebRequest(httpWebRequest);
            using (var response = httpWebRequest.GetResponse())
            {
                // ResponseUri is the final address after any redirects, so this second check
                // rejects a redirect to another domain even though the request URI passed.
                if (!response.ResponseUri.Host.ToLower().EndsWith(".intel.com"))
                    throw new Exception("Incorrect domain");
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                        return new System.Data.DataTable();
                    // With DTD processing prohibited and no resolver set, the XML cannot pull in
                    // external entities or documents while it is parsed.
                    var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (var xmlReader = XmlReader.Create(stream, readerSettings))
                    {
                        dataSet.ReadXml(xmlReader);
                    }
                    // Tables[tableName] yields null when the XML produced no table of that name,
                    // unlike the empty table returned above when there is no stream.
                    return dataSet.Tables[tableName];
                }
            }
        }

        public static void DownloadFile(Uri uri, string directory)
        {
            if (!SecurityController.ValidateUri(uri))
            {
                LoggingController.TraceError($"Invalid URL - {uri}");
                throw new Exception("Invalid URL");
            }
            using (var client = new WebClient())
            {
                AddUserAgentToWebClient(client);
                // The local file name is the last URI segment, so a path ending in /a/b.zip is
                // saved as b.zip in directory; WebClient overwrites an existing file of that name.
                client.DownloadFile(uri.AbsoluteUri, Path.Combine(directory, uri.Segments[uri.Segments.Length - 1]));
            }
        }

        public static void AddUserAgentToWebClient(WebClient webClient)
        {
            webClient.Headers.Add("User-Agent", DsaUserAgent);
        }

        public static void AddUserAgentToHttpWebRequest(HttpWebRequest httpWebRequest)
        {
            httpWebRequest.UserAgent = DsaUserAgent;
        }

        public static string GetDownloadDirectory(string path)
        {
            // A non-blank argument wins and is returned unchanged; only a null, empty or
            // whitespace path is resolved from the system.
            if (!string.IsNullOrWhiteSpace(path))
                return path;
            // The known-folder API is used from OS major version 6 on; older systems fall back to
            // an Intel_Drivers folder in the parent of the desktop directory.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                IntPtr pathPtr;
                // Zero means success, and the shell allocates the returned string with the COM
                // allocator, so it is copied first and then freed with FreeCoTaskMem; on failure
                // path keeps the blank value passed in.
                if (SHGetKnownFolderPath(ref _folderDownloads, 0, IntPtr.Zero, out pathPtr) == 0)
                {
                    path = Marshal.PtrToStringUni(pathPtr);
                    Marshal.FreeCoTaskMem(pathPtr);
                }
            }
            else
            {
                path = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                path = Path.Combine(path, "Intel_Drivers");
            }

            return path;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern private int SHGetKnownFolderPath(
            ref Guid id, int flags, IntPtr token, out IntPtr path);

    }
}
