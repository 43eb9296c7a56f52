/*
 * Runs DSAServiceHelper.exe as a separate process against the running service. Each run is judged
 * by its exit code and by the text it appended to the helper log. Run measures the log's length
 * before the call and returns only what was written after it, so every assertion sees just that
 * one run. Detect opens a REST session first, because resolve and install need a session the
 * service knows. The tests cover argument errors, the resolve, download and install path with its
 * file checks, and self-update.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// DSAServiceHelper run from the command line against the running service. Linux keeps 8 bits of
    /// an exit code: the helper's -1 reads as 255.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// The helper's failure exit as seen here. A successful install reports another value, not
        /// necessarily 0, which is why the install check only asserts NotEqual.
        /// </summary>
        private const int Error = 255;

        private static (int ExitCode, string Log) Run(string arguments)
        {
            // A missing log counts as empty. The slice after the run assumes the log only grows,
            // because Substring takes the old length as its start.
            var before = File.Exists(StandIns.HelperLogPath) ? StandIns.ReadLog(StandIns.HelperLogPath).Length : 0;
            var exitCode = StandIns.RunHelper(arguments);
            return (exitCode, StandIns.ReadLog(StandIns.HelperLogPath).Substring(before));
        }

        private static string Detect()
        {
            var (_, body) = StandIns.Rest("GET", "1/detect/getapplicabledownloadrecords?language=en&country=us");
            // The session id is kept as a string because the helper receives it as a command-line
            // argument.
            return (string)JObject.Parse(body)["sessionId"];
        }

        [Fact]
        public void BadCommandsExitWithTheirReason()
        {
            // An empty command goes through RunHelper directly, so only its exit code is checked,
            // not its log.
            Assert.Equal(Error, StandIns.RunHelper(""));
            Assert.Equal(Error, Run("unknown").ExitCode);
            var resolve = Run("resolve notanumber");
            Assert.Equal(Error, resolve.ExitCode);
            Assert.Contains("ResolveDirectory: Failed to parse notanumber", resolve.Log);
            // With a single argument the id is missing: the message shows session 1 followed by an
            // empty id and an index error.
            var missing = Run("install 1");
            Assert.Equal(Error, missing.ExitCode);
            Assert.Contains("Install: Failed for 1, : System.IndexOutOfRangeException", missing.Log);
            Assert.Contains("ResolveDirectory: Failed for : System.IndexOutOfRangeException", Run("resolve").Log);
            // Session 1 was never issued by detection, so the service has no install detail for
            // it.
            var install = Run("install 1 28000");
            Assert.Equal(Error, install.ExitCode);
            Assert.Contains("Install: Failed to get install detail for 1, 28000", install.Log);
            // Starting the service goes through ServiceController, which Mono does not implement
            var startup = Run("installstartup");
            Assert.Equal(Error, startup.ExitCode);
            Assert.Contains("InstallStartup: Failed: System.NotImplementedException", startup.Log);
        }

        [Fact]
        public void ResolveThenInstallChecksTheFile()
        {
            var session = Detect();
            var resolve = Run($"resolve {session}");
            Assert.Equal(0, resolve.ExitCode);
            var directory = Path.Combine(StandIns.Downloads, "Intel Driver and Support Assistant", "DZ77GA-70K");
            // resolve reports the Downloads folder itself; the two subfolders in directory are
            // where the download then puts the file.
            Assert.Contains($"Set session download directory to {StandIns.Downloads} for session {session}", resolve.Log);

            var file = Path.Combine(directory, "gfx_win_100.7000.exe");
            // Deleting first forces a fresh download, so the file on disk is one the service has
            // just fetched.
            File.Delete(file);
            Assert.Equal(200, StandIns.Rest("POST", "1/download", $"{{\"sessionId\":{session},\"ids\":[28000]}}").Status);
            Assert.True(StandIns.WaitFor(() => StandIns.Rest("GET", $"1/download/progress?sessionid={session}").Body.Contains("\"Status\":5")));

            // The installer log's current line count is taken so the wait below can detect exactly
            // one new line from this install.
            var installs = File.Exists(Path.Combine(directory, "installer.log")) ? File.ReadAllLines(Path.Combine(directory, "installer.log")).Length : 0;
            var install = Run($"install {session} 28000");
            Assert.NotEqual(Error, install.ExitCode);
            Assert.Contains("Install: Valid file for install for 28000", install.Log);
            Assert.True(StandIns.WaitFor(() => File.Exists(Path.Combine(directory, "installer.log")) && File.ReadAllLines(Path.Combine(directory, "installer.log")).Length == installs + 1));
            Assert.EndsWith("gfx_win_100.7000.exe -s -overwrite", File.ReadAllLines(Path.Combine(directory, "installer.log")).Last());

            var content = File.ReadAllBytes(file);
            // Flipping every bit of the first byte keeps the length the same, so the size check
            // passes and only the hash check fails.
            content[0] ^= 0xFF;
            File.WriteAllBytes(file, content);
            var wrongHash = Run($"install {session} 28000");
            Assert.Equal(Error, wrongHash.ExitCode);
            Assert.Contains("Install: Wrong file hash for 28000", wrongHash.Log);
            // Truncating to 10 bytes changes the size. The file is left short, and the deletion
            // before the download clears it on the next run.
            File.WriteAllBytes(file, content.Take(10).ToArray());
            Assert.Contains("Install: Wrong file size for 28000", Run($"install {session} 28000").Log);
        }

        [Fact]
        public void SelfUpdateDownloadsTheNewerDsa()
        {
            // Deleted first, so its presence afterwards shows that this helper run downloaded it.
            var installer = Path.Combine(StandIns.Downloads, "Temp", "Intel-Driver-and-Support-Assistant-Installer.exe");
            File.Delete(installer);
            var update = Run("selfupdate");
            Assert.Contains("Downloaded latest installer from https://downloadmirror.intel.com/dsa/Intel-Driver-and-Support-Assistant-Installer.exe", update.Log);
            Assert.True(File.Exists(installer));
            // Stopping the service goes through ServiceController, which Mono does not implement
            Assert.Contains("SelfUpdate: Failed to stop current version: System.NotImplementedException", update.Log);
            // The download step succeeds, but the run still exits with Error because the stop step
            // fails.
            Assert.Equal(Error, update.ExitCode);
        }
    }
}
