using System;
using System.Collections.Generic;

namespace DSARestService
{
    /// <summary>
    /// Controller class for API versions.
    /// </summary>
    public class VersionController
    {
        private readonly List<Version> _supportedVersions = new List<Version> { new Version("1.0") };

        /// <summary>
        /// Verify that the provided version is supported.
        /// </summary>
        /// <returns>True if the provided version is in the list of supported versions.</returns>
        public bool ValidVersion(Version version)
        {
            // Exact Version equality: "1.0" does not match "1.0.0" since unset Build and Revision
            // are -1, not 0.
            return _supportedVersions.Contains(version);
        }
    }
}
