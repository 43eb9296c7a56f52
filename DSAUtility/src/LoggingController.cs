/*
 * A static logging front end with two sinks: a size-capped text log written through
 * System.Diagnostics.Trace, and an XML session journal held by a JournalListener. Initialize must
 * run first, because TraceInformation, TraceWarning, TraceError and both LogElement overloads
 * throw until it has. Errors go to both sinks unless the session log is skipped or the caller opts
 * out. While AutoSaveSession is set, each journal write is saved to disk at once.
 * ChangeLogDirectory closes the current journal and then re-runs Initialize in the new directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DSAUtility
{
    public class LoggingController
    {
        public const string SESSION_FILE_NAME_PREFIX = "session";
        public const string DEFAULT_TRACE_LOG_FILENAME = "debugFile.log";
        public const string LOG_DIRECTORY_NAME = "IntelDLM";

        /// <summary>
        /// The cap is in bytes: 512000 bytes is 500 KiB.
        /// </summary>
        private const long MAX_LOG_FILE_SIZE = 512000;
        public static bool AutoSaveSession { get; set; }

        private static JournalListener _listener;
        private static string TraceLogFilename { get; set; }
        private static bool _truncateLogCheck;
        private static bool _initialized;
        private static string _logDirectory;
        /// <summary>
        /// SkipSessionLog has to be set before Initialize; when it is true no listener is created,
        /// and every journal method returns early instead of touching the null listener.
        /// </summary>
        public static bool SkipSessionLog { get; set; }

        public static void Initialize(string logDirectory, string fileName = DEFAULT_TRACE_LOG_FILENAME)
        {
            TraceLogFilename = fileName;
            if (string.IsNullOrEmpty(logDirectory))
            {
                // Without a directory, logs go into a LOG_DIRECTORY_NAME folder under the user's
                // temp path.
                logDirectory = Path.Combine(Path.GetTempPath(), LOG_DIRECTORY_NAME);
            }
            _logDirectory = logDirectory;
            // Ensure directory exists
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
            //Create session log
            if (!SkipSessionLog)
            {
                // Every Initialize turns AutoSaveSession back on, overriding an earlier false.
                AutoSaveSession = true;
                _listener = new JournalListener(SESSION_FILE_NAME_PREFIX, logDirectory);
            }
            //Create log object
            InitializeTraceListener(Path.Combine(logDirectory, fileName));

            _initialized = true;
        }

        public static void TraceInformation(string message, DateTime? timestamp = null)
        {
            if (!_initialized)
                throw new Exception("Logger not initialized");

            // The size check runs only on the first trace call; Initialize never resets the flag,
            // so it happens once per process.
            if (!_truncateLogCheck)
                TruncateLog();

            if (timestamp == null)
                timestamp = DateTime.Now;
            Trace.TraceInformation($"{timestamp}: {message}");
        }

        public static void TraceWarning(string message, DateTime? timestamp = null)
        {
            if (!_initialized)
                throw new Exception("Logger not initialized");

            if (!_truncateLogCheck)
                TruncateLog();

            if (timestamp == null)
                timestamp = DateTime.Now;
            Trace.TraceWarning($"{timestamp}: {message}");
        }

        public static void TraceError(string message, bool skipAddKeyValue = false, DateTime? timestamp = null)
        {
            if (!_initialized)
                throw new Exception("Logger not initialized");

            if (!_truncateLogCheck)
                TruncateLog();

            if (timestamp == null)
                timestamp = DateTime.Now;
            message = $"{timestamp}: {message}";
            Trace.TraceError(message);
            // The journal receives the already timestamped message as an Error element under
            // /session/Errors.
            if (!SkipSessionLog && !skipAddKeyValue)
            {
                LogElement("Errors", "Error", message);
            }
        }

        public static bool LogElement(string path, string tag, string content)
        {
            if (!_initialized)
                throw new Exception("Logger not initialized");

            // Skipping still reports success, so callers cannot tell a skipped write from a saved
            // one.
            if (SkipSessionLog)
                return true;

            try
            {
                _listener.AddPathAndElement(path, tag, content);
                if (AutoSaveSession)
                {
                    _listener.Save();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Passing true stops TraceError from calling LogElement again, which would loop if
                // the journal itself is what failed.
                TraceError($"Failed to add tag. Path: {path} Tag: {tag} Content: {content} Exception: {ex}", true);
                return false;
            }
        }

        public static void LogElement(string path, string tag, Dictionary<string, object> elements)
        {
            if (!_initialized)
                throw new Exception("Logger not initialized");

            if (SkipSessionLog)
                return;
            try
            {
                _listener.AddPathAndElementWithSubElements(path, tag, elements);
                if (AutoSaveSession)
                {
                    _listener.Save();
                }
            }
            catch (Exception ex)
            {
                TraceError($"Failed to add tag. Path: {path} Tag: {tag} Content: {elements} Exception: {ex}", true);
            }
        }

        public static void ChangeLogDirectory(string logDirectory)
        {
            // The old journal gets its end timestamp before Initialize creates a new journal and
            // trace file in the new directory under the same trace file name.
            if (!SkipSessionLog)
                _listener.Close();
            Initialize(logDirectory, TraceLogFilename);
        }

        public static void SaveSession()
        {
            if (SkipSessionLog)
                return;
            _listener.Save();

        }

        internal static string CleanStringForXPath(string xPathValue)
        {
            // Strips parentheses, spaces and '#' and turns '/' into '_', so the value cannot split
            // into extra path segments; "Net (Wi-Fi)/x#1" becomes "NetWi-Fi_x1".
            return xPathValue.Replace("(", "").Replace(" ", "").Replace(")", "").Replace("/", "_").Replace("#", "");
        }

        private static void InitializeTraceListener(string logFile)
        {
            var textListener = new TextWriterTraceListener(logFile);
            // Every existing listener is disposed and removed, the default one included, so trace
            // output goes only to the new file; AutoFlush writes each message at once.
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.Dispose();
            }
            Trace.Listeners.Clear();
            Trace.Listeners.Add(textListener);
            Trace.AutoFlush = true;
        }

        private static void TruncateLog()
        {
            var logFile = Path.Combine(_logDirectory, TraceLogFilename);
            if (File.Exists(logFile))
            {
                long fileSize = new FileInfo(logFile).Length;
                // A log at or above the cap is deleted; for example, a 600000-byte log is removed
                // and the restart is then noted.
                if (MAX_LOG_FILE_SIZE <= fileSize)
                {
                    File.Delete(logFile);
                    Trace.TraceInformation("Log File Re-Created " + DateTime.Now);
                }
            }
            else
            {
                Trace.TraceInformation("Log File Created " + DateTime.Now);
            }

            _truncateLogCheck = true;
        }
    }
}
