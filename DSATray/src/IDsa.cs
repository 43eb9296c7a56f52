/// <summary>
/// Declares the client side of a WCF service contract that joins settings, self-update, download,
/// install and notification operations under one interface, as the contract names inside the Action
/// values show. Every operation comes as a blocking method and a Task-returning Async twin. Both
/// carry the same Action and ReplyAction, so they reach the same remote operation.
/// ConfigurationName ties the contract to its endpoint entry in the application configuration.
/// ProgramSettingsVm calls the settings operations by these names through DsaClient: the getters
/// when the form loads or is discarded, and the setters and the culture lookup on save.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="IDsa")]
public interface IDsa {
    
    /// <summary>
    /// Reads a string setting by key. The keys in use include the log and download directory
    /// constants from Common.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetStringSetting", ReplyAction="http://tempuri.org/ISettings/GetStringSettingResponse")]
    string GetStringSetting(string setting);
    
    /// <summary>
    /// Task form of GetStringSetting; it has the same Action, so the service handles both the same
    /// way.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetStringSetting", ReplyAction="http://tempuri.org/ISettings/GetStringSettingResponse")]
    System.Threading.Tasks.Task<string> GetStringSettingAsync(string setting);
    
    /// <summary>
    /// The nullable return lets the service answer without a number; ProgramSettingsVm turns a null
    /// into 1.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetIntSetting", ReplyAction="http://tempuri.org/ISettings/GetIntSettingResponse")]
    System.Nullable<int> GetIntSetting(string setting);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetIntSetting", ReplyAction="http://tempuri.org/ISettings/GetIntSettingResponse")]
    System.Threading.Tasks.Task<System.Nullable<int>> GetIntSettingAsync(string setting);
    
    /// <summary>
    /// Returns the scan frequency as the DSACore enum, so the client needs the same enum type as
    /// the service.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetAutoCheckScanFrequencySetting", ReplyAction="http://tempuri.org/ISettings/GetAutoCheckScanFrequencySettingResponse")]
    DSACore.AutoCheckScanFrequency GetAutoCheckScanFrequencySetting();
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetAutoCheckScanFrequencySetting", ReplyAction="http://tempuri.org/ISettings/GetAutoCheckScanFrequencySettingResponse")]
    System.Threading.Tasks.Task<DSACore.AutoCheckScanFrequency> GetAutoCheckScanFrequencySettingAsync();
    
    /// <summary>
    /// Returns the stored language choice; SystemDefault is one of its members.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetLanguageSetting", ReplyAction="http://tempuri.org/ISettings/GetLanguageSettingResponse")]
    DSACore.LanguageSetting GetLanguageSetting();
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetLanguageSetting", ReplyAction="http://tempuri.org/ISettings/GetLanguageSettingResponse")]
    System.Threading.Tasks.Task<DSACore.LanguageSetting> GetLanguageSettingAsync();
    
    /// <summary>
    /// Stores a string setting under the given key. ProgramSettingsVm sends the full directory
    /// paths here, not their shortened display text.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetStringSetting", ReplyAction="http://tempuri.org/ISettings/SetStringSettingResponse")]
    void SetStringSetting(string setting, string value);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetStringSetting", ReplyAction="http://tempuri.org/ISettings/SetStringSettingResponse")]
    System.Threading.Tasks.Task SetStringSettingAsync(string setting, string value);
    
    /// <summary>
    /// Integer counterpart of SetStringSetting; ConcurrentDownloads is written through it.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetIntSetting", ReplyAction="http://tempuri.org/ISettings/SetIntSettingResponse")]
    void SetIntSetting(string setting, int value);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetIntSetting", ReplyAction="http://tempuri.org/ISettings/SetIntSettingResponse")]
    System.Threading.Tasks.Task SetIntSettingAsync(string setting, int value);
    
    /// <summary>
    /// Takes the enum, so ProgramSettingsVm casts its integer property back before calling.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetAutoCheckScanFrequencySetting", ReplyAction="http://tempuri.org/ISettings/SetAutoCheckScanFrequencySettingResponse")]
    void SetAutoCheckScanFrequencySetting(DSACore.AutoCheckScanFrequency value);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetAutoCheckScanFrequencySetting", ReplyAction="http://tempuri.org/ISettings/SetAutoCheckScanFrequencySettingResponse")]
    System.Threading.Tasks.Task SetAutoCheckScanFrequencySettingAsync(DSACore.AutoCheckScanFrequency value);
    
    /// <summary>
    /// Stores the language choice. ProgramSettingsVm switches its own UI culture separately after
    /// this call.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetLanguageSetting", ReplyAction="http://tempuri.org/ISettings/SetLanguageSettingResponse")]
    void SetLanguageSetting(DSACore.LanguageSetting languageSetting);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/SetLanguageSetting", ReplyAction="http://tempuri.org/ISettings/SetLanguageSettingResponse")]
    System.Threading.Tasks.Task SetLanguageSettingAsync(DSACore.LanguageSetting languageSetting);
    
    /// <summary>
    /// Maps a language setting and the caller's current culture name to a culture name string,
    /// which the caller passes to CultureInfo.GetCultureInfo.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetCultureFromLanguageSetting", ReplyAction="http://tempuri.org/ISettings/GetCultureFromLanguageSettingResponse")]
    string GetCultureFromLanguageSetting(DSACore.LanguageSetting languageSetting, string currentCultureName);
    
    /// <summary>
    /// Task form of the culture lookup, sharing the blocking call's Action.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISettings/GetCultureFromLanguageSetting", ReplyAction="http://tempuri.org/ISettings/GetCultureFromLanguageSettingResponse")]
    System.Threading.Tasks.Task<string> GetCultureFromLanguageSettingAsync(DSACore.LanguageSetting languageSetting, string currentCultureName);
    
    /// <summary>
    /// Self-update query that answers with a single bool.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISelfUpdate/IsLatestDsa", ReplyAction="http://tempuri.org/ISelfUpdate/IsLatestDsaResponse")]
    bool IsLatestDsa();
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISelfUpdate/IsLatestDsa", ReplyAction="http://tempuri.org/ISelfUpdate/IsLatestDsaResponse")]
    System.Threading.Tasks.Task<bool> IsLatestDsaAsync();
    
    /// <summary>
    /// Returns version details as a DSACore WCF model.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISelfUpdate/GetVersionDetails", ReplyAction="http://tempuri.org/ISelfUpdate/GetVersionDetailsResponse")]
    DSACore.WcfModels.DsaVersionDetails GetVersionDetails();
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISelfUpdate/GetVersionDetails", ReplyAction="http://tempuri.org/ISelfUpdate/GetVersionDetailsResponse")]
    System.Threading.Tasks.Task<DSACore.WcfModels.DsaVersionDetails> GetVersionDetailsAsync();
    
    /// <summary>
    /// Sets a download directory for one session, identified by a 64-bit id.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDownload/SetSessionDownloadDirectory", ReplyAction="http://tempuri.org/IDownload/SetSessionDownloadDirectoryResponse")]
    void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDownload/SetSessionDownloadDirectory", ReplyAction="http://tempuri.org/IDownload/SetSessionDownloadDirectoryResponse")]
    System.Threading.Tasks.Task SetSessionDownloadDirectoryAsync(ulong sessionId, string downloadDirectory);
    
    /// <summary>
    /// Looks up one install record within a session by its integer record id.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstall/GetInstallDetail", ReplyAction="http://tempuri.org/IInstall/GetInstallDetailResponse")]
    DSACore.WcfModels.InstallDetail GetInstallDetail(ulong sessionId, int recordId);
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstall/GetInstallDetail", ReplyAction="http://tempuri.org/IInstall/GetInstallDetailResponse")]
    System.Threading.Tasks.Task<DSACore.WcfModels.InstallDetail> GetInstallDetailAsync(ulong sessionId, int recordId);
    
    /// <summary>
    /// Takes no arguments and returns the details of the most recent scan.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/INotification/GetLastScanDetails", ReplyAction="http://tempuri.org/INotification/GetLastScanDetailsResponse")]
    DSACore.WcfModels.AutoDetectDetails GetLastScanDetails();
    
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/INotification/GetLastScanDetails", ReplyAction="http://tempuri.org/INotification/GetLastScanDetailsResponse")]
    System.Threading.Tasks.Task<DSACore.WcfModels.AutoDetectDetails> GetLastScanDetailsAsync();
}
