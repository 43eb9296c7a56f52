/*
 * Parses download-record XML into DownloadCenterRecord objects and computes MD5 hashes of files
 * and XML documents. A record is read field by field, then each child of its Files element is read
 * into a DownloadCenterFile. Every problem is appended to the shared message list rather than
 * stopping the parse. Required fields and files decide whether the record is returned or null,
 * while optional fields only add warnings. ComputeHash serves both the file hash and the XML hash
 * methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Intel.DSADownloadCenter.Resources;

namespace Intel.DSADownloadCenter
{
    public class DownloadCenterRecordController
    {
        public DownloadCenterRecord ReadDownloadCenterRecordFromXml(XmlNode recordXmlNode, List<string> messageList)
        {
            var xmlController = new XmlController();
            var record = new DownloadCenterRecord();

            // Each required field that fails adds an error and marks the record as failed, but
            // reading continues so all errors are collected.
            var parsingError = recordXmlNode == null;
            if (!xmlController.ReadIntValue(recordXmlNode?["RecordId"], out record.RecordId))
            {
                messageList.Add(Errors.RecordIdError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(recordXmlNode?["Name"], out record.Name))
            {
                messageList.Add(Errors.RecordNameError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(recordXmlNode?["Version"], out record.Version))
            {
                messageList.Add(Errors.RecordVersionError);
                parsingError = true;
            }
            if (!xmlController.ReadDateTimeValue(recordXmlNode?["ReleaseDate"], out record.ReleaseDate))
            {
                messageList.Add(Errors.RecordReleaseDateError);
                parsingError = true;
            }
            if (!xmlController.ReadDateTimeValue(recordXmlNode?["FileDate"], out record.FileDate))
            {
                messageList.Add(Errors.RecordFileDateError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(recordXmlNode?["Details"], out record.Details))
            {
                // Details is optional, so a failure adds a warning and leaves the record valid.
                messageList.Add(Warnings.RecordDetailsWarning);
            }
            // Maps each OS to the names of the files that list it, so that an OS claimed by more
            // than one file can be detected.
            var osFileMap = new Dictionary<DownloadCenterTypes.OperatingSystem, List<string> >();
            var fileListNode = recordXmlNode?["Files"]?.ChildNodes;
            if (fileListNode != null)
            {
                foreach (XmlNode fileNode in fileListNode)
                {
                    var file = ReadDownloadCenterFileFromXml(fileNode, messageList);
                    if (file != null)
                    {
                        record.Files.Add(file);
                        foreach (var os in file.OSes)
                        {
                            if (osFileMap.ContainsKey(os))
                            {
                                osFileMap[os].Add(file.Name);
                            }
                            else
                            {
                                osFileMap.Add(os,new List<string>{file.Name});
                            }
                        }
                    }
                    else
                    {
                        // A single unreadable file fails the whole record, yet later files are
                        // still read so their messages are collected.
                        parsingError = true;
                    }
                }
            }
            // Also true when files were present but every one failed to parse.
            if (!record.Files.Any())
            {
                messageList.Add(Errors.RecordNoFilesError);
                parsingError = true;
            }
            else if (osFileMap.Any(p => p.Value.Count > 1))
            {
                // Overlap is only reported, not treated as an error, for example "Windows® 10,
                // 64-bit applies to a.exe, b.zip.". The Count > 1 filter also ensures FlattenList
                // never gets an empty list.
                messageList.AddRange(osFileMap.Where(p => p.Value.Count > 1).Select(keyValuePair => string.Format("{0} applies to {1}.",keyValuePair.Key.Description(), keyValuePair.Value.FlattenList())));
            }
            return parsingError ? null : record;
        }

        public string CalculateFileHash(string fileToHashFullPath)
        {
            using (var stream = File.OpenRead(fileToHashFullPath))
            {
                return ComputeHash(stream);
            }
        }

        public string CalculateXmlHash(XmlDocument doc)
        {
            using (var stream = new MemoryStream())
            {
                doc.Save(stream);
                // Saving leaves the position at the end of the stream. Without rewinding, the hash
                // would be taken over no input.
                stream.Position = 0;
                return ComputeHash(stream);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns 32 lowercase hex
        /// characters, two per byte; for example, byte 10 becomes "0a".
        /// </summary>
        public string ComputeHash(Stream inputStream)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                var bytes = md5.ComputeHash(inputStream);
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private DownloadCenterFile ReadDownloadCenterFileFromXml(XmlNode fileXmlNode, List<string> messageList)
        {
            var xmlController = new XmlController();
            var file = new DownloadCenterFile();

            // Name, TypeId and Url are required. MD5, Size and LanguageCode only add warnings when
            // unreadable.
            var parsingError = fileXmlNode == null;
            if (!xmlController.ReadStringValue(fileXmlNode?["Name"], out file.Name))
            {
                messageList.Add(Errors.FileNameError);
                parsingError = true;
            }
            if (!xmlController.ReadFileTypeValue(fileXmlNode?["TypeId"], out file.FileType))
            {
                messageList.Add(Errors.FileTypeError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(fileXmlNode?["Url"], out file.Url))
            {
                messageList.Add(Errors.FileUrlError);
                parsingError = true;
            }
            if (!xmlController.ReadStringValue(fileXmlNode?["MD5"], out file.Hash))
            {
                messageList.Add(Warnings.FileHashWarning);
            }
            if (!xmlController.ReadLongValue(fileXmlNode?["Size"], out file.Size))
            {
                messageList.Add(Warnings.FileSizeWarning);
            }
            if (!xmlController.ReadLanguageCodeValue(fileXmlNode?["LanguageCode"], out file.LanguageCode))
            {
                messageList.Add(Warnings.FileLanguageCodeWarning);
            }

            var osListNode = fileXmlNode?["OSes"]?.ChildNodes;
            if (osListNode != null)
            {
                foreach (XmlNode osNode in osListNode)
                {
                    DownloadCenterTypes.OperatingSystem os;
                    // An unreadable OS entry only adds a warning, using whatever value the reader
                    // left in os. A file with no OSes is still returned.
                    if (xmlController.ReadFileOSValue(osNode, out os))
                    {
                        file.OSes.Add(os);
                    }
                    else
                    {
                        messageList.Add(string.Format(Warnings.FileOsIdWarning, os));
                    }
                }
            }

            return parsingError ? null : file;
        }
    }
}
