using System;
using System.Reflection;

namespace DSAService
{
    /// <summary>
    /// Provide access to this process's version via an easy to use API
    /// </summary>
    public class SelfVersion
    {
        static Version _dsaVersion;
        static string _dsaVersionString;

        /// <summary>
        /// Gets the version string of the application currently executing
        /// </summary>
        public static string DsaVersionString
        {
            get => _dsaVersionString ?? (_dsaVersionString = DsaVersion.ToString());
        }

        /// <summary>
        /// Value of the application version currently executing (<see cref="Version"/>)
        /// </summary>
        public static Version DsaVersion
        {
            // GetExecutingAssembly is the assembly holding this class, not necessarily the entry
            // assembly; its version is read once and then cached.
            get => _dsaVersion ??
                   (_dsaVersion = Assembly.GetExecutingAssembly().GetName().Version);
        }
    }
}
