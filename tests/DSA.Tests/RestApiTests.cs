/*
 * Drives the service's REST API over HTTPS through StandIns.Rest, sending an Origin header the way
 * a browser page would. Get asserts a 200 and parses the JSON body. Detect starts a detection and
 * returns its session id, which later calls pass back in query strings or JSON bodies. The tests
 * cover request validation, localized detection, the download and install flow in which the
 * service waits for the helper, download state changes, and self-update. Long-running steps are
 * watched by polling progress endpoints with StandIns.WaitFor.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// The REST API of the running service, called as the DSA web page calls it.
    /// </summary>
    public class RestApiTests
    {
        private static JObject Get(string path)
        {
            var (status, body) = StandIns.Rest("GET", path);
            Assert.Equal(200, status);
            return JObject.Parse(body);
        }

        private static string Detect(string language, string country)
        {
            return (string)Get($"1/detect/getapplicabledownloadrecords?language={language}&country={country}")["sessionId"];
        }

        [Fact]
        public void RequestsAreCheckedBeforeTheyAreDispatched()
        {
            // ping answers with the id doubled: 21 comes back as 42.
            Assert.Equal(42, (int)Get("1/ping?id=21")["id"]);
            // The path some/method is echoed back as apimethod, together with its query parameter
            // x.
            var echo = Get("1/some/method?x=1");
            Assert.Equal("some/method", (string)echo["apimethod"]);
            Assert.Equal("1", (string)echo["x"]);
            // A preflight OPTIONS request succeeds on an endpoint that otherwise accepts only
            // POST.
            Assert.Equal(200, StandIns.Rest("OPTIONS", "1/download").Status);

            // Origin is checked before dispatch. A foreign host, no Origin header at all, and the
            // default origin with http instead of https are each refused with 403.
            Assert.Equal(403, StandIns.Rest("GET", "1/ping?id=1", origin: "https://www.example.org").Status);
            Assert.Equal(403, StandIns.Rest("GET", "1/ping?id=1", origin: null).Status);
            Assert.Equal(403, StandIns.Rest("GET", "1/ping?id=1", origin: "http://www.intel.com").Status);
            // Then come the API version, the HTTP method and the arguments. Version 2 is unknown;
            // DELETE, and GET on download, are not allowed. A non-numeric id, an empty or
            // malformed JSON body and a session never issued each get 400.
            Assert.Equal(404, StandIns.Rest("GET", "2/ping?id=1").Status);
            Assert.Equal(405, StandIns.Rest("DELETE", "1/ping?id=1").Status);
            Assert.Equal(405, StandIns.Rest("GET", "1/download").Status);
            Assert.Equal(400, StandIns.Rest("GET", "1/ping?id=x").Status);
            Assert.Equal(400, StandIns.Rest("PATCH", "1/download/pause", "").Status);
            Assert.Equal(400, StandIns.Rest("PATCH", "1/download/pause", "{broken").Status);
            Assert.Equal(400, StandIns.Rest("GET", "1/download/progress?sessionid=12").Status);
        }

        [Fact]
        public void DetectionInTheUsersLanguage()
        {
            var english = Get("1/detect/getapplicabledownloadrecords?language=en&country=us");
            var devices = english["Devices"];
            // Detection returns these three devices in this order. The third is the BIOS, which
            // the pause test downloads on its own.
            Assert.Equal(new[] { 28000, 28100, 28200 }, devices.Select(d => (int)d["Id"]));
            Assert.Equal("Intel(R) UHD Graphics 630", (string)devices[0]["Name"]);
            Assert.Equal("x.x.100.6911", (string)devices[0]["CurrentDriverVersion"]);
            Assert.True((bool)devices[0]["UpdatedDriver"]["IsUpdate"]);
            Assert.Equal("June 1, 2019", (string)devices[0]["UpdatedDriver"]["ReleaseDate"]);
            Assert.Equal("BIOS", (string)devices[2]["Name"]);

            // French detection yields the same devices. The first description and the release date
            // are localized, while the second device's description is identical in both languages.
            var french = Get("1/detect/getapplicabledownloadrecords?language=fr&country=fr")["Devices"];
            Assert.Equal(devices.Select(d => (int)d["Id"]), french.Select(d => (int)d["Id"]));
            Assert.StartsWith("Pilote graphique", (string)french[0]["UpdatedDriver"]["Description"]);
            Assert.Equal("1 juin 2019", (string)french[0]["UpdatedDriver"]["ReleaseDate"]);
            Assert.Equal((string)devices[1]["UpdatedDriver"]["Description"], (string)french[1]["UpdatedDriver"]["Description"]);
        }

        [Fact]
        public void DownloadAndInstallThroughTheHelper()
        {
            var session = Detect("en", "us");
            // Until the download directory is resolved for the session, a download request is
            // refused.
            Assert.Equal(400, StandIns.Rest("POST", "1/download", $"{{\"sessionId\":{session},\"ids\":[28000]}}").Status);
            Assert.Equal(200, StandIns.Rest("PATCH", "1/download/resolvedownloaddirectory", $"{{\"sessionId\":{session}}}").Status);

            // The helper resolves the directory in the user's session and tells the service over WCF
            string status = null;
            // Resolution completes asynchronously, so the POST is retried until it answers with an
            // empty object; each retry submits both ids again.
            Assert.True(StandIns.WaitFor(() => (status = StandIns.Rest("POST", "1/download", $"{{\"sessionId\":{session},\"ids\":[28000,28100]}}").Body) == "{}"));
            // An id outside the detected devices and a session that was never issued are each
            // refused, even after the directory is set.
            Assert.Equal(400, StandIns.Rest("POST", "1/download", $"{{\"sessionId\":{session},\"ids\":[1]}}").Status);
            Assert.Equal(400, StandIns.Rest("POST", "1/download", "{\"sessionId\":1,\"ids\":[28000]}").Status);
            // Waits until every download reports status 5, the same value the helper tests wait
            // for before installing.
            Assert.True(StandIns.WaitFor(() => Get($"1/download/progress?sessionid={session}")["Downloads"].All(d => (int)d["Status"] == 5)));
            var directory = Path.Combine(StandIns.Downloads, "Intel Driver and Support Assistant", "DZ77GA-70K");
            Assert.True(File.Exists(Path.Combine(directory, "gfx_win_100.7000.exe")));

            Assert.Equal(200, StandIns.Rest("POST", "1/install", $"{{\"sessionId\":{session},\"ids\":[28000,28100]}}").Status);
            // Install progress is polled until both requests appear, and then each must show
            // status 13.
            Assert.True(StandIns.WaitFor(() => Get($"1/install/progress?sessionid={session}")["Installs"].Count() == 2));
            Assert.All(Get($"1/install/progress?sessionid={session}")["Installs"], i => Assert.Equal(13, (int)i["Status"]));
            // The helper has started the installers, which write their logs by themselves
            bool Installed(string log, string line) => File.Exists(log) && File.ReadAllText(log).Contains(line);
            // The second id's installer writes its log inside a folder named extractPROWinx64.zip
            // under the download directory.
            Assert.True(StandIns.WaitFor(() => Installed(Path.Combine(directory, "installer.log"), "gfx_win_100.7000.exe -s -overwrite")));
            Assert.True(StandIns.WaitFor(() => Installed(Path.Combine(directory, "extractPROWinx64.zip", "installer.log"), "setup.exe /s")));
            // Cancelling with id -1 is accepted, while id 5, which is not a detected device, is
            // refused.
            Assert.Equal(200, StandIns.Rest("PATCH", "1/install/cancel", $"{{\"sessionId\":{session},\"id\":-1}}").Status);
            Assert.Equal(400, StandIns.Rest("PATCH", "1/install/cancel", $"{{\"sessionId\":{session},\"id\":5}}").Status);
        }

        [Fact]
        public void DownloadPauseResumeCancelRetry()
        {
            var session = Detect("en", "us");
            StandIns.Rest("PATCH", "1/download/resolvedownloaddirectory", $"{{\"sessionId\":{session}}}");
            // The POST is retried until it returns 200, because the helper resolves the directory
            // asynchronously.
            Assert.True(StandIns.WaitFor(() => StandIns.Rest("POST", "1/download", $"{{\"sessionId\":{session},\"ids\":[28200]}}").Status == 200));
            // Single fails the test unless the session has exactly one download, the BIOS
            // requested above.
            JToken Bios() => Get($"1/download/progress?sessionid={session}")["Downloads"].Single();
            string Patch(string call) => StandIns.Rest("PATCH", "1/download/" + call, $"{{\"sessionId\":{session},\"id\":28200}}").Body;

            // Waiting for the first bytes makes sure pause acts on a transfer that is in progress.
            Assert.True(StandIns.WaitFor(() => (long)Bios()["BytesDownloaded"] > 0));
            Assert.Equal("{}", Patch("pause"));
            // Pause and resume are read back at once without waiting, while the results of cancel
            // and retry are waited for.
            Assert.Equal(4, (int)Bios()["Status"]);
            Assert.Equal("{}", Patch("resume"));
            Assert.Equal(3, (int)Bios()["Status"]);
            Assert.Equal("{}", Patch("cancel"));
            Assert.True(StandIns.WaitFor(() => (int)Bios()["Status"] == 9));
            Assert.Equal("{}", Patch("retry"));
            Assert.True(StandIns.WaitFor(() => (int)Bios()["Status"] == 5));
            Assert.Equal(4194304, (long)Bios()["BytesDownloaded"]);
            // Unlike install cancel, download retry rejects id -1.
            Assert.Equal(400, StandIns.Rest("PATCH", "1/download/retry", $"{{\"sessionId\":{session},\"id\":-1}}").Status);
        }

        [Fact]
        public void SelfUpdate()
        {
            var latest = Get("1/selfupdate/islatest");
            // The service's version is behind the published one, and the update is not forced.
            Assert.False((bool)latest["IsLatest"]);
            Assert.False((bool)latest["ForceUpdate"]);

            // The helper downloads the installer, then stops at ServiceController, which Mono lacks
            var installer = Path.Combine(StandIns.Downloads, "Temp", "Intel-Driver-and-Support-Assistant-Installer.exe");
            File.Delete(installer);
            // The PUT reports success before the helper has finished, so the appearance of the
            // installer is waited for.
            Assert.Equal("{\"success\":true}", StandIns.Rest("PUT", "1/selfupdate/update", "").Body);
            Assert.True(StandIns.WaitFor(() => File.Exists(installer)));
        }
    }
}
