/*
 * Runs downloads end to end: single ThreadedDownload runs reported through DownloadStopped, the
 * two static DownloadFile helpers, and DownloadFlowController's queue with pause, resume, cancel
 * and retry. Each test instance writes into its own folder under StandIns.Run. Timing rests on the
 * stated rate of 1 MB a second: the 4 MiB BIOS file takes about four seconds, which leaves time to
 * pause and cancel it part way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using DSACore;
using DSACore.Models;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// Downloads from the Download Center stand-in, which sends files at 1 MB a second.
    /// </summary>
    public class DownloadTests
    {
        private const string Mirror = "https://downloadmirror.intel.com/";
        /// <summary>
        /// 4 × 1024 × 1024 bytes.
        /// </summary>
        private const long BiosSize = 4194304;
        /// <summary>
        /// A GUID folder for each test instance keeps other tests' files out; the constructor only
        /// builds the path.
        /// </summary>
        private readonly string _directory;

        public DownloadTests()
        {
            StandIns.Use();
            _directory = Path.Combine(StandIns.Run, "tests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Wraps the URL in a minimal record and runs one download, waiting for its stop event.
        /// File_Size is written even when it is 0.
        /// </summary>
        private DownloadStoppedEventArgs Download(string url, long expectedSize = 0)
        {
            var record = new DownloadRecord(new XElement("Driver",
                new XElement("File_Url", url),
                new XElement("File_Name", Path.GetFileName(new Uri(url).AbsolutePath)),
                new XElement("File_Size", expectedSize)).ToString());
            DownloadStoppedEventArgs stopped = null;
            // DownloadStopped is raised off the test thread, so a ManualResetEvent hands the
            // result back.
            var done = new ManualResetEvent(false);
            record.ThreadedDownload.DownloadStopped += (sender, e) =>
            {
                stopped = e;
                done.Set();
            };
            record.ThreadedDownload.StartDownload(_directory);
            // Fails after 30 seconds instead of hanging the run.
            Assert.True(done.WaitOne(30000));
            // The event names the download by the record id, which is the file URL.
            Assert.Equal(url, stopped.DriverId);
            return stopped;
        }

        [Fact]
        public void ThreadedDownloadOutcomes()
        {
            Assert.Equal(DownloadStoppedEventArgs.DownloadStatus.Complete, Download(Mirror + "28000/gfx_win_100.7000.exe").StoppedState);
            Assert.True(new FileInfo(Path.Combine(_directory, "gfx_win_100.7000.exe")).Length > 0);

            // An expected size of 1 byte that the file doesn't match ends in StoppedWithError, not
            // Complete.
            Assert.Equal(DownloadStoppedEventArgs.DownloadStatus.StoppedWithError, Download(Mirror + "28100/PROWinx64.zip", 1).StoppedState);
            // A file missing from the mirror is reported as Unavailable, not as a general error.
            Assert.Equal(DownloadStoppedEventArgs.DownloadStatus.Unavailable, Download(Mirror + "28000/moved.exe").StoppedState);
            // A foreign host and an ftp scheme both end in StoppedWithError.
            Assert.Equal(DownloadStoppedEventArgs.DownloadStatus.StoppedWithError, Download("https://downloads.example.org/28000/a.exe").StoppedState);
            Assert.Equal(DownloadStoppedEventArgs.DownloadStatus.StoppedWithError, Download("ftp://downloadmirror.intel.com/28000/a.exe").StoppedState);
        }

        [Fact]
        public void DownloadFileHelpers()
        {
            // Set before the DSAUtility helper makes its request.
            DSAUtility.DownloadController.DsaUserAgent = "19.8.0.0";
            Directory.CreateDirectory(_directory);
            DSAUtility.DownloadController.DownloadFile(new Uri(Mirror + "28100/PROWinx64.zip"), _directory);
            DownloadController.DownloadFile(new Uri(Mirror + "28000/gfx_win_100.7000.xml"), _directory);
            Assert.True(File.Exists(Path.Combine(_directory, "PROWinx64.zip")));
            Assert.StartsWith("\uFEFF<?xml", File.ReadAllText(Path.Combine(_directory, "gfx_win_100.7000.xml")));

            // Assert.Throws needs exactly System.Exception, so both helpers throw that base type
            // for a foreign host or for plain http.
            Assert.Throws<Exception>(() => DSAUtility.DownloadController.DownloadFile(new Uri("https://example.org/a.zip"), _directory));
            Assert.Throws<Exception>(() => DownloadController.DownloadFile(new Uri("http://downloadmirror.intel.com/a.zip"), _directory));
        }

        [Fact]
        public void DownloadFlowQueuesPausesResumesCancelsAndRetries()
        {
            // With a single download slot, the graphics update has to wait behind the BIOS one.
            SettingsController.ConcurrentDownloads = 1;
            var flow = new DownloadFlowController();
            // The BIOS update, listed first, gets the slot; only it gives a FileSize.
            flow.DownloadDrivers(new List<AvailableUpdate>
            {
                new AvailableUpdate { RecordId = 28200, DownloadUrl = Mirror + "28200/GA0099.exe", FileName = "GA0099.exe", FileSize = BiosSize },
                new AvailableUpdate { RecordId = 28000, DownloadUrl = Mirror + "28000/gfx_win_100.7000.exe", FileName = "gfx_win_100.7000.exe" }
            }, _directory);
            var bios = flow.DownloadProgressByRecordId[28200];
            var graphics = flow.DownloadProgressByRecordId[28000];

            // One download at a time: the second waits
            Assert.True(StandIns.WaitFor(() => bios.BytesDownloaded > 0));
            Assert.Equal(DownloadState.Downloading, bios.Status);
            Assert.Equal(DownloadState.Queued, graphics.Status);

            flow.PauseDownload(28200);
            Assert.Equal(DownloadState.Paused, bios.Status);
            // The first 300 ms lets bytes already in flight land. The next 700 ms, worth about 700
            // KB at the stated rate, must add nothing.
            Thread.Sleep(300);
            var paused = bios.BytesDownloaded;
            Thread.Sleep(700);
            Assert.Equal(paused, bios.BytesDownloaded);
            // A paused download keeps its slot, so the queued one doesn't start.
            Assert.Equal(DownloadState.Queued, graphics.Status);

            flow.ResumeDownload(28200);
            Assert.True(StandIns.WaitFor(() => bios.BytesDownloaded > paused));
            Assert.Equal(DownloadState.Downloading, bios.Status);

            // Cancelling frees the place of the queued download
            flow.CancelDownload(28200);
            Assert.True(StandIns.WaitFor(() => bios.Status == DownloadState.Cancelled));
            // The partial file is deleted on cancel.
            Assert.False(File.Exists(Path.Combine(_directory, "GA0099.exe")));
            Assert.True(StandIns.WaitFor(() => graphics.Status == DownloadState.Downloaded));

            // Retry starts the cancelled download again, and this time it finishes in full.
            flow.RetryDownload(28200);
            Assert.True(StandIns.WaitFor(() => bios.Status == DownloadState.Downloaded));
            // The byte count and the file length both reach all 4194304 bytes.
            Assert.Equal(BiosSize, bios.BytesDownloaded);
            Assert.Equal(BiosSize, new FileInfo(Path.Combine(_directory, "GA0099.exe")).Length);
            // For a board with IsIntel set, the subdirectory is the app's folder followed by the
            // model.
            Assert.Equal(Path.Combine("Intel Driver and Support Assistant", "DZ77GA-70K"),
                flow.GetDownloadSubdirectory(new IntelMotherboard { Model = "DZ77GA-70K", IsIntel = true }));
        }
    }
}
