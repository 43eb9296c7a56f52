/*
 * Holds the BIOS version strings and the two values GetBios picks out of them.
 */
namespace DSACore.Models
{
    public class Bios
    {
        public string[] BiosVersions { get; set; }
        public string Version { get; set; }
        public string IntelVersion { get; set; }
    }
}
