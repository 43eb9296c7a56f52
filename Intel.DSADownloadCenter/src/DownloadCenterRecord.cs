/*
 * Holds one download record with its files, dates and text fields, as filled in by
 * DownloadCenterRecordController.
 */
using System;
using System.Collections.Generic;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterRecord
    {
        public List<DownloadCenterFile> Files { get; set; } = new List<DownloadCenterFile>();

        public Manifest Manifest { get; set; }

        public int RecordId;

        public string Version;

        public DateTime? ReleaseDate;

        public DateTime? FileDate;

        public string Details;

        public string Name;

        /// <summary>
        /// Set only inside this assembly; GetDownloads stamps it with the requested language.
        /// </summary>
        public string Language { get; internal set; }
    }
}
