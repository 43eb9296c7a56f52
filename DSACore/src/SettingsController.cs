/*
 * Stores the program's settings as string pairs in the executable's appSettings configuration
 * section and exposes each as a typed static property with its own default and validation. Every
 * getter goes through ReadSetting, which yields an empty string for a missing key, so fallbacks
 * trigger on empty. Every setter goes through AddUpdateAppSettings, which saves and refreshes the
 * section. Languages are held as codes in one ordered list whose positions double as the
 * LanguageSetting and UserLanguage values. The class also locates default folders, checks
 * directory write access for the current user, and launches the helper process installed beside
 * the running program.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using DSAUtility;

namespace DSACore
{
    public static class SettingsController
    {
        #region Constants
        /// <summary>
        /// Key names under which each setting lives in appSettings; renaming one leaves any value
        /// already stored under the old name unread.
        /// </summary>
        private const string LoggingDirectoryConst = "LoggingDirectory";
        private const string LanguageConst = "Language";
        private const string ConcurrentDownloadsConst = "ConcurrentDownloads";
        private const string DownloadDirectoryConst = "DownloadDirectory";
        private const string InstallsPendingConst = "InstallsPending";
        private const string OemModeConst = "OemMode";
        private const string RestListenerPortRangeStartConst = "RestListenerPortRangeStart";
        private const string RestListenerPortRangeEndConst = "RestListenerPortRangeEnd";
        private const string AutoCheckScanFrequencyConst = "AutoCheckScanFrequency";
        private const string AutoCheckScanNextScanConst = "AutoCheckScanNextScan";
        private const string AutoCheckScanLastScanConst = "AutoCheckScanLastScan";
        private const string AutoCheckScanUserInitiatedConst = "AutoCheckScanUserInitiated";
        private const string NumberUpdatesAvailableConst = "NumberUpdatesAvailable";

        /// <summary>
        /// Passed by reference to SHGetKnownFolderPath in GetDownloadDirectory; it is a mutable
        /// field because the call takes a ref.
        /// </summary>
        private static Guid _folderDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        #endregion

        #region Properties
        public static string LogDirectory
        {
            get
            {
                var logDir = ReadSetting(LoggingDirectoryConst);
                // An empty or missing setting falls back to a folder under the user's temp path,
                // so ClearDefaults writing "" restores this default.
                if (string.IsNullOrEmpty(logDir))
                {
                    return GetDefaultLoggingDirectory();
                }
                return logDir;
            }
            set
            {
                // The directory must grant the current user Write or FullControl through an access
                // rule; a missing or unreadable directory fails the check, and the setter throws.
                if (IsValidDirectory(value))
                {
                    AddUpdateAppSettings(LoggingDirectoryConst, value);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Order matters: positions in this list are cast to and from LanguageSetting and
        /// UserLanguage, so those values are expected to follow it, and inserting an entry shifts
        /// every later language.
        /// </summary>
        private static readonly List<string> _allowedLanguages = new List<string>() { "en", "fr", "de", "es", "it", "pt-BR", "ja", "ru", "ko", "zh-CN", "zh-TW" };
        public static string Language {
            get
            {
                var language = ReadSetting(LanguageConst);
                if (string.IsNullOrEmpty(language))
                {
                    return GetDefaultLanguage();
                }
                return language;
            }
            set
            {
                // Codes are compared exactly and case-sensitively, so "pt-br" or "fr-CA" is
                // rejected.
                if (_allowedLanguages.Contains(value))
                {
                    AddUpdateAppSettings(LanguageConst, value);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        public static int ConcurrentDownloads
        {
            get
            {
                return Convert.ToInt32(ReadSetting(ConcurrentDownloadsConst));
            }
            set
            {
                // Accepts 1 through 5; ClearDefaults stores 3.
                if (value < 1 || value > 5)
                {
                    throw new ArgumentException();
                }
                AddUpdateAppSettings(ConcurrentDownloadsConst, value.ToString());
            }
        }

        public static string DownloadDirectory
        {
            get
            {
                var downloadDir = ReadSetting(DownloadDirectoryConst);
                // Empty falls back to the user's Downloads known folder, or on older systems to a
                // fixed subfolder of the desktop folder's parent.
                if (string.IsNullOrEmpty(downloadDir))
                {
                    return GetDownloadDirectory();
                }
                return downloadDir;
            }
            set
            {
                if (IsValidDirectory(value))
                {
                    AddUpdateAppSettings(DownloadDirectoryConst, value);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        public static bool InstallsPending
        {
            get
            {
                return Convert.ToBoolean(ReadSetting(InstallsPendingConst));
            }
            set
            {
                AddUpdateAppSettings(InstallsPendingConst, value.ToString());
            }
        }

        public static bool OemMode
        {
            get
            {
                bool oemMode;
                // A missing or unparsable value counts as false; there is no setter, so the value
                // changes only through the configuration file.
                if (bool.TryParse(ReadSetting(OemModeConst), out oemMode))
                {
                    return oemMode;
                }
                return false;
            }
        }

        /// <summary>
        /// Not backed by configuration: it holds whatever the process assigns, and IsLatestDsa
        /// compares the published version against it.
        /// </summary>
        public static Version DsaVersion
        {
            get;
            set;
        }

        public static string DsaVersionString
        {
            get;
            set;
        }

        public static short RestListenerPortRangeStart
        {
            get
            {
                // Read as a 16-bit value, so a stored number outside -32768 to 32767 throws an
                // OverflowException during conversion.
                return Convert.ToInt16(ReadSetting(RestListenerPortRangeStartConst));
            }
        }

        public static short RestListenerPortRangeEnd
        {
            get
            {
                return Convert.ToInt16(ReadSetting(RestListenerPortRangeEndConst));
            }
        }

        public static AutoCheckScanFrequency AutoCheckScanFrequency
        {
            get
            {
                AutoCheckScanFrequency frequency;
                // Parses the enum name as the setter wrote it; an unknown or empty value yields
                // Never.
                if (Enum.TryParse(ReadSetting(AutoCheckScanFrequencyConst), out frequency))
                {
                    return frequency;
                }
                return AutoCheckScanFrequency.Never;
            }
            set
            {
                AddUpdateAppSettings(AutoCheckScanFrequencyConst, value.ToString());
            }
        }

        /// <summary>
        /// The time (UTC) of the next automatic scan, DateTime.MinValue when none is set.
        /// </summary>
        public static DateTime AutoCheckScanNextScan
        {
            get
            {
                return ReadDateTimeSetting(AutoCheckScanNextScanConst);
            }
            set
            {
                // The "o" round-trip format keeps the DateTime's kind or offset, which
                // ReadDateTimeSetting restores before converting to UTC.
                AddUpdateAppSettings(AutoCheckScanNextScanConst, value.ToString("o"));
            }
        }

        /// <summary>
        /// The time (UTC) of the last scan, DateTime.MinValue when there was none.
        /// </summary>
        public static DateTime AutoCheckScanLastScan
        {
            get
            {
                return ReadDateTimeSetting(AutoCheckScanLastScanConst);
            }
            set
            {
                AddUpdateAppSettings(AutoCheckScanLastScanConst, value.ToString("o"));
            }
        }

        /// <summary>
        /// Whether the user started the last scan.
        /// </summary>
        public static bool AutoCheckScanUserInitiated
        {
            get
            {
                bool userInitiated;
                return bool.TryParse(ReadSetting(AutoCheckScanUserInitiatedConst), out userInitiated) && userInitiated;
            }
            set
            {
                AddUpdateAppSettings(AutoCheckScanUserInitiatedConst, value.ToString());
            }
        }

        public static int NumberUpdatesAvailable
        {
            get
            {
                int number;
                // Missing or unparsable text reads as 0.
                return int.TryParse(ReadSetting(NumberUpdatesAvailableConst), out number) ? number : 0;
            }
            set
            {
                AddUpdateAppSettings(NumberUpdatesAvailableConst, value.ToString());
            }
        }

        /// <summary>
        /// The language setting: one of the allowed languages, or SystemDefault when none is set.
        /// </summary>
        public static LanguageSetting LanguageSetting
        {
            get
            {
                var index = _allowedLanguages.IndexOf(ReadSetting(LanguageConst));
                // Empty or unknown codes, including case variants, give SystemDefault; otherwise
                // the list position becomes the enum value, so "de" at position 2 gives 2.
                return index < 0 ? LanguageSetting.SystemDefault : (LanguageSetting)index;
            }
            set
            {
                if (value == LanguageSetting.SystemDefault)
                {
                    // An empty string rather than a code makes Language fall back to
                    // GetDefaultLanguage on the next read.
                    AddUpdateAppSettings(LanguageConst, "");
                }
                else
                {
                    // Goes through the Language setter, so the code is validated and saved exactly
                    // as a direct assignment would be.
                    Language = _allowedLanguages[(int)value];
                }
            }
        }
        #endregion

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetKnownFolderPath(ref Guid id, int flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Empty strings make the directory and language getters compute their defaults; the
        /// download count and pending flag get literal values.
        /// </summary>
        public static void ClearDefaults()
        {
            AddUpdateAppSettings(LoggingDirectoryConst, "");
            AddUpdateAppSettings(LanguageConst, "");
            AddUpdateAppSettings(ConcurrentDownloadsConst, "3");
            AddUpdateAppSettings(DownloadDirectoryConst, "");
            AddUpdateAppSettings(InstallsPendingConst, "false");
        }

        public static string GetDownloadDirectory()
        {
            string downloadDir = null;
            //we need to be able to get to Vista's 'Downloads' folder 
            //bind to Shell32.dll and add this definition in
            if (Environment.OSVersion.Version.Major >= 6)
            {
                IntPtr pathDownloads = IntPtr.Zero;
                // Zero is S_OK; on any other result downloadDir stays null and the method returns
                // null.
                int hr = SHGetKnownFolderPath(ref _folderDownloads, 0, IntPtr.Zero, out pathDownloads);
                if (hr == 0)
                {
                    downloadDir = Marshal.PtrToStringUni(pathDownloads);
                    // The shell allocates the path buffer with the COM task allocator, so it is
                    // freed only after the string has been copied out.
                    Marshal.FreeCoTaskMem(pathDownloads);
                }
            }
            else
            {
                // Takes the parent of the desktop folder, normally the user profile, and appends a
                // fixed subfolder name.
                downloadDir = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                downloadDir = Path.Combine(downloadDir, "Intel_Drivers");
            }
            return downloadDir;
        }

        /// <summary>
        /// Gets the language of a setting, or for SystemDefault the allowed language nearest to a culture name, else English.
        /// </summary>
        public static UserLanguage GetSupportedLanguage(LanguageSetting languageSetting, string cultureName)
        {
            if (languageSetting != LanguageSetting.SystemDefault)
            {
                // Any explicit setting maps straight across, since both enums share the list's
                // positions.
                return (UserLanguage)languageSetting;
            }

            // Exact match first, ignoring case, so "FR" matches "fr" at position 1.
            var index = _allowedLanguages.FindIndex(l => string.Equals(l, cultureName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                var neutral = (cultureName ?? "").Split('-')[0];
                // Falls back to the part before the first hyphen, compared with each entry's same
                // part: "fr-CA" finds "fr", "pt-PT" finds "pt-BR", and "zh-HK" finds "zh-CN"
                // because it comes before "zh-TW". A null culture becomes "", matches nothing and
                // gives En.
                index = _allowedLanguages.FindIndex(l => string.Equals(l.Split('-')[0], neutral, StringComparison.OrdinalIgnoreCase));
            }
            return index < 0 ? UserLanguage.En : (UserLanguage)index;
        }

        public static string GetSupportedLanguageString(UserLanguage language)
        {
            // Inverse of the cast in GetSupportedLanguage; a value outside the list's range throws
            // an ArgumentOutOfRangeException.
            return _allowedLanguages[(int)language];
        }

        /// <summary>
        /// Starts DSAServiceHelper in the user's session to resolve the download directory of a session.
        /// The helper answers through the WCF call SetSessionDownloadDirectory.
        /// </summary>
        public static void ResolveSystemDownloadDirectory(ulong sessionId)
        {
            // The returned handle is disposed at once; the answer arrives later through the
            // helper's call, not from this method.
            StartServiceHelper($"{Common.RESOLVE_DOWNLOAD_DIRECTORY_COMMAND} {sessionId}").Dispose();
        }

        /// <summary>
        /// Starts DSAServiceHelper, which is installed beside the running program.
        /// </summary>
        internal static Process StartServiceHelper(string arguments)
        {
            // GetEntryAssembly can be null when the entry point is not managed, hence the fallback
            // to this assembly's location.
            var directory = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            var helperPath = Path.Combine(directory, Common.DSA_SERVICE_HELPER_EXE_FILENAME);
            LoggingController.TraceInformation($"Starting {helperPath} {arguments}");
            // Callers own the returned Process and dispose it; disposing releases the handle
            // without stopping the helper.
            return Process.Start(new ProcessStartInfo(helperPath, arguments) { UseShellExecute = false, CreateNoWindow = true });
        }

        private static DateTime ReadDateTimeSetting(string key)
        {
            DateTime value;
            // RoundtripKind keeps the stored kind, so a UTC value stays UTC and a local or offset
            // value is converted; ToUniversalTime treats Unspecified values as local.
            if (DateTime.TryParse(ReadSetting(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
            {
                return value.ToUniversalTime();
            }
            // MinValue stands for no stored time, as the property summaries state.
            return DateTime.MinValue;
        }

        private static string GetDefaultLanguage()
        {
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            // Only an exact culture name counts here, so "fr-CA" yields "en" even though
            // GetSupportedLanguage would map it to "fr".
            if (_allowedLanguages.Contains(currentCulture.Name))
            {
                return currentCulture.Name;
            }
            return "en";
        }

        private static string GetDefaultLoggingDirectory()
        {
            return Path.Combine(Path.GetTempPath(), LoggingController.LOG_DIRECTORY_NAME);
        }

        private static bool IsValidDirectory(string directory)
        {
            // Passes when any single rule for the user or one of the user's groups grants
            // FullControl or Write.
            return (HasAccessPermission(directory, FileSystemRights.FullControl) ||
                    HasAccessPermission(directory, FileSystemRights.Write));
        }
        
        private static bool HasAccessPermission(string directory, FileSystemRights permission)
        {
            try
            {
                // Takes explicit and inherited rules as SIDs, so they compare directly with the
                // user's SID and group SIDs.
                AuthorizationRuleCollection rules = Directory.GetAccessControl(directory).GetAccessRules(true, true, typeof(SecurityIdentifier));
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                foreach (FileSystemAccessRule rule in rules)
                {
                    // A rule must carry every bit of the requested right; rules are checked one at
                    // a time, so rights split across several rules do not add up.
                    if ((rule.IdentityReference.Equals(currentUser.User) || currentUser.Groups != null && currentUser.Groups.Contains(rule.IdentityReference)) &&
                        (rule.FileSystemRights & permission) == permission)
                        return true;
                }
            }
            catch
            {
                // If an exception was hit, assume the user doesn't have permission
            }
            return false;
        }

        private static string ReadSetting(string key)
        {
            try
            {
                // Opens the configuration on each read; a missing key yields "" rather than null.
                return ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value ?? "";
            }
            catch (ConfigurationErrorsException)
            {
                // Returns "" like a missing key, so each getter's fallback applies.
                LoggingController.TraceError("Unable to load application setting: " + key, false);
                return "";
            }
        }

        private static void AddUpdateAppSettings(string key, string value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                // Modified mode writes only changed settings; RefreshSection makes later reads
                // through ConfigurationManager reload the section.
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                // The failure is logged and swallowed, so property setters return normally even
                // when nothing was saved.
                LoggingController.TraceError("Error writing app settings: Key:" + key + " Value: " + value, false);
            }
        }
    }
}
