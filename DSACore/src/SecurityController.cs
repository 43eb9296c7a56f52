/*
 * Checks that URLs and web requests point at allowed hosts over HTTPS, with a stricter check that
 * download URLs use one exact mirror host.
 */
using System;
using System.Net;

namespace DSACore
{
    public static class SecurityController
    {
        private const string DOWNLOAD_MIRROR_DOMAIN = "downloadmirror.intel.com";
        
        public static bool ValidateUri(Uri uri)
        {
            // Lowercasing makes the suffix test case-insensitive, and the leading dot means only
            // subdomains pass, never the bare domain itself.
            if (!uri.Host.ToLower().EndsWith(".intel.com"))
                return false;

            return uri.Scheme == "https";
        }

        public static bool ValidateHttpWebRequest(HttpWebRequest httpWebRequest)
        {
            return ValidateUri(httpWebRequest.RequestUri);
        }

        public static bool VerifyDownloadUrl(string downloadUrl)
        {
            try
            {
                var uri = new Uri(downloadUrl);
                if (!ValidateUri(uri))
                {
                    return false;
                }

                return uri.Host.ToLower() == DOWNLOAD_MIRROR_DOMAIN;
            }
            catch
            {
                // Malformed, relative or null input throws in the Uri constructor and ends here as
                // false.
                return false;
            }
        }
    }
}
