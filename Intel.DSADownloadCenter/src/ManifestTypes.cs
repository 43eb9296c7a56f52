/*
 * Declares the reboot, component and detection categories a manifest entry can carry, nested in
 * one holder class; XmlController reads them by matching element text against member names, so the
 * Description texts play no part there.
 */
using System.ComponentModel;

namespace Intel.DSADownloadCenter
{
    public class ManifestTypes
    {
        public enum RebootType
        {
            None,
            Deferred,
            Immediate
        }

        public enum ComponentType
        {
            Unknown,
            Audio,
            BIOS,
            Bluetooth,
            Chipset,
            Graphics,
            Infrared,
            LAN,
            ME,
            RAID,
            USB,
            Wireless,
            [Description("Other Drivers")] OtherDrivers,
            [Description("Other Downloads")] OtherDownloads
        }

        public enum DetectionType
        {
            Unknown,
            [Description("Default - By Hardware Id")] Default,
            Registry,
            [Description("WMI Query")] WMI,
            [Description("File System")] FileSystem
        }
    }
}
