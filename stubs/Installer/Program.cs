// Stand-in for a driver installer (and for the DSA installer of a self-update): it installs nothing,
// records its command line in installer.log beside itself, and exits 0.
using System;
using System.IO;
using System.Reflection;

namespace Installer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var location = Assembly.GetExecutingAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(location), "installer.log"),
                $"{DateTime.UtcNow:o} {Path.GetFileName(location)} {string.Join(" ", args)}{Environment.NewLine}");
            return 0;
        }
    }
}
