using DSACore;
using DSACore.Models;

namespace DSARestService
{
    /// <summary>
    /// This class is the session state data holder.
    /// </summary>
    internal class SessionData
    {
        /// <summary>
        /// The controller object that has the SVA generated diagnostic data. 
        /// This contains a collection of the diagnostic engines that are applicable.
        /// </summary>
        public AutoDetectResult ApplicableDownloadRecords { get; set; }

        /// <summary>
        /// DSA flow controller responsible for handling discovered records and downloading content.
        /// </summary>
        public DownloadFlowController DownloadFlowController { get; }

        /// <summary>
        /// The install flow controller, which handles installation of the downloaded content.
        /// </summary>
        public InstallFlowController InstallFlowController { get; }

        /// <summary>
        /// The active download directory for the current session.
        /// </summary>
        public string SessionDownloadDirectory { get; set; }
 
        /// <summary>
        /// Each session gets its own download and install controllers, created once here; the
        /// getter-only properties keep them fixed for the session's lifetime, while the records and
        /// download directory stay settable and start null.
        /// </summary>
        internal SessionData()
        {
            DownloadFlowController = new DownloadFlowController();
            InstallFlowController = new InstallFlowController();
        }
    }
}
