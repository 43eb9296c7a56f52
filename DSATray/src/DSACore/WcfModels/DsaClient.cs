[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class DsaClient : System.ServiceModel.ClientBase<IDsa>, IDsa, System.IDisposable {
    
    public DsaClient() {
    }
    
    public DsaClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public DsaClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public DsaClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public DsaClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public string GetStringSetting(string setting) {
        return base.Channel.GetStringSetting(setting);
    }
    
    public System.Threading.Tasks.Task<string> GetStringSettingAsync(string setting) {
        return base.Channel.GetStringSettingAsync(setting);
    }
    
    public System.Nullable<int> GetIntSetting(string setting) {
        return base.Channel.GetIntSetting(setting);
    }
    
    public System.Threading.Tasks.Task<System.Nullable<int>> GetIntSettingAsync(string setting) {
        return base.Channel.GetIntSettingAsync(setting);
    }
    
    public DSACore.AutoCheckScanFrequency GetAutoCheckScanFrequencySetting() {
        return base.Channel.GetAutoCheckScanFrequencySetting();
    }
    
    public System.Threading.Tasks.Task<DSACore.AutoCheckScanFrequency> GetAutoCheckScanFrequencySettingAsync() {
        return base.Channel.GetAutoCheckScanFrequencySettingAsync();
    }
    
    public DSACore.LanguageSetting GetLanguageSetting() {
        return base.Channel.GetLanguageSetting();
    }
    
    public System.Threading.Tasks.Task<DSACore.LanguageSetting> GetLanguageSettingAsync() {
        return base.Channel.GetLanguageSettingAsync();
    }
    
    public void SetStringSetting(string setting, string value) {
        base.Channel.SetStringSetting(setting, value);
    }
    
    public System.Threading.Tasks.Task SetStringSettingAsync(string setting, string value) {
        return base.Channel.SetStringSettingAsync(setting, value);
    }
    
    public void SetIntSetting(string setting, int value) {
        base.Channel.SetIntSetting(setting, value);
    }
    
    public System.Threading.Tasks.Task SetIntSettingAsync(string setting, int value) {
        return base.Channel.SetIntSettingAsync(setting, value);
    }
    
    public void SetAutoCheckScanFrequencySetting(DSACore.AutoCheckScanFrequency value) {
        base.Channel.SetAutoCheckScanFrequencySetting(value);
    }
    
    public System.Threading.Tasks.Task SetAutoCheckScanFrequencySettingAsync(DSACore.AutoCheckScanFrequency value) {
        return base.Channel.SetAutoCheckScanFrequencySettingAsync(value);
    }
    
    public void SetLanguageSetting(DSACore.LanguageSetting languageSetting) {
        base.Channel.SetLanguageSetting(languageSetting);
    }
    
    public System.Threading.Tasks.Task SetLanguageSettingAsync(DSACore.LanguageSetting languageSetting) {
        return base.Channel.SetLanguageSettingAsync(languageSetting);
    }
    
    public string GetCultureFromLanguageSetting(DSACore.LanguageSetting languageSetting, string currentCultureName) {
        return base.Channel.GetCultureFromLanguageSetting(languageSetting, currentCultureName);
    }
    
    public System.Threading.Tasks.Task<string> GetCultureFromLanguageSettingAsync(DSACore.LanguageSetting languageSetting, string currentCultureName) {
        return base.Channel.GetCultureFromLanguageSettingAsync(languageSetting, currentCultureName);
    }
    
    public bool IsLatestDsa() {
        return base.Channel.IsLatestDsa();
    }
    
    public System.Threading.Tasks.Task<bool> IsLatestDsaAsync() {
        return base.Channel.IsLatestDsaAsync();
    }
    
    public DSACore.WcfModels.DsaVersionDetails GetVersionDetails() {
        return base.Channel.GetVersionDetails();
    }
    
    public System.Threading.Tasks.Task<DSACore.WcfModels.DsaVersionDetails> GetVersionDetailsAsync() {
        return base.Channel.GetVersionDetailsAsync();
    }
    
    public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory) {
        base.Channel.SetSessionDownloadDirectory(sessionId, downloadDirectory);
    }
    
    public System.Threading.Tasks.Task SetSessionDownloadDirectoryAsync(ulong sessionId, string downloadDirectory) {
        return base.Channel.SetSessionDownloadDirectoryAsync(sessionId, downloadDirectory);
    }
    
    public DSACore.WcfModels.InstallDetail GetInstallDetail(ulong sessionId, int recordId) {
        return base.Channel.GetInstallDetail(sessionId, recordId);
    }
    
    public System.Threading.Tasks.Task<DSACore.WcfModels.InstallDetail> GetInstallDetailAsync(ulong sessionId, int recordId) {
        return base.Channel.GetInstallDetailAsync(sessionId, recordId);
    }
    
    public DSACore.WcfModels.AutoDetectDetails GetLastScanDetails() {
        return base.Channel.GetLastScanDetails();
    }
    
    public System.Threading.Tasks.Task<DSACore.WcfModels.AutoDetectDetails> GetLastScanDetailsAsync() {
        return base.Channel.GetLastScanDetailsAsync();
    }

    void System.IDisposable.Dispose()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }
        try
        {
            if (State != System.ServiceModel.CommunicationState.Faulted)
            {
                Close();
            }
        }
        finally
        {
            if (State != System.ServiceModel.CommunicationState.Closed)
            {
                Abort();
            }
        }
    }

    ~DsaClient()
    {
        Dispose(false);
    }
}

namespace DSACore.WcfModels {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DsaVersionDetails", Namespace="http://schemas.datacontract.org/2004/07/DSACore.WcfModels")]
    public class DsaVersionDetails : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        private string DownloadUrlField;

        private bool Is32BitAppField;

        private bool IsCriticalUpdateField;

        private string LaunchFilePathField;

        private System.Version VersionNumberField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DownloadUrl {
            get {
                return this.DownloadUrlField;
            }
            set {
                this.DownloadUrlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Is32BitApp {
            get {
                return this.Is32BitAppField;
            }
            set {
                this.Is32BitAppField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsCriticalUpdate {
            get {
                return this.IsCriticalUpdateField;
            }
            set {
                this.IsCriticalUpdateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LaunchFilePath {
            get {
                return this.LaunchFilePathField;
            }
            set {
                this.LaunchFilePathField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Version VersionNumber {
            get {
                return this.VersionNumberField;
            }
            set {
                this.VersionNumberField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InstallDetail", Namespace="http://schemas.datacontract.org/2004/07/DSACore.WcfModels")]
    public class InstallDetail : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        private string CommandParametersField;

        private string DownloadDirectoryField;

        private string FileHashField;

        private string FileNameField;

        private long FileSizeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CommandParameters {
            get {
                return this.CommandParametersField;
            }
            set {
                this.CommandParametersField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DownloadDirectory {
            get {
                return this.DownloadDirectoryField;
            }
            set {
                this.DownloadDirectoryField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileHash {
            get {
                return this.FileHashField;
            }
            set {
                this.FileHashField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileName {
            get {
                return this.FileNameField;
            }
            set {
                this.FileNameField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long FileSize {
            get {
                return this.FileSizeField;
            }
            set {
                this.FileSizeField = value;
            }
        }
    }
}
