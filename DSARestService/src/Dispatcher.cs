/*
 * Routes a parsed API request to the matching handler and wraps the outcome in an ApiResponse
 * carrying an HTTP-style status code. Dispatch checks the version and passes accepted requests to
 * V1Dispatch. V1Dispatch rejects unlisted verbs, switches on the method path, checks the one verb
 * that path accepts, reads its inputs from the Parameters dictionary, and calls Detect, Download,
 * SelfUpdate or Install. Inputs are either named string values or a JSON body stored under
 * ApiMethod.RequestBodyKey. Failures map to 404 for an unsupported version, 405 for a wrong verb,
 * 400 for missing or unparsable input and for ArgumentException from the Download handlers and
 * most Install handlers, and 500 for other exceptions. The dispatcher keeps no per-session state,
 * so successive calls on one session are linked only by the sessionId the client sends.
 */
using DSACore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSARestService
{
    /// <summary>
    /// Apart from the fixed verb list it holds no fields, so nothing carries over between calls.
    /// Each call builds its own ApiResponse and its own handler objects.
    /// </summary>
    public class Dispatcher
    {
        /// <summary>
        /// Each request yields one ApiResponse. An exception that escapes V1Dispatch is turned into
        /// a 500 response here instead of reaching the caller as a throw. That includes the
        /// NullReferenceException raised when method itself is null.
        /// </summary>
        public ApiResponse Dispatch(ApiMethod method)
        {
            try
            {
                var versionController = new VersionController();
                // ValidVersion alone decides which versions get through. Anything it rejects gets
                // 404 before the verb or path is looked at, and V1Dispatch is the only route for
                // accepted versions.
                return versionController.ValidVersion(method.Version) 
                    ? V1Dispatch(method) 
                    : new ApiResponse {
                        StatusCode = 404,
                        Message = $"Dispatcher.Dispatch: API version {method.Version} not supported" };
            }
            catch (Exception ex)
            {
                // This is the last net for exceptions a case does not catch itself. Examples are a
                // non-ArgumentException from Download.GetProgress or Install.GetProgress, or a
                // null Parameters dictionary. Interpolating ex embeds its full ToString text,
                // including type, message and stack trace.
                return new ApiResponse { StatusCode = 500, Message = $"Dispatcher.Dispatch: Unhandled exception: {ex}" };
            }
        }

        /// <summary>
        /// These are the verbs used by any route, checked once before the path switch so that a
        /// verb such as DELETE gets 405 whatever path it names. The comparison uses string
        /// equality, which is ordinal and case-sensitive, so "get" is rejected.
        /// </summary>
        private readonly string[] _supportedVerbs = { "GET", "PATCH", "POST", "PUT" };

        private ApiResponse V1Dispatch(ApiMethod method)
        {
            // Error paths fill StatusCode and Message, and success paths fill StatusCode and
            // Response. Response therefore stays as constructed whenever an error is returned.
            var resp = new ApiResponse();

            // All is true when no listed verb equals HttpMethod, meaning the verb is absent from
            // the list. A null HttpMethod equals no entry, so it also gets 405.
            if (_supportedVerbs.All(v => v != method.HttpMethod))
            {
                resp.StatusCode = 405;
                resp.Message = $"Dispatcher.V1Dispatch: {method.HttpMethod} not supported";

                return resp;
            }

            // Each case checks its own verb first, then its inputs, then calls the handler. A
            // wrong verb therefore gives 405 even when the inputs are also missing. A path
            // matching no case falls to default, which answers 200.
            switch (method.Method)
            {
                // This is the echo route. A GET with an integer id returns a dictionary holding
                // twice that id, so id=21 yields {"id": 42]. A missing id, or a value such as
                // "abc", gives 400.
                case "ping":
                    if (method.HttpMethod != "GET")
                    {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                    }
                    else
                    {
                        if (method.Parameters.ContainsKey("id"))
                        {
                            int intId;
                            // int.TryParse accepts a leading sign and surrounding whitespace, so
                            // "-5" is valid and comes back as -10.
                            if (int.TryParse(method.Parameters["id"], out intId))
                            {
                                resp.StatusCode = 200;
                                resp.Response = new Dictionary<string, int> { { "id", intId * 2 } };
                            }
                            else
                            {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";
                            }
                        }
                        else
                        {
                            resp.StatusCode = 400;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called without id";
                        }
                    }

                    return resp;

                // Both language and country must be present. Their string values go to Detect
                // unchanged, and whatever it returns becomes the response body.
                case "detect/getapplicabledownloadrecords":
                    try
                    {
                        if (method.HttpMethod != "GET") {
                            resp.StatusCode = 405;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                        } else {
                            if(method.Parameters.ContainsKey("language") && method.Parameters.ContainsKey("country")) {
                                // This inner try catches failures of Detect itself with its own
                                // message. The case-level catch below then only sees exceptions
                                // from the verb and parameter checks.
                                try {
                                    var detect = new Detect();

                                    resp.Response = detect.GetApplicableDownloadRecords(
                                        language: method.Parameters["language"],
                                        country: method.Parameters["country"]);

                                    resp.StatusCode = 200;
                                }
                                catch (Exception ex) {
                                    resp.StatusCode = 500;
                                    resp.Message = $"Get Applicable Download Records failed: {ex}";
                                }

                            } else {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called without language and/or country";
                            }

                        }
                    } catch (Exception ex) {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }
                    return resp;

                // Starts a download for a session with a POST. The body must be JSON shaped like
                // {"sessionId": 7, "ids": [1, 2]}, where sessionId becomes a ulong and ids becomes
                // a List<int>.
                case "download":
                    try {
                        if(method.HttpMethod != "POST") {
                            resp.StatusCode = 405;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                        } else {
                            // The body is checked for presence before parsing, so an absent body
                            // gets the "no data" message rather than the invalid-data one.
                            if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                            {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                                return resp;
                            }

                            dynamic data = null;
                            ulong sessionId;
                            List<int> ids;

                            try
                            {
                                // DeserializeObject without a target type returns a Json.NET token
                                // tree, read here through dynamic. Malformed JSON, a missing
                                // sessionId (null cannot convert to ulong), or an ids value that
                                // cannot become List<int> all throw. The bare catch turns each of
                                // these into 400.
                                data = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                                sessionId = data.sessionId;
                                ids = data.ids.ToObject<List<int>>();
                            }
                            catch
                            {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                                return resp;
                            }

                            // A fresh Download is created per request, so the dispatcher itself
                            // passes nothing but sessionId and ids to it.
                            try {
                                var download = new Download();
                                resp.Response = download.Start(sessionId, ids);
                                resp.StatusCode = 200;
                            } catch (ArgumentException ex) {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                            }
                        }
                    } catch (Exception ex) {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }
                    return resp;

                // Resolves the download directory with a PATCH whose body carries only sessionId.
                // There is no case-level try here, so the two catches below cover only the handler
                // call, and earlier failures go up to Dispatch.
                case "download/resolvedownloaddirectory":
                    if(method.HttpMethod != "PATCH") {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                        return resp;
                    }

                    if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                        return resp;
                    }

                    // Locals declared directly in a switch section are in scope across the whole
                    // switch block, so each case of this shape uses suffixed names. The download
                    // and install cases can both use data, sessionId and ids because they declare
                    // them inside a nested try block.
                    dynamic dataResolve;
                    ulong sessionIdResolve;

                    try
                    {
                        dataResolve = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                        // Only sessionId is read, so any other fields in the body are ignored.
                        sessionIdResolve = dataResolve.sessionId;
                    }
                    catch
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                        return resp;
                    }

                    try {
                        var download = new Download();
                        resp.Response = download.ResolveDownloadDirectory(sessionId: sessionIdResolve);
                        resp.StatusCode = 200;
                    } catch (ArgumentException ex) {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";

                    } catch (Exception ex) {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }
                    return resp;

                // Progress is a GET, so the session comes as a named parameter, spelled in
                // lowercase as "sessionid", not in a body. The value must parse as an unsigned
                // 64-bit integer; "-1" or "12x" gives 400.
                case "download/progress":
                    if(method.HttpMethod != "GET") {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                    }
                    else 
                    {
                        if (method.Parameters.ContainsKey("sessionid")) 
                        {
                            // Declared inside the if block, so it does not clash with the other
                            // sessionId locals in the same switch.
                            ulong sessionId;

                            if (!ulong.TryParse(method.Parameters["sessionid"], out sessionId))
                            {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";
                                return resp;
                            }
                            
                            // Only ArgumentException is caught here. Any other exception from
                            // GetProgress goes up to Dispatch and arrives as a 500 with the
                            // Dispatcher.Dispatch message.
                            try
                            {
                                var download = new Download();
                                resp.Response = download.GetProgress(sessionId);
                                resp.StatusCode = 200;
                            }
                            catch (ArgumentException ex)
                            {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                            }

                        } 
                        else 
                        {
                            resp.StatusCode = 400;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called without sessionid";
                        }

                    }

                    return resp;

                // Pause, resume and retry, plus both cancel routes, share one shape: a PATCH whose
                // JSON body looks like {"sessionId": 7, "id": 3}. The two values are passed to the
                // handler as a ulong and an int.
                case "download/pause":
                    if (method.HttpMethod != "PATCH")
                    {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";

                        return resp;
                    }

                    if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                        return resp;
                    }

                    dynamic dataPause;
                    ulong sessionIdPause;
                    int idPause;

                    try
                    {
                        dataPause = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                        sessionIdPause = dataPause.sessionId;
                        // An absent id is null and cannot convert to int, so it throws into the
                        // catch below and gives 400 instead of defaulting to 0. The same holds for
                        // a value that cannot convert.
                        idPause = dataPause.id;
                    }
                    catch
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                        return resp;
                    }

                    // This case and its siblings split handler errors in two. ArgumentException
                    // becomes 400 with its message only, and any other exception becomes 500 with
                    // the full exception text.
                    try
                    {
                        var download = new Download();
                        resp.Response = download.Pause(sessionIdPause, idPause);
                        resp.StatusCode = 200;
                    }
                    catch (ArgumentException ex) 
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                    } 
                    catch (Exception ex) 
                    {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }

                    return resp;

                // Same body, parsing and error mapping as download/pause, but the call goes to
                // Download.Resume.
                case "download/resume":
                    if (method.HttpMethod != "PATCH")
                    {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";

                        return resp;
                    }

                    if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                        return resp;
                    }

                    dynamic dataResume;
                    ulong sessionIdResume;
                    int idResume;

                    try
                    {
                        dataResume = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                        sessionIdResume = dataResume.sessionId;
                        idResume = dataResume.id;
                    }
                    catch
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                        return resp;
                    }

                    try
                    {
                        var download = new Download();
                        resp.Response = download.Resume(sessionIdResume, idResume);
                        resp.StatusCode = 200;
                    }
                    catch (ArgumentException ex)
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                    }
                    catch (Exception ex)
                    {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }

                    return resp;

                // Same body and error mapping as download/pause, but the call goes to
                // Download.Cancel. The Cancel-suffixed names are taken here, so install/cancel
                // uses longer ones.
                case "download/cancel":
                    if (method.HttpMethod != "PATCH")
                    {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";

                        return resp;
                    }

                    if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                        return resp;
                    }

                    dynamic dataCancel;
                    ulong sessionIdCancel;
                    int idCancel;

                    try
                    {
                        dataCancel = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                        sessionIdCancel = dataCancel.sessionId;
                        idCancel = dataCancel.id;
                    }
                    catch
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                        return resp;
                    }

                    try
                    {
                        var download = new Download();
                        resp.Response = download.Cancel(sessionIdCancel, idCancel);
                        resp.StatusCode = 200;
                    }
                    catch (ArgumentException ex)
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                    }
                    catch (Exception ex)
                    {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }

                    return resp;

                // Same body and error mapping as download/pause, but the call goes to
                // Download.Retry.
                case "download/retry":
                    if (method.HttpMethod != "PATCH")
                    {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";

                        return resp;
                    }

                    if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                        return resp;
                    }

                    dynamic dataRetry;
                    ulong sessionIdRetry;
                    int idRetry;

                    try
                    {
                        dataRetry = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                        sessionIdRetry = dataRetry.sessionId;
                        idRetry = dataRetry.id;
                    }
                    catch
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                        return resp;
                    }

                    try
                    {
                        var download = new Download();
                        resp.Response = download.Retry(sessionIdRetry, idRetry);
                        resp.StatusCode = 200;
                    }
                    catch (ArgumentException ex)
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                    }
                    catch (Exception ex)
                    {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }

                    return resp;

                // Takes no inputs. The value IsLatest returns is sent back as the body, and any
                // exception it throws becomes 500.
                case "selfupdate/islatest":
                    try {
                        if (method.HttpMethod != "GET") {
                            resp.StatusCode = 405;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                        } else {
                            var self = new SelfUpdate();
                            resp.Response = self.IsLatest();

                            resp.StatusCode = 200;
                        }
                    } catch (Exception ex) {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }
                    return resp;

                // This is the only route that accepts PUT, which is why PUT is in the verb list.
                // Update takes no inputs, and its result is returned as the body.
                case "selfupdate/update":
                    try {
                        if (method.HttpMethod != "PUT") {
                            resp.StatusCode = 405;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                        } else {
                            var self = new SelfUpdate();
                            resp.Response = self.Update();
                            resp.StatusCode = 200;
                        }
                    } catch (Exception ex) {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }
                    return resp;

                // Uses the same body shape and parsing as the download case, {"sessionId", "ids"}.
                // Here the whole case sits in one try with no ArgumentException branch, so any
                // exception from Install.Start is reported as 500, not 400.
                case "install":
                    try {
                        if(method.HttpMethod != "POST") {
                            resp.StatusCode = 405;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";

                            return resp;
                        }

                        if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                        {
                            resp.StatusCode = 400;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                            return resp;
                        }

                        dynamic data = null;
                        ulong sessionId;
                        List<int> ids;

                        try
                        {
                            data = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                            sessionId = data.sessionId;
                            ids = data.ids.ToObject<List<int>>();
                        }
                        catch
                        {
                            resp.StatusCode = 400;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                            return resp;
                        }

                        // This call is reached only after the verb, the body and both fields have
                        // passed their checks; every earlier failure has already returned.
                        var install = new Install();
                        resp.Response = install.Start(sessionId, ids);
                        resp.StatusCode = 200;
                    } catch (Exception ex) {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }
                    return resp;

                // Mirrors download/progress but calls Install. It reads a lowercase "sessionid"
                // parameter and returns 400 on a failed ulong parse or an ArgumentException. Other
                // exceptions are left to Dispatch.
                case "install/progress":
                    if(method.HttpMethod != "GET") {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";
                    }
                    else {
                        if(method.Parameters.ContainsKey("sessionid")) 
                        {
                            
                            // Scoped to this block, like the sessionId in download/progress, so
                            // the two do not collide.
                            ulong sessionId;

                            if (!ulong.TryParse(method.Parameters["sessionid"], out sessionId))
                            {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";
                                return resp;
                            }

                            try
                            {
                                var install = new Install();
                                resp.Response = install.GetProgress(sessionId);
                                resp.StatusCode = 200;
                            }
                            catch (ArgumentException ex) {
                                resp.StatusCode = 400;
                                resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                            }
                        } 
                        else 
                        {
                            resp.StatusCode = 400;
                            resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called without sessionid";
                        }

                    }

                    return resp;

                // Cancels through Install rather than Download, using the same {sessionId, id}
                // body. The names carry an Install suffix because download/cancel already declared
                // dataCancel and its siblings in the same switch scope.
                case "install/cancel":
                    if (method.HttpMethod != "PATCH")
                    {
                        resp.StatusCode = 405;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} does not support {method.HttpMethod}";

                        return resp;
                    }

                    if (!method.Parameters.ContainsKey(ApiMethod.RequestBodyKey))
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with no data";

                        return resp;
                    }

                    // These locals are assigned only inside the try. Every catch path returns, so
                    // they are definitely assigned before use below.
                    dynamic dataCancelInstall;
                    ulong sessionIdCancelInstall;
                    int idCancelInstall;

                    try
                    {
                        dataCancelInstall = JsonConvert.DeserializeObject(method.Parameters[ApiMethod.RequestBodyKey]);
                        sessionIdCancelInstall = dataCancelInstall.sessionId;
                        idCancelInstall = dataCancelInstall.id;
                    }
                    catch
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with invalid data";

                        return resp;
                    }

                    try
                    {
                        var install = new Install();
                        resp.Response = install.Cancel(sessionIdCancelInstall, idCancelInstall);
                        resp.StatusCode = 200;
                    }
                    catch (ArgumentException ex)
                    {
                        resp.StatusCode = 400;
                        resp.Message = $"Dispatcher.V1Dispatch: {method.Method} called with {ex.Message}";
                    }
                    catch (Exception ex)
                    {
                        resp.StatusCode = 500;
                        resp.Message = $"Dispatch.V1Dispatch: {method.Method} failed: {ex}";
                    }

                    return resp;

                // Diagnostic echo for any path not matched above, with any of the four listed
                // verbs. It answers 200 with request metadata plus every parameter, including a
                // raw JSON body if one was stored under RequestBodyKey.
                default: 
                    try {
                        // The "O" format gives a round-trip ISO 8601 timestamp in local time with
                        // its UTC offset. Version is passed through ToString, so its text form
                        // depends on the ApiMethod type.
                        var metaData = new Dictionary<string, string>
                        {
                            {"timestamp", DateTime.Now.ToString("O")},
                            {"apiVersion", method.Version.ToString()},
                            {"httpmethod", method.HttpMethod},
                            {"apimethod", method.Method}
                        };

                        // A parameter whose key equals a metadata key is skipped, so a parameter
                        // named "apimethod" cannot overwrite the real value. The match uses the
                        // default string comparer, which is case-sensitive, so "Timestamp" is
                        // still added alongside "timestamp".
                        foreach (var paramKey in method.Parameters.Keys.Where(k => !metaData.ContainsKey(k)))
                        {
                            // Keys in Parameters are unique, and they are filtered against the
                            // metadata keys first, so this Add cannot hit a duplicate key.
                            metaData.Add(paramKey, method.Parameters[paramKey]);
                        }

                        resp.StatusCode = 200;
                        resp.Response = metaData;
                    }
                    catch (Exception ex)
                    {
                        resp.StatusCode = 500;
                        // Unlike the other 500 messages, this one does not name the method path;
                        // it carries only the exception text.
                        resp.Message = $"Dispatcher.V1Dispatch: {ex}";
                    }
                    return resp;
            }
        }
    }
}
