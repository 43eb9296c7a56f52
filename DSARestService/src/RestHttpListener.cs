/*
 * Serves the REST API over HTTPS on the loopback address through HttpListener. StartListening
 * walks the configured port range until one prefix starts, then ConfigureSsl installs the embedded
 * certificate if it is absent and binds it to that port in HTTP.SYS. Each accepted request goes
 * through RestRequestCallback, which re-arms the listener and assigns a request id. ProcessRequest
 * then checks the Origin header, or the Referer for Trident user agents, against a suffix list,
 * parses the path into an ApiMethod, answers OPTIONS directly and hands anything else to a
 * Dispatcher. Results go back as JSON with CORS headers, errors as plain text.
 */
using Newtonsoft.Json;
using SslCertBinding.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using DSAUtility;
using Encoding = System.Text.Encoding;

namespace DSARestService
{
    /// <summary>
    /// Listens for REST API requests and dispatches them witht he help of ApiMethod and Dispatcher
    /// </summary>
    public class RestHttpListener
    {
        /// <summary>
        /// Serves both as the listener prefix path and as the length stripped from each request
        /// path, e.g. /intel/x/y becomes x/y before ApiMethod parses it.
        /// </summary>
        private const string BASE_API_PATH = "/intel/";

        /// <summary>
        /// HTTP.SYS GUID for this service.
        /// Set upon constructor.
        /// </summary>
        private readonly Guid _restServiceGuid;

        /// <summary>
        /// Thumbprint and store name of the embedded SSL certificate.
        /// </summary>
        private const string CERT_THUMBPRINT = "91259F6FDFD393892F845FE6DA04875F4EACBFD3";
        /// <summary>
        /// Store name written into the HTTP.SYS binding and compared when checking an existing one;
        /// the certificate itself is read from and added to the local machine TrustedPeople store.
        /// </summary>
        private const string CERT_STORENAME = "TRUSTEDPEOPLE";
        
        /// <summary>
        /// Origins coming from Intel's main sites
        /// </summary>
        static readonly List<string> _allowedOrigins = new List<string>
        {
            ".intel.cn",
            ".intel.co.id",
            ".intel.co.jp",
            ".intel.co.kr",
            ".intel.co.uk",
            ".intel.co.za",
            ".intel.com",
            ".intel.com.au",
            ".intel.com.br",
            ".intel.com.tr",
            ".intel.com.tw",
            ".intel.de",
            ".intel.es",
            ".intel.eu",
            ".intel.fr",
            ".intel.ie",
            ".intel.in",
            ".intel.it",
            ".intel.la",
            ".intel.nl",
            ".intel.pl",
            ".intel.se",
            ".intel.ru",
            ".intel.vn"
        };

        /// <summary>
        /// Shared by every callback thread, so it is only incremented under _lock.
        /// </summary>
        private static int _nextRequestId = 1;
        
        /// <summary>
        /// Translates a status code from the Dispatcher to a message to send with the HTTP response
        /// </summary>
        private static readonly Dictionary<int, string> _statusCodeToMessageMap = new Dictionary<int, string>
        {
            {200, "OK"},
            {400, "Bad request"},
            {403, "Forbidden"},
            {404, "Not found"},
            {405, "Method not allowed"},
            {500, "Internal server error"},
        };

        private readonly HttpListener _httpListener;
        private readonly Int16 _portRangeStart;
        private readonly Int16 _portRangeEnd;
        /// <summary>
        /// Guards _nextRequestId; callbacks can run concurrently because each one queues the next
        /// accept before processing its own request.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// HTTP listener status
        /// </summary>
        public bool IsListening
        {
            get
            {
                return _httpListener.IsListening;
            }
        }

        /// <summary>
        /// Prefixes that this HTTP listener uses to determine if it should handle a request
        /// </summary>
        public string Prefixes
        {
            get
            {
                // Joins all prefixes with ", ", e.g. prefixes a and b give "a, b"; an empty
                // collection gives an empty string.
                return _httpListener.Prefixes.Aggregate("", (current, prefix) => current + (current == "" ? "" : ", ") + prefix);
            }
        }

        /// <summary>
        /// The port that this HTTP listener is listening on
        /// </summary>
        public Int16 Port
        {
            // Set only once a prefix has started; ConfigureSsl binds the certificate to this port.
            get;
            private set;
        }

        /// <summary>
        /// Constructs a new instance of RestHttpListener
        /// </summary>
        /// <param name="portRangeStart">The start of the port range to try and listen on</param>
        /// <param name="portRangeEnd">The end of the port range to try and listen on</param>
        /// <param name="appGuid">HTTP.SYS GUID for this service</param>
        public RestHttpListener(Int16 portRangeStart, Int16 portRangeEnd, Guid appGuid)
        {
            _httpListener = new HttpListener();

            // Trace.Assert only reports a reversed range; with start greater than end,
            // StartListening tries no ports and returns false.
            Trace.Assert(portRangeStart <= portRangeEnd, "The start of the port range must be less then or equal to the end.");
            _portRangeStart = portRangeStart;
            _portRangeEnd = portRangeEnd;

            _restServiceGuid = appGuid;
        }

        /// <summary>
        /// Destructs an instance of RestHttpListener
        /// </summary>
        ~RestHttpListener()
        {
            // The finalizer closes the listener if it is still open.
            StopListening();
        }

        /// <summary>
        /// Attempts to start listening on the ports within the specified range
        /// </summary>
        /// <returns>True if successfully binds to one of the ports; false otherwise</returns>
        public bool StartListening()
        {
            Trace.Assert(!IsListening, "Tried to start a RestHttpListener that is already listening.");

            Int16 port = _portRangeStart;
            Boolean isListening = false;

            // Stops at the first port whose prefix starts; ports that fail are logged and skipped.
            while (port <= _portRangeEnd && !isListening)
            {
                try
                {
                    string listenPrefix = string.Format("https://127.0.0.1:{0}{1}", port, BASE_API_PATH);

                    // Clearing first removes the prefix left by a failed port, so only one prefix
                    // is registered at a time.
                    _httpListener.Prefixes.Clear();
                    _httpListener.Prefixes.Add(listenPrefix);
                    _httpListener.Start();
                    isListening = true;
                    // Only one pending accept is queued here; RestRequestCallback queues each
                    // later one.
                    _httpListener.BeginGetContext(RestRequestCallback, _httpListener);

                    Port = port;
                    LoggingController.TraceInformation("Started listening on {0}".FormatWith(listenPrefix));
                }
                catch (Exception ex)
                {
                    LoggingController.TraceError("Error listening on port {0}: {1}".FormatWith(port, ex));
                }

                port++;
            }

            if (!isListening)
            {
                return false;
            }


            // Certificate setup runs after a port is chosen because the binding needs Port; a
            // false result here comes with the listener already started.
            return ConfigureSsl();
        }

        /// <summary>
        /// Stops listening for new connections
        /// </summary>
        public void StopListening()
        {
            if (_httpListener.IsListening)
            {
                _httpListener.Close();
            }
        }

        private void RestRequestCallback(IAsyncResult result)
        {
            try
            {
                // EndGetContext throws once the listener has been closed; the catch below logs
                // that, and no new accept is queued.
                HttpListenerContext context = _httpListener.EndGetContext(result);
                // Re-arming before processing lets the next request be accepted while this one is
                // handled; without it the listener would stop after one request.
                _httpListener.BeginGetContext(RestRequestCallback, _httpListener);

                int requestId;
                lock (_lock)
                {
                    requestId = _nextRequestId++;
                }

                ProcessRequest(context, requestId);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed because an unhandled exception on a callback
                // thread would end the process.
                LoggingController.TraceError("RestHttpListener.RestRequestCallback: Exception {0}".FormatWith(ex));
            }
        }

        private static void ProcessRequest(HttpListenerContext context, int requestId)
        {
            HttpListenerRequest request = context.Request;
            string logPrefix = "RestHttpListener.ProcessRequest: {0} ".FormatWith(requestId);

            LoggingController.TraceInformation("{0}Received {1} request for '{2}' from {3}".FormatWith(logPrefix, request.HttpMethod, request.RawUrl, request.UserAgent));

            // Stays null on the Referer path, so that path's success responses pass null as the
            // Access-Control-Allow-Origin value.
            string responseOrigin = null;

            // We're only allowed content from Intel's main websites due to CORS restrictions
            // https://www.w3.org/TR/cors/#access-control-allow-origin-response-header
            var requestOriginHeader = GetHeader("Origin", request.Headers.AllKeys);
            // Without an Origin header, only Trident user agents get the Referer fallback; all
            // others get 403.
            if (requestOriginHeader == null)
            {
                // Internet Explorer refuses to send Origin headers on requests, so check
                // the Referer header instead
                if (!IsIe(request.UserAgent))
                {
                    LoggingController.TraceError("{0}No Origin header".FormatWith(logPrefix));
                    SendErrorResponse(context.Response, 403, logPrefix);
                    return;
                }

                var requestReferer = GetHeader("Referer", request.Headers.AllKeys);
                if (requestReferer == null)
                {
                    LoggingController.TraceError("{0}No Referer header".FormatWith(logPrefix));
                    SendErrorResponse(context.Response, 403, logPrefix);
                    return;
                }

                // The raw header text is only used for logging; the check itself uses
                // request.UrlReferrer.
                var referrerUrl = request.Headers[requestReferer];
                if (!IsDsaReferrer(request.UrlReferrer))
                {
                    LoggingController.TraceError("{0}Bad referrer {1}".FormatWith(logPrefix, referrerUrl));
                    SendErrorResponse(context.Response, 403, logPrefix);
                    return;
                }
            }
            else
            { 
                responseOrigin = request.Headers[requestOriginHeader];
                if (!responseOrigin.StartsWith(Uri.UriSchemeHttps + Uri.SchemeDelimiter, StringComparison.Ordinal) || !ValidOrigin(responseOrigin))
                {
                    LoggingController.TraceError("{0}Invalid origin {1}".FormatWith(logPrefix, responseOrigin));
                    SendErrorResponse(context.Response, 403, logPrefix);
                    return;
                }
            }

            // Strips the leading base path, which the registered prefix guarantees is present.
            string urlWithoutHost = request.Url.AbsolutePath.Remove(0, BASE_API_PATH.Length);
            ApiMethod apiMethod;
            try
            {
                // ApiMethod parses the route and parameters; any failure there maps to 400.
                apiMethod = new ApiMethod(urlWithoutHost, request);
            }
            catch (Exception ex)
            {
                LoggingController.TraceError("{0}Failed to parse request: {1}".FormatWith(logPrefix, ex.Message));
                SendErrorResponse(context.Response, 400, logPrefix);
                return;
            }

            if (apiMethod.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
            {
                LoggingController.TraceInformation("{0}Received request body data: {1}".FormatWith(logPrefix, apiMethod.Parameters[ApiMethod.RequestBodyKey]));
            }
            
            // Send an early response to an OPTIONS request to make sure
            // it's OK to connect via POST and parse JSON.
            if (apiMethod.HttpMethod == "OPTIONS")
            {
                // The preflight answer lists the allowed methods and never reaches the Dispatcher.
                SendSuccessResponse(context.Response, null, responseOrigin, "GET, POST, PUT, PATCH", logPrefix);
                return;
            }

            Dispatcher dispatcher = new Dispatcher();
            var dispatchResult = dispatcher.Dispatch(apiMethod);
            // Any non-200 code from the Dispatcher becomes a plain-text error; its Message is only
            // logged, not sent.
            if (dispatchResult.StatusCode != 200)
            {
                LoggingController.TraceError("{0}Dispatch failed: {1} {2}".FormatWith(logPrefix, dispatchResult.StatusCode, dispatchResult.Message));
                SendErrorResponse(context.Response, dispatchResult.StatusCode, logPrefix);

                return;
            }
            
            // The allowed-methods header echoes this request's own method.
            SendSuccessResponse(context.Response, dispatchResult.Response, responseOrigin, apiMethod.HttpMethod, logPrefix);
        }

        private static void SendSuccessResponse(HttpListenerResponse httpResponse, Object response, string origin, string method, string logPrefix)
        {
            // A null response, as sent for OPTIONS, serialises to the text null.
            string responseString = JsonConvert.SerializeObject(response);

            httpResponse.AddHeader("Access-Control-Allow-Origin", origin);
            httpResponse.AddHeader("Access-Control-Allow-Methods", method);

            httpResponse.ContentType = "application/json";

            SendResponse(httpResponse, 200, responseString, logPrefix);
        }

        /// <summary>
        /// Error bodies carry only the status text, e.g. 403 sends "Forbidden".
        /// </summary>
        private static void SendErrorResponse(HttpListenerResponse httpResponse, int statusCode, string logPrefix)
        {
            string responseString = GetMessageFromStatusCode(statusCode);

            httpResponse.ContentType = "text/plain";

            SendResponse(httpResponse, statusCode, responseString, logPrefix);
        }

        private static void SendResponse(HttpListenerResponse httpResponse, int statusCode, string body, string logPrefix)
        {
            // Every response, success or error, turns caching off.
            httpResponse.AddHeader("Cache-Control", "no-cache, no-store");
            httpResponse.StatusCode = statusCode;

            var buffer = Encoding.UTF8.GetBytes(body);

            httpResponse.ContentEncoding = Encoding.UTF8;
            // The content length has to be set before the first write, and closing OutputStream
            // completes the response.
            httpResponse.ContentLength64 = buffer.Length;
            httpResponse.OutputStream.Write(buffer, 0, buffer.Length);
            httpResponse.OutputStream.Close();

            LoggingController.TraceInformation("{0}Sent {1} {2} {3} response".FormatWith(logPrefix, statusCode, GetMessageFromStatusCode(statusCode), body));
        }

        private static string GetHeader(string header, string[] headers)
        {
            // Returns the header name as the request spelled it, matched case-insensitively, or
            // null; callers then index Headers with that name.
            return headers.FirstOrDefault((h) => h.ToUpperInvariant() == header.ToUpperInvariant());
        }

        private static bool ValidOrigin(string origin)
        {
            // A plain suffix test on the whole string: a value passes when its text ends with any
            // listed suffix, so a host equal to a suffix without its leading dot fails.
            return _allowedOrigins.Any(origin.EndsWith);
        }

        private static string GetMessageFromStatusCode(int statusCode)
        {
            // Codes missing from the map, e.g. 401, become "Unknown".
            string statusMessage = "Unknown";
            if (_statusCodeToMessageMap.ContainsKey(statusCode))
            {
                statusMessage = _statusCodeToMessageMap[statusCode];
            }

            return statusMessage;
        }

        /// <summary>
        /// True when the user agent contains a Trident/major.minor token; a null user agent gives
        /// false.
        /// </summary>
        private static bool IsIe(string userAgent)
        {
            // https://msdn.microsoft.com/en-us/library/ms537503(v=vs.85).aspx
            return userAgent != null && Regex.IsMatch(userAgent, @"Trident/\d+\.\d+");
        }

        private static bool IsDsaReferrer(Uri referrerUri)
        {
            try
            {
                // Requires https, an authority ending in an allowed suffix and a fixed page path
                // compared in upper case; each unescaped dot in the pattern matches any character,
                // so the two segments between WWW and SUPPORT may be any two characters each. A
                // null referrer throws and is caught below as false.
                return referrerUri.Scheme == Uri.UriSchemeHttps && ValidOrigin(referrerUri.Authority) &&
                       Regex.IsMatch(referrerUri.AbsolutePath.ToUpperInvariant(),
                           @"^/CONTENT/WWW/../../SUPPORT/INTEL-DRIVER-SUPPORT-ASSISTANT\.HTML$");
            }
            catch (Exception ex)
            {
                LoggingController.TraceError("IsDsaReferrer: Exception {0}".FormatWith(ex));
                return false;
            }
        }

        private bool ConfigureSsl()
        {
            try
            {
                // The certificate is installed only when GetInstalledCert finds no single valid
                // match with the expected issuer.
                if (GetInstalledCert() == null)
                {
                    LoggingController.TraceInformation("SSL certificate not found");

                    // Derive the 30-character password of the embedded certificate
                    // from a fixed seed
                    ulong seed = 193697900;
                    // Each byte is drawn from the generator and redrawn while below 32, so every
                    // byte lies in 32..126.
                    byte[] passwordBytes = new byte[30];
                    for (int i = 0; i < passwordBytes.Length; i++)
                    {
                        seed = (1664525 * seed + 1013904223) % 4294967296;
                        byte b = (byte)(seed % 127);
                        while (b < 32) { // Only use printable ASCII chars
                            seed = (1664525 * seed + 1013904223) % 4294967296;
                            b = (byte)(seed % 127);
                        }
                        passwordBytes[i] = b;
                    }

                    var hasher = new SHA512CryptoServiceProvider();
                    // The 30 bytes are replaced by their 64-byte SHA-512 hash.
                    passwordBytes = hasher.ComputeHash(passwordBytes);

                    X509Certificate2 runtimeCert;
                    using (var runtimePassword = new SecureString()) {
                        // Steps over even indexes 0..28, so 15 hash bytes give 30 hex characters,
                        // high nibble first.
                        for (int i = 0; i < 30; i+=2) {
                            // Convert the hashed password into a hex string to make generating the SecureString slightly easier.
                            int f = passwordBytes[i] >> 4;
                            // Branch-free hex digit: for f below 10 the shift gives -1 and the
                            // mask -7, so 55+f-7 = 48+f ('3' for 3); otherwise the mask is 0 and
                            // 55+f gives 'A'..'F' (67, 'C', for 12).
                            runtimePassword.AppendChar((char)(55 + f + ((f - 10 >> 31) & -7)));
                            f = passwordBytes[i] & 0x0F;
                            runtimePassword.AppendChar((char)(55 + f + ((f - 10 >> 31) & -7)));
                        }

                        // MachineKeySet and PersistKeySet keep the private key in the machine key
                        // store beyond this process once the certificate is added to the store.
                        runtimeCert = new X509Certificate2(DSARestService.Resources.Resources.data, runtimePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                    }

                    // The hash bytes are zeroed once the password string has been built.
                    System.Array.Clear(passwordBytes, 0, passwordBytes.Length);
                    passwordBytes = null;

                    var defaultStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);

                    defaultStore.Open(OpenFlags.ReadWrite);
                    defaultStore.Add(runtimeCert);

                    LoggingController.TraceInformation("Installed SSL certificate");

                    defaultStore.Close();
                }

                var certBindingConfiguration = new CertificateBindingConfiguration();
                // The binding covers all addresses on the chosen port and is checked against
                // existing bindings before a new one is created.
                var ipEndPoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), Port);

                if (!IsCertBoundToPort(certBindingConfiguration, ipEndPoint))
                {
                    LoggingController.TraceInformation("SSL certificate not bound to port");

                    // bind certificate
                    certBindingConfiguration.Bind(new CertificateBinding(CERT_THUMBPRINT, CERT_STORENAME, ipEndPoint, _restServiceGuid, null));

                    LoggingController.TraceInformation("Bound SSL certificate to port");
                }
            }
            catch (Exception ex)
            {
                // Any failure during installation or binding is logged and reported to
                // StartListening as false.
                LoggingController.TraceError("Failed to configure SSL: {0}".FormatWith(ex));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check the certificate in the local machine's trusted people store
        /// </summary>
        /// <returns>The installed certificate, or null if it is missing or not from the expected issuer</returns>
        private X509Certificate2 GetInstalledCert()
        {
            var defaultStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);

            // OpenExistingOnly makes a missing store throw instead of creating it; ConfigureSsl
            // catches that as a failure.
            defaultStore.Open(OpenFlags.OpenExistingOnly);

            // validOnly true leaves out certificates that fail validation.
            var certs =
                defaultStore.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    CERT_THUMBPRINT, true);

            // Zero matches and several matches both count as not installed.
            if (certs.Count != 1)
            {
                return null;
            }

            var cert = certs[0];

            // An issuer that does not start with the expected name also counts as missing, so
            // ConfigureSsl adds the embedded certificate.
            if (!cert.Issuer.StartsWith(@"CN=Intel External Issuing CA 6B"))
            {
                return null;
            }

            return cert;
        }

        private bool IsCertBoundToPort(ICertificateBindingConfiguration configuration, IPEndPoint ipEndPoint)
        {
            var bindings = configuration.Query(ipEndPoint);

            LoggingController.TraceInformation("Found {0} bindings for {1}".FormatWith(bindings.Length, ipEndPoint));

            // A binding counts only when thumbprint, store name and app id all match; a binding
            // for another app on this endpoint gives false, and ConfigureSsl then calls Bind.
            return bindings.Any(info => (info.Thumbprint == CERT_THUMBPRINT) && (info.StoreName == CERT_STORENAME) && (info.AppId == _restServiceGuid));
        }
    }
}
