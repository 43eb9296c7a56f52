using DSAUtility;

namespace DSAServiceHelper
{
    /// <summary>
    /// Class that handles resolution requests
    /// </summary>
    class Resolve
    {
        /// <summary>
        /// Resolves the download directory
        /// </summary>
        internal static string GetDownloadDirectory()
        {
            // The result comes wholly from DownloadController, including how it treats the null
            // argument.
            return DownloadController.GetDownloadDirectory(null);
        }
    }
}
