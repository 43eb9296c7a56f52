using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// The service restarted as installed: its REST binding is kept, and it scans by itself.
    /// </summary>
    public class ServiceLifecycleTests
    {
        [Fact]
        public void RestartKeepsTheBindingAndScansByItself()
        {
            // dsa.sh sits one folder above DSA_RUN. The restart must exit 0 before the service log
            // is read.
            using (var restart = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(StandIns.Run, "..", "dsa.sh")}\" restart") { UseShellExecute = false }))
            {
                restart.WaitForExit();
                Assert.Equal(0, restart.ExitCode);
            }
            var log = StandIns.ReadLog(StandIns.ServiceLogPath);
            Assert.Contains("WCF service started", log);
            Assert.Contains("REST service started", log);
            Assert.Contains("Auto-scan started", log);
            // The REST port keeps its binding across the restart: one binding for 28380 and no
            // certificate error.
            Assert.Contains("Found 1 bindings for 0.0.0.0:28380", log);
            Assert.DoesNotContain("SSL certificate not bound to port", log);

            // A scan frequency is set and there was no scan yet: the service scans at its next poll. The Download Center
            // is out of reach then, so that scan fails; the poll goes on and the scan after it succeeds.
            var standInPidFile = Path.Combine(StandIns.Run, "downloadcenter.pid");
            var standIn = Process.GetProcessById(int.Parse(File.ReadAllText(standInPidFile).Trim()));
            var standInCommand = File.ReadAllText($"/proc/{standIn.Id}/cmdline").TrimEnd('\0').Split('\0');
            standIn.Kill();
            standIn.WaitForExit();
            // Waits up to 90 seconds, not the default 30, for the poll to run and fail.
            Assert.True(StandIns.WaitFor(() => StandIns.ReadLog(StandIns.ServiceLogPath).Contains("AutoScanPoll: Exception"), 90));
            // Each argument is single-quoted so spaces survive the bash -c command line.
            var arguments = string.Join(" ", standInCommand.Select(a => $"'{a}'"));
            using (var restarted = Process.Start(new ProcessStartInfo("bash", $"-c \"exec {arguments} >> '{Path.Combine(StandIns.Run, "downloadcenter.log")}' 2>&1\"") { UseShellExecute = false }))
            {
                File.WriteAllText(standInPidFile, restarted.Id.ToString());
            }
            Assert.True(StandIns.WaitFor(() => StandIns.ReadLog(StandIns.ServiceLogPath).Contains("AutoCheckPoll: Found 1 updates."), 90));
            using (var client = StandIns.Wcf())
            {
                var scan = client.GetLastScanDetails();
                Assert.False(scan.UserInitiatedScan);
                Assert.Equal(1, scan.AvailableUpdates);
                // Ticks is read as a UTC time; the automatic scan must fall within the last two
                // minutes.
                Assert.True(DateTime.UtcNow - new DateTime(scan.Ticks) < TimeSpan.FromMinutes(2));
            }
        }
    }
}
