/*
 * Holds one manifest component: its type and id, version and file date, hardware signatures,
 * version and release-date detection settings, masks and OS overrides.
 */
using System;
using System.Collections.Generic;

namespace Intel.DSADownloadCenter
{
    public class ManifestComponent
    {
        public ManifestTypes.ComponentType Type;

        public int Id { get; internal set; }

        public string Version;

        public DateTime? FileDate;

        /// <summary>
        /// The two lists are get-only and start empty, so callers add to them rather than replace
        /// them.
        /// </summary>
        public List<string> HardwareSignatures { get; } = new List<string>();

        public ManifestTypes.DetectionType VersionDetectionType;

        public string VersionDetectionQuery;

        public List<DownloadCenterTypes.OperatingSystem> OsOverrides { get; } = new List<DownloadCenterTypes.OperatingSystem>();

        public ManifestTypes.DetectionType ReleaseDateDetectionType;

        public string ReleaseDateDetectionQuery;

        public string VersionDisplayMask;

        public string VersionDetectionMask;

        public bool Overwrite4Id;
    }
}
