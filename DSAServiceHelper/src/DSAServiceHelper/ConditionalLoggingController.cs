using DSAUtility;

namespace DSAServiceHelper
{
    /// <summary>
    /// Conditionally logs based on whether or not DSA settings are passed
    /// </summary>
    class ConditionalLoggingController
    {
        /// <summary>
        /// Gets or sets a value indicating whether to skip logging
        /// </summary>
        public static bool DontLog { get; set; }

        /// <summary>
        /// Logs an information message
        /// </summary>
        /// <param name="message">Information to be logged</param>
        public static void TraceInformation(string message)
        {
            // DontLog is static, so setting it silences every caller in the process; messages sent
            // while it is true are discarded, not kept for later.
            if (!DontLog)
            {
                LoggingController.TraceInformation(message, null);
            }
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        /// <param name="message">Warning message to be logged</param>
        public static void TraceWarning(string message)
        {
            if (!DontLog)
            {
                LoggingController.TraceWarning(message, null);
            }
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="message">Error message to be logged</param>
        public static void TraceError(string message)
        {
            // Errors get no exception: they are dropped like information and warnings whenever
            // DontLog is true.
            if (!DontLog)
            {
                LoggingController.TraceError(message, false, null);
            }
        }
    }
}
