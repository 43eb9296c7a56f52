/*
 * Backs the settings window. It loads five service settings (log directory, download directory,
 * language, concurrent downloads and scan frequency) through a short-lived DsaClient, exposes them
 * as bindable properties with change notification, and writes them back on save. Each of these
 * five setters sets SettingsHaveChanged, so every bulk load ends by resetting the flag to false.
 * Directory pickers and the save and discard actions are exposed as lazily created RelayCommands.
 * Long directory paths get a shortened copy for display only, while Save sends the full paths.
 * Save also switches the UI culture and then closes the settings window.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DSACore;
using DSAUtility;
using DSATray.Resources;
using WPFLocalizeExtension.Engine;

namespace DSATray.ViewModels
{
    public class ProgramSettingsVm : INotifyPropertyChanged
    {
        #region Private Members

        /// <summary>
        /// Filled on the first read of ConcurrentDownloadOptions and reused afterwards.
        /// </summary>
        private int[] _concurrentDownloadOptions;
        /// <summary>
        /// Built once, on the first read of LanguageOptions. Later culture changes do not rebuild
        /// it, so the system-default entry keeps the text read at that moment.
        /// </summary>
        private ObservableCollection<Language> _languageOptions;
        /// <summary>
        /// One selector serves both directory commands and keeps no state between calls.
        /// </summary>
        private readonly DirectorySelector _directorySelector = new DirectorySelector();
        /// <summary>
        /// Dirty flag for the five saved settings; the display-only fields never touch it.
        /// </summary>
        private bool _settingsHaveChanged;
        private string _logDirectory;
        /// <summary>
        /// Shortened text shown in the window; it is never sent to the service.
        /// </summary>
        private string _displayedLogDirectory;
        private string _downloadDirectory;
        private string _displayedDownloadDirectory;
        private int _concurrentDownloads;
        private int _scanFrequency;
        private LanguageSetting _language;

        /// <summary>
        /// Each command field starts null, is created on the first access of its property, and is
        /// then reused, so bindings see one instance.
        /// </summary>
        private RelayCommand _saveCommand;
        private RelayCommand _changeLogDirectoryCommand;
        private RelayCommand _changeDownloadDirectoryCommand;
        private RelayCommand _discardCommand;

        #endregion

        #region Public Members

        /// <summary>
        /// All reads happen inside one using block, so the client is disposed as soon as the five
        /// values are in.
        /// </summary>
        public ProgramSettingsVm()
        {
            using (var dsaClient = new DsaClient())
            {
                //  read settings from the service
                LogDirectory = dsaClient.GetStringSetting(Common.LOG_DIRECTORY_SETTING);
                DownloadDirectory = dsaClient.GetStringSetting(Common.DOWNLOAD_DIRECTORY_SETTING);
                Language = dsaClient.GetLanguageSetting();
                // A null integer setting from the service falls back to 1, the smallest entry of
                // ConcurrentDownloadOptions.
                ConcurrentDownloads = dsaClient.GetIntSetting(Common.CONCURRENT_DOWNLOADS_SETTING) ?? 1;
                // The enum is kept as its integer value for binding; Save casts it back to
                // AutoCheckScanFrequency.
                ScanFrequency = (int)dsaClient.GetAutoCheckScanFrequencySetting();
            }

            //  get the current directory
            DownloadDirectory = DownloadController.GetDownloadDirectory(DownloadDirectory);

            // clamp the download directory string for when the length is too long
            DisplayedDownloadDirectory = SetDisplayedDirectory(DownloadDirectory);

            // clamp the log directory string for when the length is too long
            DisplayedLogDirectory = SetDisplayedDirectory(LogDirectory);


            // This must stay last: each setter above marked the settings as changed, but a freshly
            // loaded form has nothing to save.
            SettingsHaveChanged = false;
        }

        public bool SettingsHaveChanged
        {
            get => _settingsHaveChanged;
            set
            {
                _settingsHaveChanged = value;
                RaisePropertyChanged(nameof(SettingsHaveChanged));
            }
        }

        public string LogDirectory
        {
            get => _logDirectory;
            set
            {
                _logDirectory = value;

                // Nothing compares the old and new values, so assigning the same path still counts
                // as a change; the other saved settings behave the same way.
                SettingsHaveChanged = true;
                RaisePropertyChanged(nameof(LogDirectory));
            }
        }

        /// <summary>
        /// Display copy of LogDirectory. Callers must refresh it themselves, because the
        /// LogDirectory setter does not.
        /// </summary>
        public string DisplayedLogDirectory
        {
            get => _displayedLogDirectory;
            set
            {
                _displayedLogDirectory = value;
                RaisePropertyChanged(nameof(DisplayedLogDirectory));
            }
        }

        public string DownloadDirectory
        {
            get => _downloadDirectory;
            set
            {
                _downloadDirectory = value;

                SettingsHaveChanged = true;
                RaisePropertyChanged(nameof(DownloadDirectory));
            }
        }

        public string DisplayedDownloadDirectory
        {
            get => _displayedDownloadDirectory;
            set
            {
                _displayedDownloadDirectory = value;
                RaisePropertyChanged(nameof(DisplayedDownloadDirectory));
            }
        }

        /// <summary>
        /// The setter accepts any int; the choices the window offers come from
        /// ConcurrentDownloadOptions.
        /// </summary>
        public int ConcurrentDownloads
        {
            get => _concurrentDownloads;
            set
            {
                _concurrentDownloads = value;

                SettingsHaveChanged = true;
                RaisePropertyChanged(nameof(ConcurrentDownloads));
            }
        }

        public int ScanFrequency
        {
            get => _scanFrequency;
            set
            {
                _scanFrequency = value;

                SettingsHaveChanged = true;
                RaisePropertyChanged(nameof(ScanFrequency));
            }
        }

        public LanguageSetting Language
        {
            get => _language;
            set
            {
                _language = value;

                SettingsHaveChanged = true;
                RaisePropertyChanged(nameof(Language));
            }
        }

        /// <summary>
        /// The first entry maps to LanguageSetting.SystemDefault and shows localized text. The
        /// other entries show each language in its own script, so they read the same in any UI
        /// culture.
        /// </summary>
        public ObservableCollection<Language> LanguageOptions =>
            _languageOptions ?? (_languageOptions =
                new ObservableCollection<Language>
                {
                    //  System Default
                    new Language
                    {
                        // With this Name, ToString shows the entry as "unset - " followed by the
                        // localized default text.
                        Name = "unset",
                        LanguageEnum = LanguageSetting.SystemDefault,
                        NativeName = Resources.Resources.Settings_DropdownDefaultText
                    },
                    // English
                    new Language
                    {
                        Name = "en",
                        LanguageEnum = LanguageSetting.En,
                        NativeName = "English"
                    },
                    // French
                    new Language
                    {
                        Name = "fr",
                        LanguageEnum = LanguageSetting.Fr,
                        NativeName = "Français"
                    },
                    // German
                    new Language
                    {
                        Name = "de",
                        LanguageEnum = LanguageSetting.De,
                        NativeName = "Deutsch"
                    },
                    // Spanish
                    new Language
                    {
                        Name = "es",
                        LanguageEnum = LanguageSetting.Es,
                        NativeName = "Español"
                    },
                    // Italian
                    new Language
                    {
                        Name = "it",
                        LanguageEnum = LanguageSetting.It,
                        NativeName = "Italiano"
                    },
                    // Brazilian Portuguese
                    new Language
                    {
                        Name = "pt-BR",
                        LanguageEnum = LanguageSetting.PtBr,
                        NativeName = "Português (Brasil)"
                    },
                    // Korean
                    new Language
                    {
                        Name = "ko",
                        LanguageEnum = LanguageSetting.Ko,
                        NativeName = "한국어"
                    },
                    // Japanese
                    new Language
                    {
                        Name = "ja",
                        LanguageEnum = LanguageSetting.Ja,
                        NativeName = "日本語"
                    },
                    // Russian
                    new Language
                    {
                        Name = "ru",
                        LanguageEnum = LanguageSetting.Ru,
                        NativeName = "Pусский"
                    },
                    // Simplified Chinese
                    new Language
                    {
                        Name = "zh-CN",
                        LanguageEnum = LanguageSetting.ZhCn,
                        NativeName = "简体中文"
                    },
                    // Traditional Chinese
                    new Language
                    {
                        Name = "zh-TW",
                        LanguageEnum = LanguageSetting.ZhTw,
                        NativeName = "繁體中文"
                    }
                });

        /// <summary>
        /// No CanExecute predicate is given, so saving is always enabled, whatever
        /// SettingsHaveChanged says.
        /// </summary>
        public ICommand SaveCommand =>
            _saveCommand ?? (_saveCommand = new RelayCommand(param =>
            {
                Save();
            }));

        public ICommand ChangeLogDirectoryCommand =>
            _changeLogDirectoryCommand ?? (_changeLogDirectoryCommand = new RelayCommand(param =>
            {
                // The current path preselects the folder in the dialog when that folder exists.
                var directory = _directorySelector.GetDirectory(LogDirectory);
                // A cancelled dialog returns null, which leaves both the path and its display copy
                // unchanged.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                // Assigning the path marks the settings as changed. The display copy has to be
                // refreshed here as well, since the setter does not do it.
                LogDirectory = directory;
                DisplayedLogDirectory = SetDisplayedDirectory(directory);

                //
                // write the new log location to disk when we save.
                //
            }));

        public ICommand ChangeDownloadDirectoryCommand =>
            _changeDownloadDirectoryCommand ?? (_changeDownloadDirectoryCommand = new RelayCommand(param =>
            {
                var directory = _directorySelector.GetDirectory(DownloadDirectory);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                // Same flow as for the log directory: the chosen path is only held here, and the
                // service receives it on Save.
                DownloadDirectory = directory;
                DisplayedDownloadDirectory = SetDisplayedDirectory(directory);

                //
                // write the new download location to disk when we save.
                //
            }));

        public ICommand DiscardCommand =>
            _discardCommand ?? (_discardCommand = new RelayCommand(param =>
            {
                Discard();
            }));

        /// <summary>
        /// Fixed choices of 1 to 5 concurrent downloads.
        /// </summary>
        public int[] ConcurrentDownloadOptions =>
            _concurrentDownloadOptions ?? (_concurrentDownloadOptions = new[]
            {1, 2, 3, 4, 5});

        #endregion

        #region Private Methods

        /// <summary>
        /// The null-conditional call means raising the event with no subscribers does nothing.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Public, so it can be called outside SaveCommand; the command only forwards to it.
        /// </summary>
        public void Save()
        {
            try
            {
                using (var dsaClient = new DsaClient())
                {
                    //  write settings to the service
                    dsaClient.SetStringSetting(Common.LOG_DIRECTORY_SETTING, LogDirectory);
                    // The writes are separate service calls made in this order. If one throws, the
                    // settings already sent stay stored and the remaining ones are skipped.
                    dsaClient.SetStringSetting(Common.DOWNLOAD_DIRECTORY_SETTING, DownloadDirectory);
                    dsaClient.SetLanguageSetting(Language);
                    dsaClient.SetIntSetting(Common.CONCURRENT_DOWNLOADS_SETTING, ConcurrentDownloads);
                    // Casts the bound integer back to the enum; a C# enum cast does not check that
                    // the value is a defined member.
                    dsaClient.SetAutoCheckScanFrequencySetting((AutoCheckScanFrequency) ScanFrequency);
                    

                    //
                    // Update the current UI culture 
                    // so that text updates to new selected language.
                    //
                    CultureInfo.CurrentCulture.ClearCachedData();
                    // The service turns the setting and the current UI culture name into a culture
                    // name. GetCultureInfo throws on an unknown name, and that lands in the catch.
                    var culture = CultureInfo.GetCultureInfo(dsaClient.GetCultureFromLanguageSetting(Language, CultureInfo.CurrentUICulture.Name));
                    // Setting the localization dictionary's culture updates the text bound through
                    // it, so the windows relabel in the new language.
                    LocalizeDictionary.Instance.Culture = culture;
                }

                // Reached only when every write and the culture switch succeeded. On an earlier
                // failure the flag stays true and the window stays open.
                SettingsHaveChanged = false;

                // Closes the first SettingsScreen in the application's window list.
                Application.Current.Windows
                    .OfType<SettingsScreen>()
                    .First()
                    //  close current window
                    .Close();
            }
            catch (Exception ex)
            {
                // The log gets the full exception text, while the user sees only the localized
                // save-failure message.
                LoggingController.TraceError($"Failed to save settings: {ex}");
                MessageBox.Show(Resources.Resources.Settings_SaveFailure);
            }
        }

        /// <summary>
        /// Reloads the same values as the constructor, which undoes unsaved edits without closing
        /// the window.
        /// </summary>
        private void Discard()
        {
            try
            {
                using (var dsaClient = new DsaClient())
                {
                    //  read settings from the service
                    LogDirectory = dsaClient.GetStringSetting(Common.LOG_DIRECTORY_SETTING);
                    DownloadDirectory = dsaClient.GetStringSetting(Common.DOWNLOAD_DIRECTORY_SETTING);
                    Language = dsaClient.GetLanguageSetting();
                    // Same fallback to 1 as in the constructor.
                    ConcurrentDownloads = dsaClient.GetIntSetting(Common.CONCURRENT_DOWNLOADS_SETTING) ?? 1;
                    ScanFrequency = (int)dsaClient.GetAutoCheckScanFrequencySetting();
                }

                //  get the current directory
                DownloadDirectory = DownloadController.GetDownloadDirectory(DownloadDirectory);

                DisplayedDownloadDirectory = SetDisplayedDirectory(DownloadDirectory);
                DisplayedLogDirectory = SetDisplayedDirectory(LogDirectory);

                // Reset last, because the setters above have just set the flag to true.
                SettingsHaveChanged = false;
            }
            catch (Exception ex)
            {
                LoggingController.TraceError($"Failed to discard settings changes: {ex}");
                MessageBox.Show(Resources.Resources.Settings_DiscardFailure);
            }
        }

        /// <summary>
        /// Paths over 60 characters become the segment before the first separator, "..." and the
        /// segment after the last separator, joined by Path.Combine. A path of 60 characters or
        /// fewer is returned as is, so a 75-character path is shortened and a 60-character one is
        /// not. The argument must not be null, since its Length is read first.
        /// </summary>
        string SetDisplayedDirectory(string directory)
        {
            if (directory.Length > 60)
            {
                // When a path ends with a separator, its last segment is empty, so only the first
                // segment and "..." remain visible.
                var shortenedDirectoryString = directory.Split(Path.DirectorySeparatorChar);
                return Path.Combine(shortenedDirectoryString.First(), "...", shortenedDirectoryString.Last());
            }

            return directory;
        }

        #endregion


        /// <summary>
        /// Raised by RaisePropertyChanged on every property set; this is how WPF bindings learn of
        /// changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
