using System;
using System.Collections.Generic;
using System.Xml;

namespace DSACore.Models
{
    /// <summary>
    /// SATURN 2.0, 1/26/2012 - Basic Methods for DownloadRecord class.
    /// </summary>
    public class DownloadRecord
    {
        /// <summary>
        /// Parsed case-insensitively from Installer_Reboot_Flag.
        /// </summary>
        public enum RebootFlag
        {
            None,
            Deferred,
            Immediate

        };

        private class LocalizedDriverDetails
        {
            public string Name { get; set; }
            public string ShortDescription  { get; set; }
        };


        /// <summary>
        /// Keyed by Language_Code. A duplicate code makes Add throw ArgumentException, which
        /// ParseXml does not catch, so the constructor throws.
        /// </summary>
        private readonly Dictionary<string, LocalizedDriverDetails> _localizedDriverDetailsByLang = new Dictionary<string, LocalizedDriverDetails>();
        private string _installedVersion;


        #region Constructors

        public DownloadRecord(string driverInformationXml)
        {
            // Parsing comes first so the download controller gets a populated record.
            ParseXml(driverInformationXml);
            ThreadedDownload = new ThreadedDownloadController(this);
        }

        #endregion


        #region Attributes

        public string Id { get; private set; }
        public List<string> HardwareSignatures { get; private set; }
        public bool IntelComponent { get; private set; }
        public string Status { get; private set; }
        public DateTime Release_Date { get; private set; }

        public string Name
        {
            get
            {
                // PreferedLanguage must be set before this is read, because Dictionary lookups
                // throw on a null key. The fallback is "en", then an empty string.
                if (_localizedDriverDetailsByLang.ContainsKey(PreferedLanguage))
                {
                    return _localizedDriverDetailsByLang[PreferedLanguage].Name;
                }

                // If the specified language is not available, we return english version.
                return _localizedDriverDetailsByLang.ContainsKey("en") ? _localizedDriverDetailsByLang["en"].Name : "";
            }
        }

        public string ShortDescription
        {
            get {
                // Same lookup and fallback as Name. PreferedLanguage must not be null.
                if (_localizedDriverDetailsByLang.ContainsKey(PreferedLanguage))
                {
                    return _localizedDriverDetailsByLang[PreferedLanguage].ShortDescription;
                }

                // If the specified language is not available, we return english version.
                return _localizedDriverDetailsByLang.ContainsKey("en") ? _localizedDriverDetailsByLang["en"].ShortDescription : "";
            }
        }

        public string Version { get; private set; }
        public string File_Url { get; private set; }
        public string File_Name { get; private set; }
        public long ExpectedFileSize { get; private set; }
        public string Installer_Result_Key { get; private set; }
        public string Installer_Version_Key { get; private set; }
        public string Installer_Reboot_Flag { get; private set; }
        public string Installer_Cmd_Line { get; private set; }
        public List<int> SupportedOsIds { get; private set; }

        /// <summary>
        /// A description of the content of this document.
        /// A download can be a dsa update, a driver, a bios, some internal stuff that can be both selected (at the moment, only when adding a driver manually), and downloaded, although there are no signatures to check for detection (i.e. you cannot say if that is installed or not).
        /// </summary>
        public string Type { get; private set; }
        public bool Is4Id => DetectionInfo.Is4Id;

        public DriverInfo DetectionInfo { get; } = new DriverInfo();

        public string PreferedLanguage { get; set; }

        public string HardwareSignature { get; set; }

        /// <summary>
        /// A missing flag means None. The match ignores case, so "deferred" gives Deferred, and
        /// numeric text such as "2" gives Immediate. Any other text throws ArgumentException.
        /// </summary>
        public RebootFlag InstallRebootFlag => (RebootFlag) Enum.Parse(typeof (RebootFlag), Installer_Reboot_Flag ?? nameof(RebootFlag.None), true);

        /// <summary>
        /// Return version information regardless of 'installed' status.
        /// Normally, we return the DetectionInfo.CurrentPackageVersion unless that's null or empty, then we use the DriverVersion.
        /// </summary>
        public string InstalledVersion
        {
            // Intentionally does not keep track of whether or not driver is installed -- if package is available then we will display the version
            get
            {
                // Order: an explicitly set value, then the package version, then the driver
                // version.
                return (String.IsNullOrEmpty(_installedVersion)) ? (String.IsNullOrEmpty(DetectionInfo.CurrentPackageVersion) ? DetectionInfo.CurrentDriverVersion : DetectionInfo.CurrentPackageVersion) : _installedVersion;
            }
            set { _installedVersion = value; }
        }

        /// <summary>
        /// Returns true if the most current *package* for this object has been installed based on registry, detection information.
        /// This is not the most current driver or version, but rather the most recent package created by Intel.
        /// </summary>
        public bool IsInstalled => DetectionInfo.AvailablePackageDate.Equals(DetectionInfo.CurrentPackageDate, StringComparison.OrdinalIgnoreCase) && DetectionInfo.AvailablePackageVersion.Equals(DetectionInfo.CurrentPackageVersion, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true if the most current version of the driver is installed.
        /// This is intended for drivers/packages where version and not date is concern.
        /// </summary>
        public bool IsCurrent { get; set; }

        public bool IsSelectedForDownload { get; set; }

        public ThreadedDownloadController ThreadedDownload { get; private set; }


        /// <summary>
        /// 0 until set. DownloadFlowController uses it only when it is positive.
        /// </summary>
        public long ActualFileSize { get; set; }


        public InstallationState InstallationState { get; set; }

        #endregion

        #region Methods

        // Basic copy function since we aren't tracking any datastructures or references within the content of the download class
        public object Clone()
        {
            // MemberwiseClone is shallow. The copy shares ThreadedDownload, DetectionInfo, the
            // lists and the language dictionary with the original.
            return this.MemberwiseClone();
        }

        // ToString convention, let's us see the URL in output, etc.
        public override string ToString()
        {
            // Id is the File_Url text, so this prints the URL. It is null if parsing stopped
            // before File_Url.
            return Id;
        }

        #endregion

        #region Internal Processes

        /// <summary>
        /// Reads an XML Driver Configuration and extracts the driver properties
        /// </summary>
        /// <param name="driverInformationXml">The XML Configuration containing driver info</param>
        private void ParseXml(string driverInformationXml)
        {
            // SATURN 2.0: Updated for New Driver Configuration Format
            XmlDocument doc = new XmlDocument();
            // With no resolver, nothing external is fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(driverInformationXml);
            // The root element must come first. A leading declaration or comment becomes
            // FirstChild, its indexers return null, and parsing stops at File_Url.
            // XElement.ToString() writes no declaration, so DownloadFlowController's XML fits.
            XmlNode driverInfo = doc.FirstChild;

            // Determine the root node
            if (driverInfo == null)
                return;

            // Only NullReferenceException is caught. Fields read before the failing element keep
            // their values. FormatException from Convert or DateTime.Parse reaches the
            // constructor.
            try
            {

                // Read first, so a missing File_Url leaves every field unset.
                Id = driverInfo["File_Url"].InnerText;

                // Extract languages
                XmlNode languages = driverInfo["Languages"];
                if(languages != null)
                {
                    // A language without Language_Code throws NullReferenceException here, and
                    // every field after it stays unset.
                    ExtractDriverDetailsForAllLanguages(languages);
                }


                // Extract the hardware signature information, which DSA uses to determine if a machine meets the install requirements of the driver 
                XmlNode hardwareSignatures = driverInfo["HardwareSignatures"];
                if (hardwareSignatures != null)
                {
                    // Stays null when the element is absent. SupportedOsIds behaves the same.
                    HardwareSignatures = new List<string>();
                    foreach (XmlNode attribute in hardwareSignatures.ChildNodes)
                        HardwareSignatures.Add(attribute.InnerText);
                }
                // Convert.ToBoolean takes only "True" or "False" in any case; "1" throws
                // FormatException.
                if (driverInfo["IsComponent"] != null) IntelComponent = Convert.ToBoolean(driverInfo["IsComponent"].InnerText);
                if (driverInfo["Status"] != null)
                {
                    Status = driverInfo["Status"].InnerText;
                    // Ordinal and case-sensitive: only the exact text "Latest" sets IsCurrent.
                    IsCurrent = (string.Compare(Status, "Latest", StringComparison.Ordinal) == 0);
                }
                if (driverInfo["Release_Date"] != null)
                {
                    // Parsed with the current culture. The raw text is also kept, because
                    // IsInstalled compares it as text.
                    Release_Date = DateTime.Parse(driverInfo["Release_Date"].InnerText);
                    DetectionInfo.AvailablePackageDate = driverInfo["Release_Date"].InnerText;
                }
                if (driverInfo["Version"] != null)
                {
                    Version = driverInfo["Version"].InnerText;
                    DetectionInfo.AvailablePackageVersion = Version;
                }
                if (driverInfo["File_Url"] != null) File_Url = driverInfo["File_Url"].InnerText;
                if (driverInfo["File_Name"] != null)
                {
                    File_Name = driverInfo["File_Name"].InnerText;
                    DetectionInfo.AvailablePackageName = File_Name;
                }
                // Non-numeric text throws FormatException.
                if (driverInfo["File_Size"] != null) ExpectedFileSize = Convert.ToInt64(driverInfo["File_Size"].InnerText);
                if (driverInfo["Installer_Result_Key"] != null) Installer_Result_Key = driverInfo["Installer_Result_Key"].InnerText;
                if (driverInfo["Installer_Version_Key"] != null)
                {
                    Installer_Version_Key = driverInfo["Installer_Version_Key"].InnerText;
                    DetectionInfo.RegistrySubkey = Installer_Version_Key;
                }
                if (driverInfo["Installer_Reboot_Flag"] != null) Installer_Reboot_Flag = driverInfo["Installer_Reboot_Flag"].InnerText;
                if (driverInfo["Installer_Cmd_Line"] != null)
                {
                    Installer_Cmd_Line = driverInfo["Installer_Cmd_Line"].InnerText;
                    DetectionInfo.InstallerCmdLine = Installer_Cmd_Line;
                }

                // Extract the OS information
                XmlNode supportedOs = driverInfo["OSes"];
                if (supportedOs != null)
                {
                    SupportedOsIds = new List<int>();
                    foreach (XmlNode attribute in supportedOs.ChildNodes)
                        if (attribute.InnerText != null) SupportedOsIds.Add(Convert.ToInt32(attribute.InnerText));
                }

                if(driverInfo["Type"] != null)
                {
                    Type = driverInfo["Type"].InnerText;
                }

            }
            catch (NullReferenceException)
            {
                // Don't need to do anything here.
                // This comes frome XML inconsistancies took quick and dirty way to eliminate
            }
        }

        /// <summary>
        /// Extract and Save the driver details in all available languages. This details includes driver name, driver short description etc.
        /// </summary>
        private void ExtractDriverDetailsForAllLanguages(XmlNode languagesElement)
        {
            foreach (XmlNode lang in languagesElement.ChildNodes)
            {
                LocalizedDriverDetails driverDetail = new LocalizedDriverDetails();

                if (lang["Driver_Name"] != null) driverDetail.Name = lang["Driver_Name"].InnerText;
                if (lang["Driver_Details"] != null) driverDetail.ShortDescription = lang["Driver_Details"].InnerText;

                // The resulting dictionary is a dictionary where the key is the language code and the values are the localized driver details for that language
                _localizedDriverDetailsByLang.Add(lang["Language_Code"].InnerText, driverDetail);
            }
        }

        #endregion
    }
}
