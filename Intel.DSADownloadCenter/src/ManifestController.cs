using System;
using System.Collections.Generic;
using System.Xml;
using Intel.DSADownloadCenter.Resources;

namespace Intel.DSADownloadCenter
{
    /// <summary>
    /// Reads and writes DSA manifest XML. Validation problems go into the caller's messageList.
    /// </summary>
    public class ManifestController
    {
        /// <summary>
        /// The Created* attributes are optional and silent when absent. RecordId,
        /// CommandParameters, Reboot and OnlyForIntelSystems only warn. The result is null if
        /// ExcludedFiles holds a foreign element, any component fails, or no component remains.
        /// </summary>
        public Manifest ReadDSAManifestFromXml(XmlNode manifestXmlNode, List<string> messageList)
        {
            var xmlController = new XmlController();
            var manifest = new Manifest();
            var invalidElementFound = manifestXmlNode == null;

            if (xmlController.ReadDateTimeAttribute(manifestXmlNode, "CreatedDate", out DateTime? createdDate))
            {
                manifest.CreatedDate = createdDate;
            }

            if (xmlController.ReadStringAttribute(manifestXmlNode, "CreatedByUser", out string createdByUser))
            {
                manifest.CreatedByUser = createdByUser;
            }

            if (xmlController.ReadStringAttribute(manifestXmlNode, "CreatedByTool", out string createdByTool))
            {
                manifest.CreatedByTool = createdByTool;
            }

            if (xmlController.ReadStringAttribute(manifestXmlNode, "CreatedByToolVersion", out string createdByToolVersion))
            {
                manifest.CreatedByToolVersion = createdByToolVersion;
            }

            if (!xmlController.ReadIntValue(manifestXmlNode?["RecordId"], out manifest.RecordId))
            {
                messageList.Add(Warnings.RecordIdWarning);
            }

            // A missing element warns. One that is present but blank leaves CommandParameters null
            // without a message.
            if (manifestXmlNode?["CommandParameters"] == null)
            {
                messageList.Add(Warnings.CommandParametersWarning);
            }
            else
            {
                xmlController.ReadStringValue(manifestXmlNode["CommandParameters"], out manifest.CommandParameters);
            }

            // On failure Reboot stays at None. The text must match an enum member name exactly,
            // including case.
            if (!xmlController.ReadRebootTypeValue(manifestXmlNode?["Reboot"], out manifest.Reboot))
            {
                messageList.Add(Warnings.ManifestRebootTypeWarning);
            }

            var excludedFilesNodes = manifestXmlNode?["ExcludedFiles"]?.ChildNodes;
            if (excludedFilesNodes != null)
            {
                foreach (XmlNode fileNode in excludedFilesNodes)
                {
                    // Any child not named FileName is an error, including comment nodes, whose
                    // Name is "#comment".
                    if (fileNode.Name != "FileName")
                    {
                        messageList.Add(string.Format(Errors.InvalidNodeError, fileNode.Name));
                        invalidElementFound = true;
                    }
                    else
                    {
                        var value = fileNode.InnerText;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Blank names are skipped with a warning rather than failing the
                            // manifest.
                            manifest.ExcludedFiles.Add(value);
                        }
                        else
                        {
                            messageList.Add(Warnings.BlankFileNameWarning);
                        }
                    }
                }
            }

            if (!xmlController.ReadBoolValue(manifestXmlNode?["OnlyForIntelSystems"], out manifest.OnlyForIntelSystems))
            {
                messageList.Add(Warnings.ManifestOnlyForIntelSystemsWarning);
            }

            var componentNodes = manifestXmlNode?["Components"]?.ChildNodes;
            if (componentNodes != null)
            {
                // Ids are zero-based and follow document order. Only components that parse take an
                // id, although any failure already makes the manifest null.
                var nextId = 0;
                foreach (XmlNode componentNode in componentNodes)
                {
                    // Comment or other non-Component children also come back null here and make
                    // the manifest fail.
                    var component = ReadDSAManifestComponentFromXml(componentNode, messageList);
                    if (component != null)
                    {
                        component.Id = nextId++;
                        manifest.Components.Add(component);
                    }
                    else
                    {
                        invalidElementFound = true;
                    }
                }
            }

            // This also covers a missing Components element.
            if (manifest.Components.Count == 0)
            {
                messageList.Add(Errors.ManifestNoComponentsError);
                invalidElementFound = true;
            }

            if (invalidElementFound)
            {
                return null;
            }

            return manifest;
        }

        /// <summary>
        /// manifest.Version becomes the XML declaration version, which XmlDocument accepts only as
        /// "1.0". The manifest is written under a Manifests root element.
        /// </summary>
        public XmlDocument DSAManifestToXmlDocument(Manifest manifest)
        {
            var xmlDoc = new XmlDocument();

            var xmldecl = xmlDoc.CreateXmlDeclaration(manifest.Version, "UTF-8", "yes");
            xmlDoc.AppendChild(xmldecl);

            var manifestsNode = xmlDoc.CreateElement("Manifests");
            WriteDSAManifestToXmlDocument(manifest, xmlDoc, manifestsNode);
            xmlDoc.AppendChild(manifestsNode);

            return xmlDoc;
        }

        /// <summary>
        /// True for anything System.Version accepts, which needs two to four numeric parts, such as
        /// "1.2.3". BIOS versions may also be a single integer such as "123", which Version rejects
        /// with ArgumentException.
        /// </summary>
        public bool IsDownloadCenterRecordVersionValid(string downloadCenterRecordVersion, ManifestTypes.ComponentType type)
        {
            try
            {
                Version version = new Version(downloadCenterRecordVersion);
                return true;
            }
            catch (ArgumentException)
            {
                // Null, empty, single-part and negative-part strings all land here.
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, and int.TryParse returns false for null.
                if (type == ManifestTypes.ComponentType.BIOS)
                {
                    return int.TryParse(downloadCenterRecordVersion, out int _);
                }
                else
                {
                    return false;
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Type, VersionDetectionType, ReleaseDateDetectionType and Overwrite4Id are required.
        /// Version, FileDate and both queries are optional and stay null without a message.
        /// </summary>
        private ManifestComponent ReadDSAManifestComponentFromXml(XmlNode componentXmlNode, List<string> messageList)
        {
            var xmlController = new XmlController();
            var component = new ManifestComponent();
            var invalidElementFound = componentXmlNode == null;

            // For a null node the message gets an empty name, because string.Format prints null
            // arguments as empty.
            if (componentXmlNode?.Name != "Component")
            {
                messageList.Add(string.Format(Errors.InvalidNodeError, componentXmlNode?.Name));
                invalidElementFound = true;
            }

            if (!xmlController.ReadComponentTypeValue(componentXmlNode?["Type"], out component.Type))
            {
                messageList.Add(Errors.ComponentTypeError);
                invalidElementFound = true;
            }

            xmlController.ReadStringValue(componentXmlNode?["Version"], out component.Version);

            xmlController.ReadDateTimeValue(componentXmlNode?["FileDate"], out component.FileDate);

            var hardwareSignatureNodes = componentXmlNode?["HardwareSignatures"]?.ChildNodes;
            if (hardwareSignatureNodes != null)
            {
                foreach (XmlNode signatureNode in hardwareSignatureNodes)
                {
                    if (signatureNode.Name != "Signature")
                    {
                        messageList.Add(string.Format(Errors.InvalidNodeError, signatureNode.Name));
                        invalidElementFound = true;
                    }
                    else
                    {
                        // A blank Signature element only warns and is not added, so it does not
                        // count toward the required signatures.
                        if (xmlController.ReadStringValue(signatureNode, out string signature))
                        {
                            component.HardwareSignatures.Add(signature);
                        }
                        else
                        {
                            messageList.Add(Warnings.HardwareSignaturesWarning);
                        }
                    }
                }
            }

            // Signatures are required for every component type except BIOS, ME, OtherDownloads and
            // OtherDrivers.
            if (component.HardwareSignatures.Count == 0 &&
                component.Type != ManifestTypes.ComponentType.BIOS &&
                component.Type != ManifestTypes.ComponentType.ME &&
                component.Type != ManifestTypes.ComponentType.OtherDownloads &&
                component.Type != ManifestTypes.ComponentType.OtherDrivers)
            {
                messageList.Add(Errors.HardwareSignaturesError);
                invalidElementFound = true;
            }

            var osNodes = componentXmlNode?["OsOverrides"]?.ChildNodes;
            if (osNodes != null)
            {
                foreach (XmlNode osNode in osNodes)
                {
                    if (xmlController.ReadFileOSValue(osNode, out DownloadCenterTypes.OperatingSystem os))
                    {
                        component.OsOverrides.Add(os);
                    }
                    else
                    {
                        // An invalid override only warns. The message names the element, not its
                        // text.
                        messageList.Add(string.Format(Warnings.OsOverrideWarning, osNode.Name));
                    }
                }
            }

            if (!xmlController.ReadDetectionTypeValue(componentXmlNode?["VersionDetectionType"], out component.VersionDetectionType))
            {
                messageList.Add(Errors.ComponentVersionDetectionTypeError);
                invalidElementFound = true;
            }

            xmlController.ReadStringValue(componentXmlNode?["VersionDetectionQuery"], out component.VersionDetectionQuery);

            if (!xmlController.ReadDetectionTypeValue(componentXmlNode?["ReleaseDateDetectionType"], out component.ReleaseDateDetectionType))
            {
                messageList.Add(Errors.ComponentReleaseDateDetectionTypeError);
                invalidElementFound = true;
            }

            xmlController.ReadStringValue(componentXmlNode?["ReleaseDateDetectionQuery"], out component.ReleaseDateDetectionQuery);

            // Masks are optional and are validated only when non-blank. An invalid mask fails the
            // component.
            if (xmlController.ReadStringValue(componentXmlNode?["VersionDisplayMask"], out component.VersionDisplayMask))
            {
                if (!new MaskController().IsValidMask(component.VersionDisplayMask))
                {
                    messageList.Add(string.Format(Errors.ComponentVersionDisplayMaskError, component.VersionDisplayMask));
                    invalidElementFound = true;
                }
            }

            if (xmlController.ReadStringValue(componentXmlNode?["VersionDetectionMask"], out component.VersionDetectionMask))
            {
                if (!new MaskController().IsValidMask(component.VersionDetectionMask))
                {
                    messageList.Add(string.Format(Errors.ComponentVersionDetectionMaskError, component.VersionDetectionMask));
                    invalidElementFound = true;
                }
            }

            // Must parse as a bool ("true" or "false", any case). A missing element fails the
            // component.
            if (!xmlController.ReadBoolValue(componentXmlNode?["Overwrite4Id"], out component.Overwrite4Id))
            {
                messageList.Add(Errors.ComponentOverwrite4IdError);
                invalidElementFound = true;
            }

            if (invalidElementFound)
            {
                return null;
            }

            return component;
        }

        /// <summary>
        /// Mirrors ReadDSAManifestFromXml so that a written manifest reads back. Null strings
        /// become empty elements, which the reader treats as missing.
        /// </summary>
        private void WriteDSAManifestToXmlDocument(Manifest manifest, XmlDocument document, XmlNode parentNode)
        {
            var xmlController = new XmlController();
            var manifestNode = document.CreateElement("Manifest");

            // A missing CreatedDate is stamped with the current UTC time in round-trip format "o".
            // ReadDateTimeAttribute parses that with RoundtripKind.
            xmlController.AddAttribute(document, manifestNode, "CreatedDate", (manifest.CreatedDate ?? DateTime.UtcNow).ToString("o"));
            xmlController.AddAttribute(document, manifestNode, "CreatedByUser", manifest.CreatedByUser);
            xmlController.AddAttribute(document, manifestNode, "CreatedByTool", manifest.CreatedByTool);
            xmlController.AddAttribute(document, manifestNode, "CreatedByToolVersion", manifest.CreatedByToolVersion);

            manifestNode.AppendChild(xmlController.IntValueAsXmlNode(document, "RecordId", manifest.RecordId));
            manifestNode.AppendChild(xmlController.StringValueAsXmlNode(document, "CommandParameters", manifest.CommandParameters));
            // Enum values are written by name because the readers match on member names.
            manifestNode.AppendChild(xmlController.StringValueAsXmlNode(document, "Reboot", manifest.Reboot.ToString()));

            // ExcludedFiles and HardwareSignatures are written even when empty. OsOverrides is
            // omitted when empty.
            var excludedFilesNode = document.CreateElement("ExcludedFiles");
            foreach (var fileName in manifest.ExcludedFiles)
            {
                excludedFilesNode.AppendChild(xmlController.StringValueAsXmlNode(document, "FileName", fileName));
            }
            manifestNode.AppendChild(excludedFilesNode);

            manifestNode.AppendChild(xmlController.BoolValueAsXmlNode(document, "OnlyForIntelSystems", manifest.OnlyForIntelSystems));

            var componentsNode = document.CreateElement("Components");
            foreach (var component in manifest.Components)
            {
                WriteDSAManifestComponentToXmlDocument(component, document, componentsNode);
            }
            manifestNode.AppendChild(componentsNode);

            parentNode.AppendChild(manifestNode);
        }

        private void WriteDSAManifestComponentToXmlDocument(ManifestComponent component, XmlDocument document, XmlNode parentNode)
        {
            var xmlController = new XmlController();
            var componentNode = document.CreateElement("Component");

            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "Type", component.Type.ToString()));
            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "Version", component.Version));
            // Only the short date is written, so any time of day is lost on the round trip.
            componentNode.AppendChild(xmlController.DateTimeValueAsXmlNode(document, "FileDate", component.FileDate));

            var hardwareSignaturesNode = document.CreateElement("HardwareSignatures");
            foreach(var signature in component.HardwareSignatures)
            {
                hardwareSignaturesNode.AppendChild(xmlController.StringValueAsXmlNode(document, "Signature", signature));
            }
            componentNode.AppendChild(hardwareSignaturesNode);

            var osOverridesNode = document.CreateElement("OsOverrides");
            foreach(var os in component.OsOverrides)
            {
                // Written as the integer value, because ReadFileOSValue parses a number, not a
                // name.
                osOverridesNode.AppendChild(xmlController.IntValueAsXmlNode(document, "OsOverride", (int)os));
            }
            if (osOverridesNode.HasChildNodes)
            {
                componentNode.AppendChild(osOverridesNode);
            }

            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "VersionDetectionType", component.VersionDetectionType.ToString()));
            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "VersionDetectionQuery", component.VersionDetectionQuery));
            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "ReleaseDateDetectionType", component.ReleaseDateDetectionType.ToString()));
            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "ReleaseDateDetectionQuery", component.ReleaseDateDetectionQuery));
            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "VersionDisplayMask", component.VersionDisplayMask));
            componentNode.AppendChild(xmlController.StringValueAsXmlNode(document, "VersionDetectionMask", component.VersionDetectionMask));
            componentNode.AppendChild(xmlController.BoolValueAsXmlNode(document, "Overwrite4Id", component.Overwrite4Id));

            parentNode.AppendChild(componentNode);
        }
    }
}
