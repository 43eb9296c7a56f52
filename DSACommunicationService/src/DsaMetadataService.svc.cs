/*
 * Exposes one WCF service whose operations each hand off to a controller or REST service class and
 * return that result unchanged. Settings are read and written through static SettingsController
 * properties, picked by the setting-name constants in Common. The string and int getters swallow
 * any exception and return null. The matching setters turn failures into a FaultException that
 * carries the setting name. Any setting name they do not recognise is ignored without an error.
 */
using System;
using DSACore;
using DSACore.WcfModels;
using DSAUtility;
using System.ServiceModel;

namespace DSACommunicationService
{
    /// <summary>
    /// Has no fields; each call builds any controller it needs, so nothing is kept between calls in
    /// this class itself.
    /// </summary>
    public class Dsa : IDsa
    {
        public InstallDetail GetInstallDetail(ulong sessionId, int recordId)
        {
            return new DSARestService.Install().GetInstallDetail(sessionId, recordId);
        }

        public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory)
        {
            new DSARestService.Download().SetSessionDownloadDirectory(sessionId, downloadDirectory);
        }

        public AutoDetectDetails GetLastScanDetails()
        {
            return AutoCheckScanController.GetAutoDetectDetails();
        }

        /// <summary>
        /// The version details filled in through the out argument are thrown away; clients wanting
        /// them call GetVersionDetails, which makes a second, separate controller call.
        /// </summary>
        public bool IsLatestDsa()
        {
            DsaVersionDetails versionDetails;
            return new SelfUpdateController().IsLatestDsa(out versionDetails);
        }

        public DsaVersionDetails GetVersionDetails()
        {
            return new SelfUpdateController().GetVersionDetails();
        }

        public string GetStringSetting(string setting)
        {
            // The caller gets null both for a name that matches no case and for a read that threw,
            // so the two cannot be told apart.
            try
            {
                switch (setting)
                {
                    case Common.LOG_DIRECTORY_SETTING:
                        return SettingsController.LogDirectory;
                    case Common.DOWNLOAD_DIRECTORY_SETTING:
                        return SettingsController.DownloadDirectory;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        public int? GetIntSetting(string setting)
        {
            try
            {
                // Only the concurrent-downloads name is recognised; any other name falls through
                // to null.
                if (setting == Common.CONCURRENT_DOWNLOADS_SETTING)
                    return SettingsController.ConcurrentDownloads;
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Unlike the string and int getters, this reads the setting without a try block, so
        /// exceptions are not turned into null.
        /// </summary>
        public AutoCheckScanFrequency GetAutoCheckScanFrequencySetting()
        {
            return SettingsController.AutoCheckScanFrequency;
        }

        public LanguageSetting GetLanguageSetting()
        {
            return SettingsController.LanguageSetting;
        }

        public void SetStringSetting(string setting, string value)
        {
            // A name matching neither case leaves every setting unchanged and raises no fault.
            try
            {
                switch (setting)
                {
                    case Common.LOG_DIRECTORY_SETTING:
                        SettingsController.LogDirectory = value;
                        break;
                    case Common.DOWNLOAD_DIRECTORY_SETTING:
                        SettingsController.DownloadDirectory = value;
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the exception message reaches the client, prefixed with the setting name,
                // for example "X was not saved: <message>".
                throw new FaultException($"{setting} was not saved: {e.Message}");
            }
        }

        public void SetIntSetting(string setting, int value)
        {
            try
            {
                if (setting == Common.CONCURRENT_DOWNLOADS_SETTING)
                    SettingsController.ConcurrentDownloads = value;
            }
            catch (Exception e)
            {
                throw new FaultException($"{setting} was not saved: {e.Message}");
            }
        }

        /// <summary>
        /// No try block here, so a failing assignment is not wrapped in the "was not saved" fault
        /// the other setters use.
        /// </summary>
        public void SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency value)
        {
            SettingsController.AutoCheckScanFrequency = value;
        }

        public void SetLanguageSetting(LanguageSetting languageSetting)
        {
            SettingsController.LanguageSetting = languageSetting;
        }

        public string GetCultureFromLanguageSetting(LanguageSetting languageSetting, string currentCultureName)
        {
            UserLanguage lang;

            // SystemDefault is resolved through the client's current culture name; any other value
            // is cast straight to UserLanguage by its underlying number, so the two enums' values
            // must line up.
            if (languageSetting == LanguageSetting.SystemDefault)
            {
                lang = SettingsController.GetSupportedLanguage(languageSetting, currentCultureName);
            }
            else
            {
                lang = (UserLanguage)languageSetting;
            }

            // The chosen language becomes a supported-language string first, which the
            // localization controller then turns into the culture name returned.
            return new LocalizationController().CultureStringFromLanguage(SettingsController.GetSupportedLanguageString(lang));
        }
    }

    /// <summary>
    /// Combines the five smaller contracts so a single endpoint exposes all their operations.
    /// </summary>
    [ServiceContract]
    public interface IDsa : ISettings, ISelfUpdate, IDownload, IInstall, INotification
    {
    }

    [ServiceContract]
    public interface IInstall
    {
        [OperationContract]
        InstallDetail GetInstallDetail(ulong sessionId, int recordId);
    }

    /// <summary>
    /// Besides the typed operations, string and int settings are addressed by a name string rather
    /// than by one operation per setting.
    /// </summary>
    [ServiceContract]
    public interface ISettings
    {
        [OperationContract]
        string GetStringSetting(string setting);

        [OperationContract]
        int? GetIntSetting(string setting);

        [OperationContract]
        AutoCheckScanFrequency GetAutoCheckScanFrequencySetting();

        [OperationContract]
        LanguageSetting GetLanguageSetting();

        [OperationContract]
        void SetStringSetting(string setting, string value);

        [OperationContract]
        void SetIntSetting(string setting, int value);

        [OperationContract]
        void SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency value);

        [OperationContract]
        void SetLanguageSetting(LanguageSetting languageSetting);

        [OperationContract]
        string GetCultureFromLanguageSetting(LanguageSetting languageSetting, string currentCultureName);
    }

    [ServiceContract]
    public interface ISelfUpdate
    {
        [OperationContract]
        bool IsLatestDsa();

        [OperationContract]
        DsaVersionDetails GetVersionDetails();
    }

    [ServiceContract]
    public interface IDownload
    {
        [OperationContract]
        void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory);
    }

    [ServiceContract]
    public interface INotification
    {
        [OperationContract]
        AutoDetectDetails GetLastScanDetails();
    }
}
