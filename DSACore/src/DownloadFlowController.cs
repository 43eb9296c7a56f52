/*
 * Downloads the files of a batch of updates while limiting how many run at once. DownloadDrivers
 * creates one DownloadRecord per new record id, subscribes to its progress and stopped events, and
 * puts the id in _queue. StartQueuedDownloads then moves ids from _queue to _active while fewer
 * than SettingsController.ConcurrentDownloads are running. OnDownloadStopped frees a slot and
 * starts the next id. Every public method and both event handlers take _lock before reading or
 * changing _records, _queue, _active or DownloadProgressByRecordId.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DSACore.Models;
using DSAUtility;

namespace DSACore
{
    /// <summary>
    /// Downloads the files of a session's records, at most SettingsController.ConcurrentDownloads at a time;
    /// the rest wait in a queue. Each transfer is a ThreadedDownloadController.
    /// </summary>
    public class DownloadFlowController
    {
        /// <summary>
        /// The event handlers take this lock too, so progress and stop events never interleave with
        /// the public methods.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Records are never removed, so an id that was downloaded once is refused by
        /// DownloadDrivers and can still be found by RetryDownload.
        /// </summary>
        private readonly Dictionary<int, DownloadRecord> _records = new Dictionary<int, DownloadRecord>();
        /// <summary>
        /// Ids waiting for a slot, started in first-in, first-out order.
        /// </summary>
        private readonly List<int> _queue = new List<int>();
        /// <summary>
        /// Ids whose download was started and has not yet raised DownloadStopped.
        /// </summary>
        private readonly HashSet<int> _active = new HashSet<int>();
        /// <summary>
        /// The directory of the latest DownloadDrivers call. Every later start uses it, including
        /// ids queued by earlier calls.
        /// </summary>
        private string _downloadDirectory;

        /// <summary>
        /// The progress of every record this controller was asked to download, by record id.
        /// </summary>
        public Dictionary<int, DownloadStatus> DownloadProgressByRecordId { get; } = new Dictionary<int, DownloadStatus>();

        /// <summary>
        /// Queues the downloads of the updates into a directory and starts as many as are allowed.
        /// </summary>
        public void DownloadDrivers(List<AvailableUpdate> updates, string downloadDirectory)
        {
            lock (_lock)
            {
                _downloadDirectory = downloadDirectory;
                foreach (var update in updates)
                {
                    if (_records.ContainsKey(update.RecordId))
                    {
                        LoggingController.TraceWarning($"DownloadFlow: Record {update.RecordId} is already downloading");
                        continue;
                    }

                    var record = new DownloadRecord(new XElement("Driver",
                        new XElement("File_Url", update.DownloadUrl),
                        new XElement("File_Name", update.FileName),
                        new XElement("File_Size", update.FileSize)).ToString());
                    // A local copy of the id is captured by each handler, so every handler reports
                    // its own record.
                    var recordId = update.RecordId;
                    record.ThreadedDownload.DownloadProgress += (sender, e) => OnDownloadProgress(recordId, e);
                    record.ThreadedDownload.DownloadStopped += (sender, e) => OnDownloadStopped(recordId, e);
                    _records[recordId] = record;
                    // The size starts as the update's size. UpdateStatus replaces it once the
                    // record reports a positive ActualFileSize.
                    DownloadProgressByRecordId[recordId] = new DownloadStatus { Size = update.FileSize };
                    Enqueue(recordId);
                }
                // Downloads start only after the whole batch is queued, so queue order follows the
                // order of the list.
                StartQueuedDownloads();
            }
        }

        /// <summary>
        /// Pauses a download, or all of them for -1.
        /// </summary>
        public void PauseDownload(int recordId)
        {
            lock (_lock)
            {
                foreach (var id in GetRecordIds(recordId))
                {
                    // A queued id leaves the queue so that it does not start. An active id stays
                    // in _active and keeps its slot.
                    _records[id].ThreadedDownload.PauseDownload();
                    _queue.Remove(id);
                    UpdateStatus(id);
                }
            }
        }

        /// <summary>
        /// Resumes a paused download, or all of them for -1.
        /// </summary>
        public void ResumeDownload(int recordId)
        {
            lock (_lock)
            {
                foreach (var id in GetRecordIds(recordId))
                {
                    var download = _records[id].ThreadedDownload;
                    // Only paused downloads are resumed; all others are left as they are.
                    if (download.DownloadState != DownloadState.Paused)
                    {
                        continue;
                    }
                    download.ResumeDownload();
                    // A download that was running continues where it stopped. One that was taken
                    // out of the queue by a pause goes back to the end of the queue.
                    if (!_active.Contains(id))
                    {
                        Enqueue(id);
                    }
                    UpdateStatus(id);
                }
                StartQueuedDownloads();
            }
        }

        /// <summary>
        /// Cancels a download, or all of them for -1. A running download stops itself and deletes its partial file.
        /// </summary>
        public void CancelDownload(int recordId)
        {
            lock (_lock)
            {
                foreach (var id in GetRecordIds(recordId))
                {
                    var download = _records[id].ThreadedDownload;
                    _queue.Remove(id);
                    // An active download is stopped, and its slot is freed later by
                    // OnDownloadStopped. One that never started is cancelled directly, unless it
                    // has already finished or been cancelled.
                    if (_active.Contains(id))
                    {
                        download.StopDownload();
                    }
                    else if (download.DownloadState != DownloadState.Downloaded && download.DownloadState != DownloadState.Cancelled)
                    {
                        download.CancelDownload();
                    }
                }
            }
        }

        /// <summary>
        /// Downloads again a record whose download was cancelled or stopped.
        /// </summary>
        public void RetryDownload(int recordId)
        {
            lock (_lock)
            {
                DownloadRecord record;
                // A retry is refused for unknown ids, for ids that are still active or queued, and
                // for finished downloads.
                if (!_records.TryGetValue(recordId, out record) || _active.Contains(recordId) || _queue.Contains(recordId) ||
                    record.ThreadedDownload.DownloadState == DownloadState.Downloaded)
                {
                    LoggingController.TraceWarning($"DownloadFlow: Record {recordId} can't be retried");
                    return;
                }

                var download = record.ThreadedDownload;
                download.IsCanceled = false;
                download.WasQueued = false;
                download.PauseDownloadEvent.Set();
                // The shown progress restarts at the download's resume location, not at zero.
                DownloadProgressByRecordId[recordId].BytesDownloaded = download.ResumeLocation;
                Enqueue(recordId);
                StartQueuedDownloads();
            }
        }

        /// <summary>
        /// Gets the subdirectory of the download directory for a session: DSA's own, and the board's model for an Intel board.
        /// </summary>
        public string GetDownloadSubdirectory(IntelMotherboard motherboard)
        {
            // A non-Intel board, a missing board or a blank model gives the install directory
            // itself.
            return motherboard != null && motherboard.IsIntel && !string.IsNullOrWhiteSpace(motherboard.Model)
                ? Path.Combine(Common.DSA_INSTALL_DIR, motherboard.Model)
                : Common.DSA_INSTALL_DIR;
        }

        private IEnumerable<int> GetRecordIds(int recordId)
        {
            // For -1 this takes a snapshot of all ids. An unknown id gives an empty list, so
            // callers ignore it without error.
            return recordId == -1 ? _records.Keys.ToList() : _records.ContainsKey(recordId) ? new List<int> { recordId } : new List<int>();
        }

        private void Enqueue(int recordId)
        {
            // Every queued id is marked Queued, and its status is refreshed to show it.
            _records[recordId].ThreadedDownload.DownloadState = DownloadState.Queued;
            _queue.Add(recordId);
            UpdateStatus(recordId);
        }

        private void StartQueuedDownloads()
        {
            // The limit is read on each pass. Example: with a limit of 2, three queued ids and
            // none active, the first two start and the third waits for an OnDownloadStopped.
            while (_queue.Count > 0 && _active.Count < SettingsController.ConcurrentDownloads)
            {
                var id = _queue[0];
                _queue.RemoveAt(0);
                _active.Add(id);
                LoggingController.TraceInformation($"DownloadFlow: Starting download of record {id} into {_downloadDirectory}");
                _records[id].ThreadedDownload.StartDownload(_downloadDirectory);
            }
        }

        private void UpdateStatus(int recordId)
        {
            var record = _records[recordId];
            var status = DownloadProgressByRecordId[recordId];
            status.Status = record.ThreadedDownload.DownloadState;
            // The size is kept until the record reports a positive actual size.
            if (record.ActualFileSize > 0)
            {
                status.Size = record.ActualFileSize;
            }
        }

        private void OnDownloadProgress(int recordId, DataReceivedEventArgs e)
        {
            lock (_lock)
            {
                // Progress events carry the running total of bytes received.
                DownloadProgressByRecordId[recordId].BytesDownloaded = e.BytesReceived;
                UpdateStatus(recordId);
            }
        }

        private void OnDownloadStopped(int recordId, DownloadStoppedEventArgs e)
        {
            lock (_lock)
            {
                LoggingController.TraceInformation($"DownloadFlow: Download of record {recordId} stopped: {e.StoppedState}");
                // The stopped id gives up its slot, which lets the next queued download start
                // below.
                _active.Remove(recordId);
                if (e.StoppedState == DownloadStoppedEventArgs.DownloadStatus.Canceled)
                {
                    // A cancelled download is reset to zero bytes. Other stops keep their last
                    // count.
                    DownloadProgressByRecordId[recordId].BytesDownloaded = 0;
                }
                UpdateStatus(recordId);
                StartQueuedDownloads();
            }
        }
    }
}
