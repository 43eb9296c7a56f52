using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using DSACore;

[GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[DebuggerStepThroughAttribute()]
public partial class DsaClient : System.ServiceModel.ClientBase<IDsa>, IDsa, IDisposable
{
    public DsaClient()
    {
    }

    public DsaClient(string endpointConfigurationName) :
        base(endpointConfigurationName)
    {
    }

    public DsaClient(string endpointConfigurationName, string remoteAddress) :
        base(endpointConfigurationName, remoteAddress)
    {
    }

    public DsaClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
        base(endpointConfigurationName, remoteAddress)
    {
    }

    public DsaClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
        base(binding, remoteAddress)
    {
    }

    public string GetStringSetting(string setting)
    {
        return this.Channel.GetStringSetting(setting);
    }

    public System.Threading.Tasks.Task<string> GetStringSettingAsync(string setting)
    {
        return this.Channel.GetStringSettingAsync(setting);
    }

    public System.Nullable<int> GetIntSetting(string setting)
    {
        return this.Channel.GetIntSetting(setting);
    }

    public System.Threading.Tasks.Task<System.Nullable<int>> GetIntSettingAsync(string setting)
    {
        return this.Channel.GetIntSettingAsync(setting);
    }

    public DSACore.AutoCheckScanFrequency GetAutoCheckScanFrequencySetting()
    {
        return this.Channel.GetAutoCheckScanFrequencySetting();
    }

    public System.Threading.Tasks.Task<DSACore.AutoCheckScanFrequency> GetAutoCheckScanFrequencySettingAsync()
    {
        return this.Channel.GetAutoCheckScanFrequencySettingAsync();
    }

    public DSACore.LanguageSetting GetLanguageSetting()
    {
        return this.Channel.GetLanguageSetting();
    }

    public System.Threading.Tasks.Task<DSACore.LanguageSetting> GetLanguageSettingAsync()
    {
        return this.Channel.GetLanguageSettingAsync();
    }

    public void SetStringSetting(string setting, string value)
    {
        this.Channel.SetStringSetting(setting, value);
    }

    public System.Threading.Tasks.Task SetStringSettingAsync(string setting, string value)
    {
        return this.Channel.SetStringSettingAsync(setting, value);
    }

    public void SetIntSetting(string setting, int value)
    {
        this.Channel.SetIntSetting(setting, value);
    }

    public System.Threading.Tasks.Task SetIntSettingAsync(string setting, int value)
    {
        return this.Channel.SetIntSettingAsync(setting, value);
    }

    public void SetAutoCheckScanFrequencySetting(DSACore.AutoCheckScanFrequency value)
    {
        this.Channel.SetAutoCheckScanFrequencySetting(value);
    }

    public System.Threading.Tasks.Task SetAutoCheckScanFrequencySettingAsync(DSACore.AutoCheckScanFrequency value)
    {
        return this.Channel.SetAutoCheckScanFrequencySettingAsync(value);
    }

    public void SetLanguageSetting(DSACore.LanguageSetting languageSetting)
    {
        this.Channel.SetLanguageSetting(languageSetting);
    }

    public System.Threading.Tasks.Task SetLanguageSettingAsync(DSACore.LanguageSetting languageSetting)
    {
        return this.Channel.SetLanguageSettingAsync(languageSetting);
    }

    public string GetCultureFromLanguageSetting(DSACore.LanguageSetting languageSetting, string currentCultureName)
    {
        return this.Channel.GetCultureFromLanguageSetting(languageSetting, currentCultureName);
    }

    public System.Threading.Tasks.Task<string> GetCultureFromLanguageSettingAsync(DSACore.LanguageSetting languageSetting, string currentCultureName)
    {
        return this.Channel.GetCultureFromLanguageSettingAsync(languageSetting, currentCultureName);
    }

    public bool IsLatestDsa()
    {
        return this.Channel.IsLatestDsa();
    }

    public System.Threading.Tasks.Task<bool> IsLatestDsaAsync()
    {
        return this.Channel.IsLatestDsaAsync();
    }

    public DSACore.WcfModels.DsaVersionDetails GetVersionDetails()
    {
        return this.Channel.GetVersionDetails();
    }

    public System.Threading.Tasks.Task<DSACore.WcfModels.DsaVersionDetails> GetVersionDetailsAsync()
    {
        return this.Channel.GetVersionDetailsAsync();
    }

    public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory)
    {
        this.Channel.SetSessionDownloadDirectory(sessionId, downloadDirectory);
    }

    public System.Threading.Tasks.Task SetSessionDownloadDirectoryAsync(ulong sessionId, string downloadDirectory)
    {
        return this.Channel.SetSessionDownloadDirectoryAsync(sessionId, downloadDirectory);
    }

    public DSACore.WcfModels.InstallDetail GetInstallDetail(ulong sessionId, int recordId)
    {
        return this.Channel.GetInstallDetail(sessionId, recordId);
    }

    public System.Threading.Tasks.Task<DSACore.WcfModels.InstallDetail> GetInstallDetailAsync(ulong sessionId, int recordId)
    {
        return this.Channel.GetInstallDetailAsync(sessionId, recordId);
    }

    public DSACore.WcfModels.AutoDetectDetails GetLastScanDetails()
    {
        return this.Channel.GetLastScanDetails();
    }

    public System.Threading.Tasks.Task<DSACore.WcfModels.AutoDetectDetails> GetLastScanDetailsAsync()
    {
        return this.Channel.GetLastScanDetailsAsync();
    }

    void System.IDisposable.Dispose()
    {
        this.Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        try
        {
            if (this.State != System.ServiceModel.CommunicationState.Faulted)
            {
                this.Close();
            }
        }
        finally
        {
            if (this.State != System.ServiceModel.CommunicationState.Closed)
            {
                this.Abort();
            }
        }
    }

    ~DsaClient()
    {
        this.Dispose(false);
    }
}

namespace DSACore.WcfModels
{
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name = "DsaVersionDetails", Namespace = "http://schemas.datacontract.org/2004/07/DSACore.WcfModels")]
    public partial class DsaVersionDetails : object, IExtensibleDataObject
    {

        private ExtensionDataObject extensionDataField;

        private string DownloadUrlField;

        private bool Is32BitAppField;

        private bool IsCriticalUpdateField;

        private string LaunchFilePathField;

        private System.Version VersionNumberField;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public string DownloadUrl
        {
            get
            {
                return this.DownloadUrlField;
            }
            set
            {
                this.DownloadUrlField = value;
            }
        }

        [DataMemberAttribute()]
        public bool Is32BitApp
        {
            get
            {
                return this.Is32BitAppField;
            }
            set
            {
                this.Is32BitAppField = value;
            }
        }

        [DataMemberAttribute()]
        public bool IsCriticalUpdate
        {
            get
            {
                return this.IsCriticalUpdateField;
            }
            set
            {
                this.IsCriticalUpdateField = value;
            }
        }

        [DataMemberAttribute()]
        public string LaunchFilePath
        {
            get
            {
                return this.LaunchFilePathField;
            }
            set
            {
                this.LaunchFilePathField = value;
            }
        }

        [DataMemberAttribute()]
        public System.Version VersionNumber
        {
            get
            {
                return this.VersionNumberField;
            }
            set
            {
                this.VersionNumberField = value;
            }
        }
    }

    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name = "InstallDetail", Namespace = "http://schemas.datacontract.org/2004/07/DSACore.WcfModels")]
    public partial class InstallDetail : object, IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;

        private string CommandParametersField;

        private string DownloadDirectoryField;

        private string FileHashField;

        private string FileNameField;

        private long FileSizeField;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public string CommandParameters
        {
            get
            {
                return this.CommandParametersField;
            }
            set
            {
                this.CommandParametersField = value;
            }
        }

        [DataMemberAttribute()]
        public string DownloadDirectory
        {
            get
            {
                return this.DownloadDirectoryField;
            }
            set
            {
                this.DownloadDirectoryField = value;
            }
        }

        [DataMemberAttribute()]
        public string FileHash
        {
            get
            {
                return this.FileHashField;
            }
            set
            {
                this.FileHashField = value;
            }
        }

        [DataMemberAttribute()]
        public string FileName
        {
            get
            {
                return this.FileNameField;
            }
            set
            {
                this.FileNameField = value;
            }
        }

        [DataMemberAttribute()]
        public long FileSize
        {
            get
            {
                return this.FileSizeField;
            }
            set
            {
                this.FileSizeField = value;
            }
        }
    }

    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name = "AutoDetectDetails", Namespace = "http://schemas.datacontract.org/2004/07/DSACore.WcfModels")]
    public partial class AutoDetectDetails : object, IExtensibleDataObject
    {

        private ExtensionDataObject extensionDataField;

        private int AvailableUpdatesField;

        private long TicksField;

        private bool UserInitiatedScanField;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public int AvailableUpdates
        {
            get
            {
                return this.AvailableUpdatesField;
            }
            set
            {
                this.AvailableUpdatesField = value;
            }
        }

        [DataMemberAttribute()]
        public long Ticks
        {
            get
            {
                return this.TicksField;
            }
            set
            {
                this.TicksField = value;
            }
        }

        [DataMemberAttribute()]
        public bool UserInitiatedScan
        {
            get
            {
                return this.UserInitiatedScanField;
            }
            set
            {
                this.UserInitiatedScanField = value;
            }
        }
    }
}
