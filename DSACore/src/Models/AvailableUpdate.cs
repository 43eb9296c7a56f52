/*
 * Holds one scan result for a single Download Center record, filled by
 * DetectionFlowController.CreateAvailableUpdate. DownloadFlowController downloads from its URL,
 * file name and size.
 */
using System;
using Intel.DSADownloadCenter;

namespace DSACore.Models
{
    /// <summary>
    /// A Download Center record that applies to a detected device of this computer.
    /// </summary>
    public class AvailableUpdate
    {
        public int RecordId { get; set; }
        /// <summary>
        /// Null for a component that has no hardware signatures.
        /// </summary>
        public string DeviceName { get; set; }
        public ManifestTypes.ComponentType ComponentType { get; set; }
        public string DisplayInstalledVersion { get; set; }
        public string DisplayVersion { get; set; }
        public string Details { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public string DownloadUrl { get; set; }
        public string CommandParameters { get; set; }
        /// <summary>
        /// True when the component is forced or its version is newer than the installed one.
        /// </summary>
        public bool IsSelectedForDownload { get; set; }
        /// <summary>
        /// False only when the manifest limits the update to Intel systems and the board is not
        /// Intel.
        /// </summary>
        public bool UpdateAllowed { get; set; }
        public bool ForceAdd { get; set; }
    }
}
