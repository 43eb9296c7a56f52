/*
 * Holds shared string constants: the install directory, executable, service and process names,
 * command words, the tray log file name, setting keys and a prefix for extraction directories.
 * Each is a const, so its value is compiled into every assembly that uses it, and changing one
 * means rebuilding those callers too.
 */
namespace DSAUtility
{
    public static class Common
    {
        public const string DSA_INSTALL_DIR = "Intel Driver and Support Assistant";
        public const string DSA_TRAY_EXE_FILENAME = "DSATray.exe";
        public const string DSA_SERVICE_HELPER_EXE_FILENAME = "DSAServiceHelper.exe";
        public const string DSA_SERVICE_NAME = "DSAService";
        public const string DSA_TRAY_PROCESS_NAME = "DSATray";

        public const string RESOLVE_DOWNLOAD_DIRECTORY_COMMAND = "resolve";
        public const string SELF_UPDATE_COMMAND = "selfupdate";
        public const string INSTALL_COMMAND = "install";
        public const string INSTALL_STARTUP_COMMAND = "installstartup";
        public const string TRAY_LOG_FILE = "dsaTray.log";
        public const string LOG_DIRECTORY_SETTING = "LogDirectory";
        public const string DOWNLOAD_DIRECTORY_SETTING = "DownloadDirectory";
        public const string CONCURRENT_DOWNLOADS_SETTING = "ConcurrentDownloads";
        public const string ZIP_EXTRACT_DIRECTORY_PREFIX = "extract";
    }
}
