/*
 * Plain data holders for a detected device and its hardware category, with no behaviour of their
 * own.
 */
namespace DSACore.Models
{
    public enum HardwareType
    {
        Unknown = 0,
        Motherboard = 1
    }

    public class Device
    {
        public string Signature { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public HardwareType Type { get; set; }
        /// <summary>
        /// Nullable, so null is a third state separate from false.
        /// </summary>
        public bool? IsInstalled { get; set; }
        public string ClassGuid { get; set; }
    }
}
