/*
 * Exposes per-session download operations to the REST layer: setting or resolving where files go,
 * starting downloads for chosen records, reporting progress, and pausing, resuming, cancelling or
 * retrying them. Every method first looks the session up in SessionsContainer.Sessions and rejects
 * an unknown id with ArgumentException. It then works on that session's SessionData and its
 * DownloadFlowController. A download directory must be placed on the session by
 * SetSessionDownloadDirectory or ResolveDownloadDirectory before Start will run.
 * ArgumentExceptions raised inside each try block are rethrown as plain Exception with the same
 * message, so only the validation failures before the try reach the caller as ArgumentException.
 */
using Intel.DSADownloadCenter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSARestService
{
    /// <summary>
    /// Download interface for REST API
    /// </summary>
    public class Download
    {
        /// <summary>
        /// Sets the session's download directory.
        /// </summary>
        /// <remarks>
        /// Normally the installer is responsible for setting the download directory.
        /// This function is used in cases where the install did not maintain the user's choice.
        /// </remarks>
        public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory)
        {
            // Checked before the try block so that an unknown session surfaces as
            // ArgumentException rather than the rewrapped Exception; the same check opens every
            // method here.
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionId {0}".FormatWith(sessionId));
            }

            try
            {
                var sessionData = SessionsContainer.Sessions[sessionId].SessionData;

                // The caller's directory is only the root: GetFullDownloadPath appends the
                // subdirectory chosen for the session's records, e.g. root C:\Downloads with
                // subdirectory X becomes C:\Downloads\X.
                downloadDirectory = GetFullDownloadPath(downloadDirectory, sessionData);

                DSAUtility.LoggingController.TraceInformation("Setting downloadDirectory to {0} for session {1}".FormatWith(downloadDirectory, sessionId));
                sessionData.SessionDownloadDirectory = downloadDirectory;
                // The session and its InstallFlowController get the same path, keeping download
                // and install locations in step; Install.GetInstallDetail also reports
                // SessionDownloadDirectory as the place to find the file.
                sessionData.InstallFlowController.DownloadDirectory = downloadDirectory;
            }
            catch (ArgumentException ex)
            {
                // Rewrapping as a plain Exception means a failure from the path lookup no longer
                // matches a catch for ArgumentException further up.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Starts the downloading process
        /// </summary>
        /// <param name="ids">A list of download center record ids</param>
        /// <returns>An empty object</returns>
        internal object Start(ulong sessionId, List<int> ids)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionId {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // Start refuses to run until a directory has been stored on the session; null, empty
            // and whitespace-only values all count as unset.
            if (string.IsNullOrWhiteSpace(session.SessionData.SessionDownloadDirectory))
            {
                throw new ArgumentException("unknown session download directory");
            }

            // Every requested id must match some AvailableUpdate.RecordId, and one miss rejects
            // the whole request, e.g. ids [5, 9] against records 5 and 7 fails and the message
            // lists both ids. An empty id list passes this check.
            if (!ids.All(id => session.SessionData.ApplicableDownloadRecords.AvailableUpdates.Any(au => au.RecordId == id)))
            {
                throw new ArgumentException("unknown ids {0}".FormatWith(ids.FlattenList()));
            }

            try
            {
                // Filtering AvailableUpdates rather than mapping the ids yields each matching
                // update once, in AvailableUpdates order, even if ids repeats an entry.
                var updates = session.SessionData.ApplicableDownloadRecords.AvailableUpdates.Where(au => ids.Contains(au.RecordId)).ToList();

                session
                    .SessionData
                    .DownloadFlowController
                    .DownloadDrivers(updates, session.SessionData.SessionDownloadDirectory);

                // The empty object serialises to {} when RestHttpListener sends it back as JSON.
                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Resolves the download directory for this session.
        /// </summary>
        /// <remarks>
        /// If SettingsController already holds a download directory, it is
        /// applied to the session. Otherwise the system is asked to resolve
        /// the download directory.
        /// </remarks>
        /// <returns>An empty object</returns>
        internal object ResolveDownloadDirectory(ulong sessionId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            try
            {
                // A directory already held in settings takes priority over asking the system.
                var downloadDirectory = DSACore.SettingsController.DownloadDirectory;

                if (!string.IsNullOrWhiteSpace(downloadDirectory))
                {
                    var sessionData = SessionsContainer.Sessions[sessionId].SessionData;

                    // Same root-plus-subdirectory rule as SetSessionDownloadDirectory, so both
                    // paths store identical values for the same root.
                    downloadDirectory = GetFullDownloadPath(downloadDirectory, sessionData);

                    DSAUtility.LoggingController.TraceInformation("ResolveDownloadDirectory: set session ({0}) download directory to {1}".FormatWith(sessionId, downloadDirectory));

                    sessionData.SessionDownloadDirectory = downloadDirectory;
                    sessionData.InstallFlowController.DownloadDirectory = downloadDirectory;

                    return new object();
                }
                // Ask the system to resolve the download directory
                else
                {
                    // This branch does not store a session directory itself; until one is stored,
                    // Start keeps throwing its missing-directory ArgumentException.
                    DSACore.SettingsController.ResolveSystemDownloadDirectory(sessionId);

                    DSAUtility.LoggingController.TraceInformation("ResolveDownloadDirectory: Started DSAServiceHelper to retrieve user's download directory for session {0}".FormatWith(sessionId));

                    return new object();
                }
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the download progress
        /// </summary>
        /// <returns>
        /// A list of DownloadStatus objects.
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

                var downloadsList = new List<ClientModels.DownloadStatus>();
                // Keyed by download record id; a null map gives a response with an empty list
                // rather than an error.
                var downloadProgressByRecordId = session.SessionData.DownloadFlowController.DownloadProgressByRecordId;

                if (downloadProgressByRecordId != null)
                {
                    foreach (var id in downloadProgressByRecordId.Keys)
                    {
                        ClientModels.DownloadStatus downloadStatus = new ClientModels.DownloadStatus()
                        {
                            Id = id,
                        };

                        var modelsDownloadStatus = downloadProgressByRecordId[id];
                        downloadStatus.Size = modelsDownloadStatus.Size;
                        downloadStatus.BytesDownloaded = modelsDownloadStatus.BytesDownloaded;
                        // The status enum is sent as its integer value, not its name.
                        downloadStatus.Status = (int)modelsDownloadStatus.Status;

                        downloadsList.Add(downloadStatus);
                    }
                }

                // Wrapped under the "Downloads" key, so the JSON has the form {"Downloads":[...]}.
                return new Dictionary<string, object>
                {
                    {"Downloads", downloadsList},
                };
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Pauses an active download
        /// </summary>
        /// <returns>An empty object</returns>
        internal object Pause(ulong sessionId, int downloadCenterRecordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // -1 skips the record check and is passed to PauseDownload unchanged; any other id
            // must match an available update.
            if (downloadCenterRecordId != -1
                && session.SessionData.ApplicableDownloadRecords.AvailableUpdates.All(au => au.RecordId != downloadCenterRecordId))
            {
                throw new ArgumentException("unknown id {0}".FormatWith(downloadCenterRecordId));
            }

            try
            {
                session.SessionData.DownloadFlowController.PauseDownload(downloadCenterRecordId);

                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Resumes an active download
        /// </summary>
        /// <returns>An empty object</returns>
        internal object Resume(ulong sessionId, int downloadCenterRecordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // Same rule as Pause: -1 is exempt from the record check and forwarded as is.
            if (downloadCenterRecordId != -1
                && session.SessionData.ApplicableDownloadRecords.AvailableUpdates.All(au => au.RecordId != downloadCenterRecordId))
            {
                throw new ArgumentException("unknown id {0}".FormatWith(downloadCenterRecordId));
            }

            try
            {
                session.SessionData.DownloadFlowController.ResumeDownload(downloadCenterRecordId);

                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Cancels an active download
        /// </summary>
        /// <returns>An empty object</returns>
        internal object Cancel(ulong sessionId, int downloadCenterRecordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // Same -1 exemption as Pause and Resume; the value reaches CancelDownload untouched.
            if (downloadCenterRecordId != -1
                && session.SessionData.ApplicableDownloadRecords.AvailableUpdates.All(au => au.RecordId != downloadCenterRecordId))
            {
                throw new ArgumentException("unknown id {0}".FormatWith(downloadCenterRecordId));
            }

            try
            {
                session.SessionData.DownloadFlowController.CancelDownload(downloadCenterRecordId);

                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Retries a cancelled download.
        /// </summary>
        /// <returns>An empty object</returns>
        internal object Retry(ulong sessionId, int downloadCenterRecordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException("unknown sessionid {0}".FormatWith(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // Unlike Pause, Resume and Cancel, Retry has no -1 exemption, so -1 fails here unless
            // some record actually carries that id.
            if (session.SessionData.ApplicableDownloadRecords.AvailableUpdates.All(au => au.RecordId != downloadCenterRecordId))
            {
                throw new ArgumentException("unknown id {0}".FormatWith(downloadCenterRecordId));
            }

            try
            {
                session.SessionData.DownloadFlowController.RetryDownload(downloadCenterRecordId);

                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Appends the subdirectory that DownloadFlowController picks from the session's
        /// ApplicableDownloadRecords to the given root; Path.Combine returns the subdirectory alone
        /// if it is itself a rooted path.
        /// </summary>
        private string GetFullDownloadPath(string rootDownloadDirectory, SessionData sessionData)
        {
            var downloadSubdirectory = sessionData.DownloadFlowController.GetDownloadSubdirectory(sessionData.ApplicableDownloadRecords.IntelMotherboard);
            return System.IO.Path.Combine(rootDownloadDirectory, downloadSubdirectory);
        }
    }
}
