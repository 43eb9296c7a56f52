/*
 * Holds a manifest's creation details, command parameters, reboot setting, excluded files and
 * components, and serializes itself to XML through ManifestController.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.DSADownloadCenter
{
    public class Manifest
    {
        /// <summary>
        /// Fixed at "1.0" and read-only, so it cannot be set from parsed data.
        /// </summary>
        public string Version { get { return "1.0"; } }

        public int? RecordId;

        public DateTime? CreatedDate { get; set; }

        public string CreatedByUser { get; set; }

        public string CreatedByTool { get; set; }

        public string CreatedByToolVersion { get; set; }

        public string CommandParameters;

        public ManifestTypes.RebootType Reboot;

        public bool OnlyForIntelSystems;

        public List<string> ExcludedFiles { get; set; } = new List<string>();

        public List<ManifestComponent> Components { get; set; } = new List<ManifestComponent>();

        public MemoryStream ToMemoryStream()
        {
            var manifestController = new ManifestController();
            var xmlDocument = manifestController.DSAManifestToXmlDocument(this);
            var ms = new MemoryStream();
            xmlDocument.Save(ms);
            // Rewound so the caller can read from the start. The caller owns the returned stream
            // and must dispose it.
            ms.Position = 0;
            return ms;
        }
    }
}
