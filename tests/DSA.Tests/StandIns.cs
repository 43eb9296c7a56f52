/*
 * Gives the tests access to the environment that `./dsa.sh test` prepares: the running service
 * over REST and WCF, the helper executable, the log files, the Downloads folder and the proxy for
 * outside requests. Use configures the test process once; Rest calls it, and WaitFor polls for
 * effects that the service or helper produce asynchronously. The extern alias helper reaches the
 * helper assembly's types, such as DsaClient, apart from same-named DSACore types referenced
 * directly.
 */
extern alias helper;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.Text;
using System.Threading;
using DSAUtility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSA.Tests
{
    /// <summary>
    /// Reaches what `./dsa.sh test` started: the Download Center stand-in (through its proxy) and the service.
    /// </summary>
    internal static class StandIns
    {
        /// <summary>
        /// Read during type initialization, so without DSA_RUN every member access fails, with this
        /// message wrapped in a TypeInitializationException.
        /// </summary>
        internal static readonly string Run = Environment.GetEnvironmentVariable("DSA_RUN") ?? throw new InvalidOperationException("Run the tests with ./dsa.sh test");
        internal static readonly string ServiceDirectory = Path.Combine(Run, "service");
        internal static readonly string ServiceLogPath = Environment.GetEnvironmentVariable("DSA_LOG");
        /// <summary>
        /// The helper logs next to the service log, so this path follows DSA_LOG.
        /// </summary>
        internal static readonly string HelperLogPath = Path.Combine(Path.GetDirectoryName(ServiceLogPath), "dsaServiceHelper.log");
        internal static readonly string Downloads = Environment.GetEnvironmentVariable("XDG_DOWNLOAD_DIR");
        internal const string RestUrl = "https://127.0.0.1:28380/intel/";
        internal const string WcfUrl = "net.tcp://localhost:28390/DSA";
        /// <summary>
        /// Guards Use so that the proxy, certificate callback and logging are set only once per
        /// process.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Points this process at the Download Center stand-in and starts DSA's logging.
        /// </summary>
        internal static void Use()
        {
            if (_initialized)
            {
                return;
            }
            // The second argument makes requests to local addresses bypass the proxy.
            WebRequest.DefaultWebProxy = new WebProxy(Environment.GetEnvironmentVariable("DSA_PROXY"), true);
            // The REST certificate is a placeholder for 127.0.0.1, trusted here as curl -k trusts it
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (sender as HttpWebRequest)?.RequestUri.Host == "127.0.0.1";
            LoggingController.SkipSessionLog = true;
            // Test logging goes to a tests folder under the run directory, apart from the service
            // and helper logs.
            LoggingController.Initialize(Path.Combine(Run, "tests"), "tests.log");
            _initialized = true;
        }

        /// <summary>
        /// Calls the REST API as the DSA web page does.
        /// </summary>
        internal static (int Status, string Body) Rest(string method, string path, string body = null, string origin = "https://www.intel.com")
        {
            Use();
            var request = (HttpWebRequest)WebRequest.Create(RestUrl + path);
            request.Method = method;
            // The REST service is local, so the request goes direct instead of through the default
            // proxy.
            request.Proxy = null;
            request.UserAgent = "DSA.Tests";
            // Passing null leaves out the Origin header, which the validation test relies on.
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            // An empty string still sends a JSON content type with a zero-length body, unlike
            // null, which sends no body at all.
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return ((int)response.StatusCode, reader.ReadToEnd());
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // Error statuses arrive as a WebException. Returning their status and body lets
                // tests assert 4xx codes, while exceptions without a response, such as a refused
                // connection, still propagate.
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return ((int)response.StatusCode, reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// The helper's own WCF proxy, at the service's endpoint.
        /// </summary>
        internal static helper::DsaClient Wcf()
        {
            // SecurityMode.None has to match the service's net.tcp binding. The caller disposes
            // the client.
            return new helper::DsaClient(new NetTcpBinding(SecurityMode.None), new EndpointAddress(WcfUrl));
        }

        /// <summary>
        /// Runs DSAServiceHelper.exe from the service's folder, as the service starts it.
        /// </summary>
        internal static int RunHelper(string arguments)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(ServiceDirectory, "DSAServiceHelper.exe")}\" {arguments}")
            {
                UseShellExecute = false
            };
            // Gives the helper the same proxy, so its own outside downloads go through it.
            start.EnvironmentVariables["http_proxy"] = Environment.GetEnvironmentVariable("DSA_PROXY");
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // Blocks until the helper exits; on Linux the code is reduced to 8 bits.
                return process.ExitCode;
            }
        }

        internal static string ReadLog(string path)
        {
            // FileShare.ReadWrite lets the log be opened while the service or helper still holds
            // it open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until a condition holds, for at most a number of seconds.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before any sleep, so one that already holds returns at
            // once. It is then polled every 200 ms, about 150 times for the default 30 seconds.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    // Once the deadline passes, the last result stands and the condition is not
                    // checked again.
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
