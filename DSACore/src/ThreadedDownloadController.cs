/*
 * Downloads one DownloadRecord's file over HTTP on a thread-pool thread and reports progress and
 * outcome through the DownloadProgress and DownloadStopped events. StartDownload queues
 * DownloadThread, which blocks on PauseDownloadEvent before starting and between reads, so
 * PauseDownload and ResumeDownload work by resetting and setting that event while updating
 * DownloadState. StopDownload sets IsCanceled to end the read loop, after which the partial file
 * is deleted and CancelDownload raises the canceled event. After a WebException, the byte count is
 * kept in ResumeLocation, so a later StartDownload asks for the rest with a Range request and
 * appends to the file. DownloadState, WasQueued and IsCanceled are written both by the caller's
 * methods and by the worker thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using DSACore.Models;
using DSAUtility;

namespace DSACore
{
    public class ThreadedDownloadController
    {
        /// <summary>
        /// 8,388,608 bytes: received data is gathered in memory up to this size before each write
        /// to disk.
        /// </summary>
        const int FileBufferSize = 2048 * 4096; //8M

        /// <summary>
        /// Set when a pause or cancel arrives before the worker has begun, so ResumeDownload
        /// returns to Unstarted and DownloadStopped reports it; the worker clears it once it
        /// starts.
        /// </summary>
        public bool WasQueued { get; set; }
        /// <summary>
        /// Signaled on each exit path of DownloadThread.
        /// </summary>
        AutoResetEvent DownloadThreadExitedEvent { get; } = new AutoResetEvent(false);
        /// <summary>
        /// Starts signaled so the worker runs freely; Reset makes it block at its next WaitOne, and
        /// Set releases it.
        /// </summary>
        public ManualResetEvent PauseDownloadEvent { get; set; } = new ManualResetEvent(true);
        readonly DownloadRecord _parent;

        public ThreadedDownloadController(DownloadRecord parent)
        {
            _parent = parent;
        }
        
        public string RootDirectory { get; set; }

        public event DataReceivedEvent DownloadProgress;

        public DownloadState DownloadState { get; set; }
        public bool IsDownloaded => DownloadState == DownloadState.Downloaded;
        public bool IsCanceled { get; set; }
        public string DownloadDirectory { get; set; }
        /// <summary>
        /// Byte offset to resume from: set to the received count after a WebException and reset to
        /// 0 by CancelDownload.
        /// </summary>
        public long ResumeLocation { get; set; }
        public event DownloadStoppedEvent DownloadStopped;

        /// <summary>
        /// Creates the directory when missing; the state stays Queued until the worker passes its
        /// first WaitOne and switches to Downloading.
        /// </summary>
        public void StartDownload(string downloadDirectory)
        {
            if (!Directory.Exists(downloadDirectory))
            {
                Directory.CreateDirectory(downloadDirectory);
            }            

            DownloadDirectory = downloadDirectory;
            DownloadState = DownloadState.Queued;
            ThreadPool.QueueUserWorkItem(DownloadThread);
        }

        public void PauseDownload()
        {
            if (DownloadState == DownloadState.Queued || DownloadState == DownloadState.Unstarted)
                WasQueued = true;

            // Resetting first makes the worker block at its next WaitOne, whether at the start or
            // between reads; only Downloading and Queued are relabeled Paused.
            PauseDownloadEvent.Reset();
            if (DownloadState == DownloadState.Downloading || DownloadState == DownloadState.Queued)
                DownloadState = DownloadState.Paused;
        }

        public void ResumeDownload()
        {
            if (DownloadState == DownloadState.Paused)
            {
                IsCanceled = false;

                // A download paused before it started goes back to Unstarted, and the worker sets
                // Downloading itself when released; otherwise it resumes as Downloading.
                if (WasQueued)
                {
                    DownloadState = DownloadState.Unstarted;
                }
                else
                {
                    DownloadState = DownloadState.Downloading;
                    WasQueued = false;
                }

                PauseDownloadEvent.Set();
            }

        }

        /// <summary>
        /// Marks the download cancelled and drops the resume offset, so the next start rewrites the
        /// file from byte 0 with FileMode.Create. It restores DownloadDirectory to RootDirectory
        /// when one is set and raises DownloadStopped with Canceled and WasQueued.
        /// </summary>
        public void CancelDownload()
        {
            if (DownloadState == DownloadState.Unstarted || DownloadState == DownloadState.Queued)
                WasQueued = true;

            DownloadState = DownloadState.Cancelled;            
            ResumeLocation = 0;

            if (!String.IsNullOrEmpty(RootDirectory))
            {
                DownloadDirectory = RootDirectory;
            }
            DownloadStopped?.Invoke(this,
                                   new DownloadStoppedEventArgs(_parent.Id,
                                                                DownloadStoppedEventArgs.DownloadStatus.Canceled, "") { WasQueued = WasQueued });
        }

        public void StopDownload()
        {
            if (DownloadState == DownloadState.Downloading || DownloadState == DownloadState.Paused ||
                DownloadState == DownloadState.Queued || DownloadState == DownloadState.Failed ||
                DownloadState == DownloadState.Unstarted)
            {
                // The read loop checks this flag after each chunk; a paused worker is released
                // first so it can see the flag, after which it deletes the partial file and calls
                // CancelDownload.
                IsCanceled = true;
                if (DownloadState == DownloadState.Paused)
                    PauseDownloadEvent.Set();
            }
        }

        void DownloadThread(object stateInfo)
        {
            // Waits here while paused, before any request is made.
            PauseDownloadEvent.WaitOne();

            DownloadState = DownloadState.Downloading;
            WasQueued = false;

            // Reports 0 of 100 as an initial progress value, before the real size is known.
            DownloadProgress?.Invoke(this, new DataReceivedEventArgs(_parent.Id, 0, 100));

            long totalReceived = 0;
            LoggingController.TraceInformation($"Start downloading file: {_parent.File_Name}");

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_parent.File_Url);
                DownloadController.AddUserAgentToHttpWebRequest(request);
                
                if (!SecurityController.ValidateHttpWebRequest(request))
                {
                    // The state becomes Failed either way, but the error is logged and
                    // DownloadStopped raised only when a handler is attached.
                    DownloadState = DownloadState.Failed;

                    if (DownloadStopped != null)
                    {
                        LoggingController.TraceError($"The Request URL ({_parent.File_Url}) for driver {_parent.Id} is invalid. Cannot download.", false);
                        DownloadStopped(this, new DownloadStoppedEventArgs(_parent.Id, DownloadStoppedEventArgs.DownloadStatus.StoppedWithError, "The URL for the file that you are trying to download is invalid."));
                    }

                    DownloadThreadExitedEvent.Set();
                    return;
                }
                
                request.Timeout = DownloadController.ResponseTimeout;

                // Asks for bytes from ResumeLocation onward and continues the count from there,
                // e.g. resuming at 3,000,000 of a 10,000,000-byte file gets a ContentLength of
                // 7,000,000 when the server honors the range.
                if (ResumeLocation != 0)
                {
                    request.AddRange(ResumeLocation);
                    totalReceived = ResumeLocation;
                }

                using (var response = request.GetResponse())
                {
                    // An HTML response is a page rather than the file; DriverUnavailable routes it
                    // to the catch that sets Unavailable.
                    if (response.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                    {
                        LoggingController.TraceError($"The file {_parent.File_Name} that you are trying to download has either been moved, renamed or archived.", false);
                        throw new DriverUnavailable($"Failed to access URL: {_parent.File_Url}");
                    }

                    // Remaining length plus the offset, 7,000,000 + 3,000,000 = 10,000,000 in the
                    // resume example above.
                    _parent.ActualFileSize = response.ContentLength + ResumeLocation;

                    LoggingController.TraceInformation($"Retrieved file size from request response, ContentLength: {response.ContentLength}, Resume location: {ResumeLocation}, File size: {_parent.ActualFileSize}, File name: {_parent.File_Name}");

                    // An ExpectedFileSize of 0 skips the size check.
                    if (_parent.ExpectedFileSize != 0 &&
                        _parent.ExpectedFileSize != _parent.ActualFileSize)
                    {
                        DownloadState = DownloadState.Failed;
                        LoggingController.TraceError($"File size is incorrect for driver {_parent.Id}. Expected {_parent.ExpectedFileSize}, but got {_parent.ActualFileSize}. Cannot download.", false);

                        DownloadStopped?.Invoke(this, new DownloadStoppedEventArgs(_parent.Id, DownloadStoppedEventArgs.DownloadStatus.StoppedWithError, "The file that you are trying to download has either been moved, renamed or archived."));

                        DownloadThreadExitedEvent.Set();
                        return;
                    }

                    using (var writeStreamToMemory = new MemoryStream(FileBufferSize))
                    {
                        using (var responseStream = response.GetResponseStream())
                        {
                            // A fresh download creates or truncates the file; a resumed one opens
                            // it for append.
                            using (var writeStreamToDisk = new FileStream(Path.Combine(DownloadDirectory, _parent.File_Name), ResumeLocation == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
                            {
                                if (ResumeLocation != 0)
                                    writeStreamToDisk.Seek(ResumeLocation, SeekOrigin.Begin);

                                int bytesRead = 0;
                                var buffer = new byte[4096];
                                // The loop ends on a zero-byte read, on IsCanceled, or once
                                // totalReceived reaches ActualFileSize.
                                do
                                {
                                    var received = responseStream.Read(buffer, 0, buffer.Length);
                                    if (received == 0)
                                        break;
                            
                                    // Flushes before the chunk would overflow the memory buffer;
                                    // with full 4096-byte reads, 2048 reads fill it exactly, and
                                    // the flush happens as the 2049th arrives.
                                    if (FileBufferSize < bytesRead + received)
                                    {
                                        // Seek(0) reuses the stream without shrinking it, so
                                        // ToArray may also return older bytes beyond bytesRead;
                                        // the count argument writes only the bytes gathered since
                                        // the last flush.
                                        writeStreamToDisk.Write(writeStreamToMemory.ToArray(), 0, bytesRead);
                                        writeStreamToMemory.Seek(0,SeekOrigin.Begin);
                                        bytesRead = 0;
                                    }
                                    writeStreamToMemory.Write(buffer, 0, received);
                                    bytesRead += received;
                                    totalReceived += received;
                                    Array.Clear(buffer, 0, buffer.Length);

                                    DownloadProgress?.Invoke(this, new DataReceivedEventArgs(_parent.Id, totalReceived, _parent.ActualFileSize));

                                    // Blocks between reads while paused, with the response still
                                    // open.
                                    PauseDownloadEvent.WaitOne();
                                } while (!IsCanceled && _parent.ActualFileSize > totalReceived);

                                // Writes what is still held in memory after the loop.
                                if(bytesRead != 0)
                                {
                                    writeStreamToDisk.Write(writeStreamToMemory.ToArray(), 0, bytesRead);
                                    writeStreamToMemory.Seek(0, SeekOrigin.Begin);
                                }

                                writeStreamToDisk.Close();

                                // Anything short of the full size, from a cancel or an early end
                                // of stream, deletes the partial file and goes through
                                // CancelDownload, which also zeroes ResumeLocation.
                                var allBytesDownloaded = _parent.ActualFileSize == totalReceived;
                                if (allBytesDownloaded)
                                {
                                    DownloadState = DownloadState.Downloaded;
                                    LoggingController.TraceInformation($"Downloaded driver size: {_parent.ActualFileSize}, total size: {totalReceived}, file name {_parent.File_Name}");
                                    LoggingController.LogElement("Software/DownloadedDrivers", "Driver", _parent.File_Name);
                                    DownloadStopped?.Invoke(this, new DownloadStoppedEventArgs(_parent.Id, DownloadStoppedEventArgs.DownloadStatus.Complete, ""));
                                }
                                else
                                {
                                    File.Delete(Path.Combine(DownloadDirectory, _parent.File_Name));
                                    CancelDownload();
                                }
                            }
                        }
                    }
                    DownloadThreadExitedEvent.Set();
                }
            }

            #region Error Handling

            catch (WebException e)
            {
                // Web errors, timeouts included, keep totalReceived as the resume point, so the
                // next StartDownload continues with a Range request.
                DownloadState = DownloadState.Timeout;
                ResumeLocation = totalReceived;

                if (!String.IsNullOrEmpty(RootDirectory))
                {
                    DownloadDirectory = RootDirectory;
                }

                SetStopEvent(e, DownloadStoppedEventArgs.DownloadStatus.Timeout);
            }
            catch (NullReferenceException e)
            {
                DownloadState = DownloadState.Failed;

                SetStopEvent(e, DownloadStoppedEventArgs.DownloadStatus.StoppedWithError);
            }
            catch (IOException e)
            {
                DownloadState = DownloadState.Failed;

                SetStopEvent(e, DownloadStoppedEventArgs.DownloadStatus.StoppedWithError);
            }
            catch (UnauthorizedAccessException e)
            {
                DownloadState = DownloadState.Failed;

                SetStopEvent(e, DownloadStoppedEventArgs.DownloadStatus.StoppedWithError);
            }
            catch (DriverUnavailable e)
            {
                // Reached from the HTML-response check above.
                DownloadState = DownloadState.Unavailable;

                SetStopEvent(e, DownloadStoppedEventArgs.DownloadStatus.Unavailable);
            }
            catch (Exception e)
            {
                DownloadState = DownloadState.Failed;

                SetStopEvent(e, DownloadStoppedEventArgs.DownloadStatus.StoppedWithError);
            }
            #endregion
        }

        /// <summary>
        /// Common exit for the catch blocks: logs the exception, passes its full text as the
        /// DownloadStopped message and signals the exit event.
        /// </summary>
        void SetStopEvent(Exception ex, DownloadStoppedEventArgs.DownloadStatus status)
        {           
            LoggingController.TraceError($"File: {_parent.File_Name}, DownloadThread: Exception:{ex}", false);

            DownloadStopped?.Invoke(this, new DownloadStoppedEventArgs(_parent.Id, status, ex.ToString()));
            DownloadThreadExitedEvent.Set();
        }

        /// <summary>
        /// Private type, so the HTML-response case gets its own catch and the Unavailable status.
        /// </summary>
        private class DriverUnavailable : Exception
        {
            public DriverUnavailable(string s) : base(s)
            {
            }
        }        
    };
}
