/*
 * Turns an API path of the form "version/method" plus an HttpListenerRequest into a Version, a
 * lowercased method name and a parameter dictionary. Query-string keys are lowercased; for PATCH,
 * POST and PUT requests that carry a body, the whole body text is added under RequestBodyKey. Any
 * failure while parsing is rethrown as one exception naming the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace DSARestService
{
    public class ApiMethod
    {
        public static string RequestBodyKey = "__requestbody";

        public string HttpMethod { get; }

        public Version Version { get; }

        public string Method { get; }

        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        private readonly string[] _bodyVerbs = { "PATCH", "POST", "PUT" };

        public ApiMethod(string apiPath, HttpListenerRequest request)
        {
            HttpMethod = request.HttpMethod;

            try
            {
                // Example: "1/devices" gives index 1, version "1", which becomes "1.0", and Method
                // "devices". With no slash, IndexOf returns -1, Substring throws, and the catch
                // below rethrows.
                var index = apiPath.IndexOf("/", StringComparison.Ordinal);
                var version = apiPath.Substring(0, index);
                if (!version.Contains("."))
                {
                    version = $"{version}.0";
                }
                Version = new Version(version);
                Method = apiPath.Remove(0, index + 1).ToLowerInvariant();

                if (Method == "")
                {
                    throw new Exception("No method found");
                }

                if (request.QueryString.HasKeys())
                {
                    foreach (var key in request.QueryString.AllKeys)
                    {
                        // Add throws if two keys become equal after lowercasing.
                        Parameters.Add(key.ToLowerInvariant(), request.QueryString[key]);
                    }
                }

                // The comparison is case-sensitive, so a verb such as "post" returns here without
                // reading the body.
                if (_bodyVerbs.All(v => v != HttpMethod))
                {
                    return;
                }

                if (!request.HasEntityBody)
                {
                    return;
                }

                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }
                request.InputStream.Close();
                // Added after the query parameters, so a query key equal to RequestBodyKey makes
                // this Add throw.
                Parameters.Add(RequestBodyKey, body);
            }
            catch (Exception e)
            {
                throw new Exception($"{apiPath} is not a valid API call: {e}");
            }
        }
    }
}
