/*
 * Exposes per-session install operations to the REST layer: describing a downloaded file for
 * installation, starting installs for chosen records, reporting install progress and cancelling.
 * Each method finds the session in SessionsContainer.Sessions and works through its
 * InstallFlowController, whose DownloadDirectory is set by the Download class. GetInstallDetail
 * reports failure by returning null. The other methods throw ArgumentException for unknown
 * sessions or records and rewrap ArgumentExceptions from inside their try blocks as plain
 * Exception.
 */
using DSACore.WcfModels;
using Intel.DSADownloadCenter;
using System;
using System.Collections.Generic;
using System.Linq;
using DSARestService.ClientModels;

namespace DSARestService
{
    /// <summary>
    /// Install interface for REST API
    /// </summary>
    public class Install
    {
        /// <summary>
        /// Gets the details needed to invoke installation from the Trusted Helper Service.
        /// </summary>
        /// <param name="sessionId">DSA unique session id</param>
        /// <param name="recordId">DSACore.Models.AvailableUpdate.RecordId record id.</param>
        /// <returns>Needed values to install a downloaded file.</returns>
        public InstallDetail GetInstallDetail(UInt64 sessionId, int recordId)
        {
            // Unlike the internal methods, an unknown session yields null instead of an exception,
            // and an unknown record below does the same.
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                return null;
            }

            var session = SessionsContainer.Sessions[sessionId];

            // List.Find returns the first update with this RecordId, or null when none matches.
            var download = session.SessionData.ApplicableDownloadRecords.AvailableUpdates.Find(au => au.RecordId == recordId);
            if (null == download)
            {
                return null;
            }

            try
            {
                // The directory comes from the session, not the record, so it is whatever Download
                // last stored there.
                return new InstallDetail()
                {
                    DownloadDirectory = session.SessionData.SessionDownloadDirectory,
                    FileName = download.FileName,
                    FileSize = download.FileSize,
                    FileHash = download.FileHash,
                    CommandParameters = download.CommandParameters,
                };
            }
            catch (Exception ex)
            {
                // Any failure while building the detail is logged, and control falls through to
                // the final return null.
                DSAUtility.LoggingController.TraceError("Install.GetInstallDetail: Failed {0}".FormatWith(ex));
            }

            return null;
        }

        /// <summary>
        /// Starts the installation process for the given downloaded files
        /// </summary>
        /// <param name="ids">A list of DownloadCenterRecordIds to install</param>
        /// <returns>
        /// An empty object
        /// </returns>
        internal object Start(ulong sessionId, List<int> ids)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionId {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // Same all-or-nothing id check as Download.Start; unlike that method, no download
            // directory is required here.
            if (!ids.All(id => session.SessionData.ApplicableDownloadRecords.AvailableUpdates.Any(au => au.RecordId == id)))
            {
                throw new ArgumentException("unknown ids {0}".FormatWith(ids.FlattenList()));
            }

            try
            {
                // Yields each matching update once, in AvailableUpdates order, regardless of
                // repeats in ids.
                var updates = session.SessionData.ApplicableDownloadRecords.AvailableUpdates.Where(au => ids.Contains(au.RecordId)).ToList();
                session.SessionData.InstallFlowController.InstallDrivers(updates);

                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the installation status of all downloaded and undergoing download
        /// </summary>
        /// <returns>
        /// A list of InstallStatus objects.
        /// </returns>
        internal Dictionary<string, object> GetProgress(ulong sessionId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            try
            {
                var session = SessionsContainer.Sessions[sessionId];

                var installsList = new List<InstallStatus>();
                // A null map gives an empty "Installs" list rather than an error.
                var installProgressById = session.SessionData.InstallFlowController.InstallProgressById;

                if (installProgressById != null)
                {
                    foreach (var id in installProgressById.Keys)
                    {
                        InstallStatus installStatus = new InstallStatus()
                        {
                            Id = id,
                        };

                        var modelsInstallStatus = installProgressById[id];
                        // Only the status, as its integer value, is reported per install; there is
                        // no size or byte count as in download progress.
                        installStatus.Status = (int)modelsInstallStatus.Status;

                        installsList.Add(installStatus);
                    }
                }

                return new Dictionary<string, object>
                {
                    {"Installs", installsList},
                };
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Cancels an active installation
        /// </summary>
        /// <returns>An empty object</returns>
        internal object Cancel(ulong sessionId, int downloadCenterRecordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // -1 bypasses the record check and is passed to CancelInstall unchanged; any other id
            // must match an available update.
            if (downloadCenterRecordId != -1
                && session.SessionData.ApplicableDownloadRecords.AvailableUpdates.All(au => au.RecordId != downloadCenterRecordId))
            {
                throw new ArgumentException("unknown id {0}".FormatWith(downloadCenterRecordId));
            }

            try
            {
                session.SessionData.InstallFlowController.CancelInstall(downloadCenterRecordId);

                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
