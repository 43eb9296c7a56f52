/*
 * Holds one file entry of a download record, as filled in by DownloadCenterRecordController, and
 * derives the file's extension type from its name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterFile
    {
        public string Name;

        public List<DownloadCenterTypes.OperatingSystem> OSes { get; } = new List<DownloadCenterTypes.OperatingSystem>();

        public DownloadCenterTypes.FileType FileType;

        public string Url;

        /// <summary>
        /// Text of the MD5 element; DownloadCenterController.GetManifest compares it with
        /// ComputeHash output.
        /// </summary>
        public string Hash;

        public long? Size;

        public DownloadCenterTypes.LanguageCode LanguageCode;

        public enum FileExtensionType
        {
            Unsupported = 0,
            Exe = 1,
            Zip = 2,
            Msi = 3
        }

        public FileExtensionType FileExtension
        {
            get
            {
                // The comparisons ignore case, so "Setup.EXE" is Exe. Name must be set, since
                // every check calls a method on it.
                if (Name.EndsWith(".exe",true,CultureInfo.InvariantCulture)) return FileExtensionType.Exe;
                if (Name.EndsWith(".msi", true, CultureInfo.InvariantCulture)) return FileExtensionType.Msi;
                return Name.EndsWith(".zip", true, CultureInfo.InvariantCulture) ? 
                    FileExtensionType.Zip : 
                    FileExtensionType.Unsupported;
            }
        }
    }
}
