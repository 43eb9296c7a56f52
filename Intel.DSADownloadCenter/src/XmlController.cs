/*
 * Reads typed values out of XML nodes and attributes, and builds elements and attributes from
 * values. Each Read method first sets its out value to a fallback and returns true only when the
 * text was present and parsed, so callers can branch on the result without catching exceptions.
 * Enum readers match either the exact member name or a number that must be a defined member. The
 * writers go through StringValueAsXmlNode, and the date writer and reader share an en-US short
 * date form so a written date can be read back.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;

namespace Intel.DSADownloadCenter
{
    public class XmlController
    {
        /// <summary>
        /// Nullable overload: a missing node or unparsable text leaves null, which tells absence
        /// apart from zero; the overload below reports the same failure with 0.
        /// </summary>
        public bool ReadIntValue(XmlNode xmlNode, out int? value)
        {
            value = null;

            if (xmlNode != null && int.TryParse(xmlNode.InnerText, out int asInt))
            {
                value = asInt;
                return true;
            }

            return false;
        }

        public bool ReadIntValue(XmlNode xmlNode, out int value)
        {
            value = 0;

            if (xmlNode != null && int.TryParse(xmlNode.InnerText, out int asInt))
            {
                value = asInt;
                return true;
            }

            return false;
        }

        public bool ReadLongValue(XmlNode xmlNode, out long? value)
        {
            value = null;

            if (xmlNode != null && long.TryParse(xmlNode.InnerText, out long asLong))
            {
                value = asLong;
                return true;
            }

            return false;
        }

        public bool ReadStringValue(XmlNode xmlNode, out string value)
        {
            value = null;

            // Blank or whitespace-only text counts as absent, so an element written by
            // StringValueAsXmlNode from a blank value reads back as false.
            if (!string.IsNullOrWhiteSpace(xmlNode?.InnerText))
            {
                value = xmlNode.InnerText;
                return true;
            }

            return false;
        }

        public bool ReadDateTimeValue(XmlNode xmlNode, out DateTime? value)
        {
            value = null;

            if (!string.IsNullOrWhiteSpace(xmlNode?.InnerText))
            {
                // DateTime.Parse throws on text it cannot read; the empty catch turns that into a
                // false return with value still null.
                try
                {
                    // Read as DateTimeValueAsXmlNode writes it, whatever the thread's culture
                    value = DateTime.Parse(xmlNode.InnerText, new CultureInfo("en-US"));
                    return true;
                }
                catch { }
            }

            return false;
        }

        public bool ReadBoolValue(XmlNode xmlNode, out bool value)
        {
            value = false;

            // Boolean.TryParse ignores case and surrounding whitespace, so the "True"/"False" text
            // written by BoolValueAsXmlNode reads back.
            if (xmlNode != null && Boolean.TryParse(xmlNode.InnerText, out bool asBool))
            {
                value = asBool;
                return true;
            }

            return false;
        }

        public bool ReadFileTypeValue(XmlNode xmlNode, out DownloadCenterTypes.FileType fileType)
        {
            fileType = DownloadCenterTypes.FileType.Unknown;

            if (xmlNode == null)
            {
                return false;
            }

            if (!int.TryParse(xmlNode.InnerText, out int intFileType))
            {
                return false;
            }

            // The cast succeeds for any integer, so a number with no matching member leaves that
            // raw value in fileType while the method returns false.
            fileType = (DownloadCenterTypes.FileType)intFileType;
            return Enum.IsDefined(typeof(DownloadCenterTypes.FileType), fileType);
        }

        public bool ReadLanguageCodeValue(XmlNode xmlNode, out DownloadCenterTypes.LanguageCode languageCode)
        {
            languageCode = DownloadCenterTypes.LanguageCode.Unknown;

            if (xmlNode != null)
            {
                // Matching is by exact, case-sensitive member name; numeric text or different
                // casing fails and leaves Unknown.
                foreach (DownloadCenterTypes.LanguageCode code in Enum.GetValues(typeof(DownloadCenterTypes.LanguageCode)))
                {
                    if (code.ToString() == xmlNode.InnerText)
                    {
                        languageCode = code;
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ReadFileOSValue(XmlNode xmlNode, out DownloadCenterTypes.OperatingSystem os)
        {
            os = DownloadCenterTypes.OperatingSystem.Unknown;

            if (xmlNode == null)
            {
                return false;
            }

            if (!int.TryParse(xmlNode.InnerText, out int intOsValue))
            {
                return false;
            }

            // Same rule as ReadFileTypeValue: the text must be numeric, and it is accepted only
            // when it names a defined member.
            os = (DownloadCenterTypes.OperatingSystem)intOsValue;
            return Enum.IsDefined(typeof(DownloadCenterTypes.OperatingSystem), os);
        }

        public bool ReadRebootTypeValue(XmlNode xmlNode, out ManifestTypes.RebootType rebootType)
        {
            rebootType = ManifestTypes.RebootType.None;

            if (xmlNode != null)
            {
                foreach (ManifestTypes.RebootType type in Enum.GetValues(typeof(ManifestTypes.RebootType)))
                {
                    if (type.ToString() == xmlNode.InnerText)
                    {
                        rebootType = type;
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ReadDetectionTypeValue(XmlNode xmlNode, out ManifestTypes.DetectionType detectionType)
        {
            // Unlike the other enum readers, the fallback here is Default rather than Unknown, so
            // a missing or unmatched node yields Default along with false.
            detectionType = ManifestTypes.DetectionType.Default;

            if (xmlNode != null)
            {
                foreach (ManifestTypes.DetectionType type in Enum.GetValues(typeof(ManifestTypes.DetectionType)))
                {
                    if (type.ToString() == xmlNode.InnerText)
                    {
                        detectionType = type;
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ReadComponentTypeValue(XmlNode xmlNode, out ManifestTypes.ComponentType componentType)
        {
            componentType = ManifestTypes.ComponentType.Unknown;

            if (xmlNode != null)
            {
                foreach (ManifestTypes.ComponentType type in Enum.GetValues(typeof(ManifestTypes.ComponentType)))
                {
                    if (type.ToString() == xmlNode.InnerText)
                    {
                        componentType = type;
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ReadDateTimeAttribute(XmlNode xmlNode, string attributeName, out DateTime? value)
        {
            value = null;

            if (!string.IsNullOrWhiteSpace(xmlNode?.Attributes?[attributeName]?.Value))
            {
                try
                {
                    // RoundtripKind keeps the kind the text states: a trailing Z gives a UTC
                    // value, an offset gives local time, and no zone gives Unspecified; with a
                    // null provider, other formats follow the current culture.
                    value = DateTime.Parse(xmlNode.Attributes[attributeName].Value, null, DateTimeStyles.RoundtripKind);
                    return true;
                }
                catch { }
            }

            return false;
        }

        public bool ReadStringAttribute(XmlNode xmlNode, string attributeName, out string value)
        {
            value = null;

            if (!string.IsNullOrWhiteSpace(xmlNode?.Attributes?[attributeName]?.Value))
            {
                value = xmlNode.Attributes[attributeName].Value;
                return true;
            }

            return false;
        }

        public XmlNode StringValueAsXmlNode(XmlDocument document, string key, string value, bool preserveWhitespace = false)
        {
            var node = document.CreateElement(key);
            // Blank text is dropped unless preserveWhitespace is set, which produces an empty
            // element; a null value always gives an empty element.
            if (!preserveWhitespace && string.IsNullOrWhiteSpace(value))
            {
                value = null;
            }

            if (value != null)
            {
                node.AppendChild(document.CreateTextNode(value));
            }

            return node;
        }

        public XmlNode IntValueAsXmlNode(XmlDocument document, string key, int? value)
        {
            // A null int? turns into an empty string, so the result is an empty element, which
            // ReadIntValue reports as false.
            return StringValueAsXmlNode(document, key, value.ToString());
        }

        public XmlNode BoolValueAsXmlNode(XmlDocument document, string key, bool value)
        {
            return StringValueAsXmlNode(document, key, value.ToString());
        }

        public XmlNode DateTimeValueAsXmlNode(XmlDocument document, string key, DateTime? value)
        {
            // The thread culture is switched to en-US only around ToShortDateString, which
            // produces month/day/year text with no time of day that ReadDateTimeValue parses with
            // the same culture; a null value gives an empty element.
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            var stringValue = value?.ToShortDateString();
            Thread.CurrentThread.CurrentCulture = currentCulture;
            return StringValueAsXmlNode(document, key, stringValue);
        }

        public void AddAttribute(XmlDocument document, XmlElement element, string name, string value)
        {
            var attr = document.CreateAttribute(name);
            attr.Value = value;
            // SetAttributeNode replaces any existing attribute with the same name on the element.
            element.SetAttributeNode(attr);
        }
    }
}
