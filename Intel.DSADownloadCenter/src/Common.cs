/*
 * Builds download-service URLs and fetches XML documents from them. One overload assembles the URL
 * from a host, an environment, a language and a relative path, looking up base URLs and API
 * prefixes in Settings; the other takes an absolute URL as given. Both pass to a single helper
 * that downloads with WebClient and parses the response into an XmlDocument. The helper reports
 * failure as a null result plus an error string instead of throwing.
 */
using System;
using System.Net;
using System.Xml;
using Intel.DSADownloadCenter.Resources;

namespace Intel.DSADownloadCenter
{
    internal static class Common
    {
        /// <summary>
        /// Every controller call that targets a configured host comes through here; language
        /// matters only for the DownloadCenter host, where null or "en" adds no prefix.
        /// </summary>
        internal static XmlDocument GetXmlDocumentFromDownloadCenter(DownloadCenterTypes.Host host,
            DownloadCenterTypes.Environment environment, string language, string path, string userAgent,
            out string error, NetworkCredential credentials = null)
        {
            var uri = ConstructDownloadCenterUri(host, environment, language, path);
            return GetXmlDocumentFromDownloadCenterHelper(uri, userAgent, credentials,out error);
        }

        internal static XmlDocument GetXmlDocumentFromDownloadCenter(string path, string userAgent,
    out string error, NetworkCredential credentials = null)
        {
            // path must be an absolute URL. A relative or malformed one throws UriFormatException
            // here, outside the helper's try block, so it reaches the caller instead of coming
            // back through error.
            var uri = new Uri(path, UriKind.Absolute);
            return GetXmlDocumentFromDownloadCenterHelper(uri, userAgent, credentials, out error);
        }

        private static Uri ConstructDownloadCenterUri(DownloadCenterTypes.Host host,
            DownloadCenterTypes.Environment environment, string language, string path)
        {
            // The key is built from the enum names. For example, Host.DownloadCenterAdmin with
            // Environment.Test gives "DownloadCenterAdminTestBaseUrl", so renaming an enum member
            // stops the matching case from being found.
            var objectName = string.Format("{0}{1}BaseUrl", host, environment);
            var uriString = "";
            switch (objectName)
            {
                case "DownloadCenterAdminDevelopmentBaseUrl":
                    uriString = Settings.DownloadCenterAdminDevelopmentBaseUrl;
                    break;
                case "DownloadCenterAdminTestBaseUrl":
                    uriString = Settings.DownloadCenterAdminTestBaseUrl;
                    break;
                case "DownloadCenterAdminProductionBaseUrl":
                    uriString = Settings.DownloadCenterAdminProductionBaseUrl;
                    break;

                case "DownloadCenterDevelopmentBaseUrl":
                    uriString = Settings.DownloadCenterDevelopmentBaseUrl;
                    break;
                case "DownloadCenterTestBaseUrl":
                    uriString = Settings.DownloadCenterTestBaseUrl;
                    break;
                case "DownloadCenterProductionBaseUrl":
                    uriString = Settings.DownloadCenterProductionBaseUrl;
                    break;

                case "DownloadCenterMirrorDevelopmentBaseUrl":
                    uriString = Settings.DownloadCenterMirrorDevelopmentBaseUrl;
                    break;
                case "DownloadCenterMirrorTestBaseUrl":
                    uriString = Settings.DownloadCenterMirrorTestBaseUrl;
                    break;
                case "DownloadCenterMirrorProductionBaseUrl":
                    uriString = Settings.DownloadCenterMirrorProductionBaseUrl;
                    break;
            }
            var baseUri = new Uri(uriString, UriKind.Absolute);

            if (host == DownloadCenterTypes.Host.DownloadCenter)
            {
                objectName = string.Format("{0}{1}BaseApi", host, environment);
                var apiPath = "";
                // Only other languages get a leading segment: "fr" yields "/fr" before the API
                // prefix, while null or "en" yields nothing.
                var lang = (language == null || language == "en") ? "" : string.Format("/{0}", language);
                switch (objectName)
                {
                    case "DownloadCenterDevelopmentBaseApi":
                        apiPath = $"{lang}{Settings.DownloadCenterDevelopmentBaseApi}";
                        break;
                    case "DownloadCenterTestBaseApi":
                        apiPath = $"{lang}{Settings.DownloadCenterTestBaseApi}";
                        break;
                    case "DownloadCenterProductionBaseApi":
                        apiPath = $"{lang}{Settings.DownloadCenterProductionBaseApi}";
                        break;
                }
                // The Mirror and Admin hosts skip this block, so their path is resolved against
                // the base URL unchanged.
                path = apiPath + path;
            }

            // Resolution follows relative-URI rules. A path starting with "/" replaces the base
            // URL's whole path; any other path replaces only what follows the base path's last
            // "/".
            return new Uri(baseUri, path);
        }

        private static XmlDocument GetXmlDocumentFromDownloadCenterHelper(Uri uri, string userAgent, NetworkCredential credentials, out string error)
        {
            error = null;
            try
            {
                // DownloadCenterController never passes credentials, so its requests carry the
                // process's default network credentials.
                using (var webClient = new WebClient
                {
                    Headers = {{"User-Agent", userAgent}},
                    Credentials = credentials ?? CredentialCache.DefaultNetworkCredentials
                })
                using (var stream = webClient.OpenRead(uri))
                {
                    if (stream != null)
                    {
                        var doc = new XmlDocument();
                        doc.Load(stream);
                        return doc;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, from connecting to parsing malformed XML, is caught and turned into
                // a message naming the URI and the full exception text. The caller then handles
                // the null result.
                error = $"Failed to load {uri}. {e}";
            }
            // Also reached when OpenRead yields no stream, and in that case error stays null.
            return null;
        }
    }
}
