using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using DSACore.Models;
using DSACore.WcfModels;
using DSAUtility;

namespace DSACore
{
    // ReSharper disable once InconsistentNaming
    public class DownloadCenterController
    {
        #region Constants

        //Download Center API Endpoint
        public const string ApiUrl = "https://downloadcenter.intel.com/iduu/";

        //DSA (IDUU) Endpoint
        private const string DsaXmlUrl = "https://downloadmirror.intel.com/IDUU/";        

        //Download Center API URL endpoint relative paths.
        private const string ApiGetProductGroups = "GetProductGroups";
        /// <summary>
        /// These paths end in "=" so that the id is appended directly: group 12 gives
        /// ".../iduu/GetProductsByGroup?id=12".
        /// </summary>
        private const string ApiGetMotherboards = "GetProductsByGroup?id=";
        private const string ApiGetMotherboardByModel = "GetProductsByAlias/?alias=";
        private const string ApiGetDownloadRecordsByMotherboardId = "GetByProductId/?id=";
        private const string ApiGetAllDownloads = "GetAllDownloads";

        //DSA (IDUU) URL endpoint relative paths.
        private const string ApiGetOperatingSystems = "OSList.xml";
        private const string ApiIduuVersionDetails = "IDUU_Version.xml";

        //DSA (IDUU) API Tables & Nodes
        //ProductGroup
        private const string ProductGroupTableName = "Chipset";
        private const string ProductGroupIdNodeName = "Chipset_ID";
        private const string ProductGroupNameNodeName = "Chipset_Name";

        //DesktopBoard
        private const string MotherboardIdNodeName = "Motherboard_ID";
        private const string MotherboardNameNodeName = "Motherboard_Name";
        private const string DesktopBoardTableName = "DesktopBoard";

        //OperatingSystem
        private const string OperatingSystemTableName = "OperatingSystem";
        private const string OperatingSystemNameNodeName = "Name";
        private const string OperatingSystemEpmIdNodeName = "EPMID";
        private const string OperatingSystemIs64BitNodeName = "Is64";
        private const string OperatingSystemIsServerNodeName = "IsServer";
        private const string OperatingSystemVersionNodeName = "Version";

        //IDUU_Version_Details
        private const string IduuVersionDetailsTableName = "IDUU_Version_Detail";
        private const string VersionNodeName = "Version";
        private const string IsCriticalUpdateNodeName = "IsCriticalUpdate";
        private const string DownloadUrlNodeName = "DownloadUrl";
        private const string LaunchFilePathNodeName = "LaunchFilePath";
        private const string Is32BitAppNodeName = "Is32BitApp";

        #endregion
        #region Cached Data

        /// <summary>
        /// CacheOperatingSystems fills both caches together, and they stay for the life of the
        /// process.
        /// </summary>
        private static Dictionary<int, DownloadCenterOperatingSystem> _osById;
        private static List<DownloadCenterOperatingSystem> _osList;

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the intel motherboard details from the xml base on the model number.
        /// </summary>
        /// <param name="model">The model number as passed to the calling method.</param>
        /// <returns></returns>
        public static IntelMotherboard GetIntelMotherboardDetails(string model)
        {
            var motherboardReturned = new IntelMotherboard();
            LoggingController.TraceInformation(string.Format("Getting motherboard details for {0}", model));
          
            // The model is lowercased before it is placed in the URL.
            var uri = new Uri(ApiUrl + ApiGetMotherboardByModel + model.ToLower(), UriKind.RelativeOrAbsolute);

            // A rejected URL throws a plain Exception, not a WebException.
            if (!SecurityController.ValidateUri(uri))
            {
                LoggingController.TraceError(string.Format("Invalid URL - {0}", uri), false);
                throw new Exception("Invalid URL");
            }

            var webClient = new WebClient();
            DownloadController.AddUserAgentToWebClient(webClient);

            Stream response = null;
            try
            {
                response = webClient.OpenRead(uri);

                var xmlDoc = new XmlDocument();
                xmlDoc.Load(response);

                var xmlNode = xmlDoc.DocumentElement;

                if (xmlNode != null)
                {
                    motherboardReturned.Model = model;
                    // Fields are set one at a time. A failure on this line leaves Model set with
                    // Id 0, and a failure on the next line leaves Id set with Name null.
                    motherboardReturned.Id = Convert.ToInt32(xmlNode[MotherboardIdNodeName].InnerText);
                    motherboardReturned.Name = xmlNode[MotherboardNameNodeName].InnerText;
                }
            }
            catch (WebException)
            {
                // Network errors propagate to the caller. Every other failure is only logged, and
                // the board is returned with Id 0, which callers treat as non-Intel.
                throw;
            }
            catch (Exception e)
            {
                LoggingController.TraceError(e.ToString(), false);
            }
            finally
            {
                // The response and the client are released even when parsing fails.
                response?.Close();
                webClient.Dispose();
            }

            LoggingController.TraceInformation(string.Format("Motherboard Name = {0}, Motherboard Id = {1}", motherboardReturned.Name, motherboardReturned.Id));
            LoggingController.LogElement("Hardware/Motherboard", "Model", motherboardReturned.Model);
            LoggingController.LogElement("Hardware/Motherboard", "Id", motherboardReturned.Id.ToString());
            LoggingController.LogElement("Hardware/Motherboard", OperatingSystemNameNodeName, motherboardReturned.Name);

            return motherboardReturned;
        }

        /// <summary>
        /// Gets the list of ProductGroups available for Intel motherboards.
        /// </summary>
        /// <returns></returns>
        public static List<ProductGroup> GetProductLines()
        {
            var productGroups = new List<ProductGroup>();

            var uri = new Uri(ApiUrl + ApiGetProductGroups, UriKind.RelativeOrAbsolute);

            // Any failure, network or parsing, propagates to the caller. A single unreadable row
            // discards the whole list.
            try
            {
                //Retrieve the product groups
                var productGroupsDataTable = DownloadController.ReadDataTableFromUrl(uri, ProductGroupTableName);

                // A null table yields an empty list.
                if (productGroupsDataTable != null)
                {
                    for (var row = 0; row < productGroupsDataTable.Rows.Count; row++)
                    {
                        var productGroup = new ProductGroup
                        {
                            Id = Convert.ToInt32(productGroupsDataTable.Rows[row][ProductGroupIdNodeName].ToString()),
                            Name = productGroupsDataTable.Rows[row][ProductGroupNameNodeName].ToString()
                        };

                        productGroups.Add(productGroup);
                    }
                }
            }
            catch (WebException)
            {
                throw;
            }

            return productGroups;
        }

        /// <summary>
        /// Gets the Intel Motherboards for a given ProductGroup id.
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public static List<IntelMotherboard> GetMotherboards(int groupId)
        {
            //Store the motherboard in a list
            var motherboards = new List<IntelMotherboard>();

            var path = ApiUrl + ApiGetMotherboards + groupId;

            LoggingController.TraceInformation(string.Format("GetMotherboards for ProductGroup {0}, Path {1}", groupId, path));

            //Create our URI from our URL
            var uri = new Uri(path, UriKind.RelativeOrAbsolute);

            try
            {
                //Create the Motherboard items
                var motherboardsDataTable = DownloadController.ReadDataTableFromUrl(uri, DesktopBoardTableName);

                if (motherboardsDataTable != null)
                {
                    LoggingController.TraceInformation(string.Format("GetMotherboards found {0} Motherboards", motherboardsDataTable.Rows.Count));

                    for (var row = 0; row < motherboardsDataTable.Rows.Count; row++)
                    {
                        // Boards in this list come from the Intel catalog, so they are marked
                        // Intel without a further lookup.
                        var motherboard = new IntelMotherboard
                        {
                            Id = Convert.ToInt32(motherboardsDataTable.Rows[row][MotherboardIdNodeName].ToString()),
                            Name = motherboardsDataTable.Rows[row][MotherboardNameNodeName].ToString(),
                            IsIntel = true
                        };

                        motherboards.Add(motherboard);
                    }
                }
            }
            catch (WebException)
            {
                throw;
            }

            return motherboards;
        }

        /// <summary>
        /// Cache the operating systems for later.
        /// </summary>
        private static void CacheOperatingSystems()
        {
            // The collections are built in locals so that the static fields are replaced only at
            // the end.
            var osById = new Dictionary<int, DownloadCenterOperatingSystem>();
            var osList = new List<DownloadCenterOperatingSystem>();

            var uri = new Uri(DsaXmlUrl + ApiGetOperatingSystems, UriKind.RelativeOrAbsolute);
            var osDataTable = DownloadController.ReadDataTableFromUrl(uri, OperatingSystemTableName);

            // A null table caches empty collections, and later calls return them without asking
            // again.
            if (osDataTable != null)
            {
                for (var row = 0; row < osDataTable.Rows.Count; row++)
                {
                    var os = new DownloadCenterOperatingSystem
                    {
                        Name = osDataTable.Rows[row][OperatingSystemNameNodeName].ToString(),
                        Is64Bit = (osDataTable.Rows[row][OperatingSystemIs64BitNodeName].ToString() == "1"),
                        IsServer = (osDataTable.Rows[row][OperatingSystemIsServerNodeName].ToString() == "1"),
                        Version = osDataTable.Rows[row][OperatingSystemVersionNodeName].ToString(),
                        Id = Convert.ToInt32(osDataTable.Rows[row][OperatingSystemEpmIdNodeName].ToString())
                    };

                    // A duplicate EPMID throws ArgumentException here, which leaves both caches
                    // unset.
                    osById.Add(os.Id, os);
                    osList.Add(os);
                }
            }

            // Cached only once complete, so that a failed download is tried again and no caller sees a partial list
            _osList = osList;
            _osById = osById;
        }

        /// <summary>
        /// Get the operating systems for Intel motherboards.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<int, DownloadCenterOperatingSystem> GetOsDetails()
        {
            // The cached dictionary itself is returned, so a change made by one caller is seen by
            // every later caller.
            if (_osById != null)
            {
                return _osById;
            }

            try
            {
                CacheOperatingSystems();
            }
            catch (WebException)
            {
                // A network error leaves the cache unset, so the next call downloads the list
                // again.
                throw;
            }

            return _osById;
        }

        /// <summary>
        /// Get the operating systems for Intel motherboards as a List
        /// </summary>
        /// <returns></returns>
        public static List<DownloadCenterOperatingSystem> GetOperatingSystems()
        {
            if (_osList != null)
            {
                return _osList;
            }

            try
            {
                CacheOperatingSystems();
            }
            catch (WebException)
            {
                throw;
            }

            return _osList;
        }

        /// <summary>
        /// Gets the supported driver information from Download Center API.
        /// </summary>
        /// <param name="motherboardId">The particular motherboard to check the drivers for, passed in from the calling method.</param>
        public static List<DownloadRecord> GetSupportedDriversAndOperatingSystems(int motherboardId)
        {
            LoggingController.TraceInformation(string.Format("GetSupportedDrivers for Motherboard {0}", motherboardId));

            //Create a list of DownloadRecord objects to hold our Download Records
            var downloadRecords = new List<DownloadRecord>();

            //Create our URL
            var path = ApiUrl + ApiGetDownloadRecordsByMotherboardId + motherboardId;
            
            //Create our URI from our URL
            var uri = new Uri(path, UriKind.RelativeOrAbsolute);

            // The URL is validated as a Uri but opened by its string; both hold the same address.
            if (!SecurityController.ValidateUri(uri))
            {
                LoggingController.TraceError(string.Format("Invalid URL - {0}", uri), false);
                throw new Exception("Invalid URL");
            }

            var webClient = new WebClient();
            DownloadController.AddUserAgentToWebClient(webClient);

            Stream response = null;
            try
            {
                //Create a webclient so we can open our datafeed XML.
                response = webClient.OpenRead(path);

                //Create a new XML Document
                var xmlDocument = new XmlDocument();

                //Load our response into our xmlDocument object.
                xmlDocument.Load(response);

                //Get the document element that contains our XML.
                var xmlNode = xmlDocument.DocumentElement;

                //If our xmlNode is not null, lets process it.
                if (xmlNode != null)
                {
                    //Loop through our xmlNode, which contains data from our datafeed.
                    for (var downloadRecordNode = xmlNode.FirstChild; downloadRecordNode != null; downloadRecordNode = downloadRecordNode.NextSibling)
                    {
                        // A record that fails to parse ends the loop. Records read before it are
                        // kept and the rest are dropped.
                        try
                        {
                            var newDownloadRecord = new DownloadRecord(downloadRecordNode.OuterXml)
                            {
                                PreferedLanguage = SettingsController.Language
                            };

                            //Convert HardwareSignatures array to a string
                            if (newDownloadRecord.HardwareSignatures.Any())
                            {
                                // Signatures are joined with "|", so ["A","B"] gives "A|B".
                                // Records without signatures keep their defaults.
                                newDownloadRecord.HardwareSignature = newDownloadRecord.DetectionInfo.HwSignature =
                                    string.Join("|", newDownloadRecord.HardwareSignatures);
                            }

                            //Check to see if we have this one already. If so, don't add it again.
                            if (downloadRecords.Find(dr => dr.Id == newDownloadRecord.Id) == null)
                            {
                                // Only the first record with a given Id is kept.
                                LoggingController.TraceInformation(string.Format("Retrieved driver from DC API. Driver Id {0}", newDownloadRecord.Id));
                                downloadRecords.Add(newDownloadRecord);
                            }
                        }
                        catch (Exception innerException)
                        {
                            LoggingController.TraceError(String.Concat("Error loading a driver. Exception Reported: ", innerException.Message), false);
                            if (innerException.InnerException != null)
                            {
                                LoggingController.TraceError(
                                    String.Concat("Error loading a driver. Inner exception: ",
                                        innerException.InnerException.Message), false);
                            }
                            LoggingController.TraceError(String.Concat("Error loading a driver. Stack Trace: ", innerException.StackTrace), false);
                            LoggingController.TraceError("Error loading a driver. Aborting load.", false);
                            break;
                        }
                    }
                }
            }
            catch (WebException)
            {
                throw;
            }
            finally
            {
                response?.Close();
                webClient.Dispose();
            }

            return downloadRecords;
        }

        /// <summary>
        /// Gets a list of supported components for a specific operating system.
        /// </summary>
        /// <param name="osId"></param>
        /// <returns></returns>
        public static List<DownloadRecord> GetSupportedDriversForIntelComponents(int osId)
        {
            var models = new List<DownloadRecord>();

            //Create our URL
            var path = ApiUrl + ApiGetAllDownloads;

            //Create our URI from our URL
            var uri = new Uri(path, UriKind.RelativeOrAbsolute);

            if (!SecurityController.ValidateUri(uri))
            {
                LoggingController.TraceError(string.Format("Invalid URL - {0}", uri), false);
                throw new Exception("Invalid URL");
            }

            var webClient = new WebClient();
            DownloadController.AddUserAgentToWebClient(webClient);

            Stream response = null;
            try
            {
                //Create a webclient so we can open our datafeed XML.
                response = webClient.OpenRead(path);

                //Create a new XML Document
                var xmlDocument = new XmlDocument();

                //Load our response into our xmlDocument object.
                xmlDocument.Load(response);

                //Get the document element that contains our XML.
                var xmlNode = xmlDocument.DocumentElement;

                //If our xmlNode is not null, lets process it.
                if (xmlNode != null)
                {
                    //Loop through our xmlNode, which contains data from our datafeed.
                    for (var downloadRecordNode = xmlNode.FirstChild; downloadRecordNode != null; downloadRecordNode = downloadRecordNode.NextSibling)
                    {
                        // Unlike in GetSupportedDriversAndOperatingSystems, a record that fails to
                        // parse here ends the whole call with its exception.
                        var baseRecord = new DownloadRecord(downloadRecordNode.OuterXml);

                        // Only Intel components listed for osId are kept.
                        if ( (baseRecord.IntelComponent) && (baseRecord.SupportedOsIds.Contains(osId)) )
                        {
                            foreach (var signature in baseRecord.HardwareSignatures)
                            {
                                // One record is made per hardware signature, each parsed anew from
                                // the same XML so that every copy keeps its own signature. Three
                                // signatures give three records, and a record without signatures
                                // adds none.
                                var record = new DownloadRecord(downloadRecordNode.OuterXml)
                                {
                                    HardwareSignature = signature,
                                    DetectionInfo = {HwSignature = signature},
                                    PreferedLanguage = SettingsController.Language
                                };

                                models.Add(record);
                            }
                        }
                    }
                }
            }
            catch (WebException)
            {
                throw;
            }
            finally
            {
                response?.Close();
                webClient.Dispose();
            }

            return models;
        }

        /// <summary>
        /// Gets the latest DSA details.
        /// </summary>
        /// <returns>Returns a list of the available DSA versions.</returns>
        public static List<DsaVersionDetails> GetIduuVersionDetails()
        {
            var versionDetails = new List<DsaVersionDetails>();

            //Create our URL
            var xmlPath = DsaXmlUrl + ApiIduuVersionDetails;

            //Create our URI from our URL
            var xmlUri = new Uri(xmlPath, UriKind.RelativeOrAbsolute);

            try
            {
                //Create the Version details
                var versionDetailsDataTable = DownloadController.ReadDataTableFromUrl(xmlUri, IduuVersionDetailsTableName);

                if (versionDetailsDataTable != null)
                {
                    for (var row = 0; row < versionDetailsDataTable.Rows.Count; row++)
                    {
                        // Convert.ToBoolean accepts only "True" or "False" in any case, so a "1"
                        // flag, as used in the OS table, throws here. Version needs two to four
                        // numeric parts.
                        var version = new DsaVersionDetails
                        {
                            IsCriticalUpdate = Convert.ToBoolean(versionDetailsDataTable.Rows[row][IsCriticalUpdateNodeName].ToString()),
                            VersionNumber = new Version(versionDetailsDataTable.Rows[row][VersionNodeName].ToString()),
                            DownloadUrl = versionDetailsDataTable.Rows[row][DownloadUrlNodeName].ToString(),
                            LaunchFilePath = versionDetailsDataTable.Rows[row][LaunchFilePathNodeName].ToString(),
                            Is32BitApp = Convert.ToBoolean(versionDetailsDataTable.Rows[row][Is32BitAppNodeName].ToString())
                        };

                        versionDetails.Add(version);
                    }
                }
            }
            catch (WebException wexc)
            {
                // Every failure is logged, and the rows read before it are returned, possibly
                // none.
                LoggingController.TraceError(string.Format("GetIduuVersionDetails: {0}", wexc), false);
            }
            catch (Exception exc)
            {
                LoggingController.TraceError(string.Format("GetIduuVersionDetails: {0}", exc), false);
            }

            return versionDetails;
        }

        /// <summary>
        /// Get the latest IDUU details, ordered by the published version number.
        /// </summary>
        /// <returns></returns>
        public static DsaVersionDetails GetLatestIduuDetails()
        {
            // Versions are sorted as Version objects, so 1.10 ranks above 1.9. The result is null
            // when no details could be read.
            return GetIduuVersionDetails().OrderByDescending(versionDetails => versionDetails.VersionNumber).FirstOrDefault();
        }

        /// <summary>
        /// Checks to see if the API is available
        /// </summary>
        /// <returns></returns>
        public static bool IsApiAvailable()
        {
            const string osCheckBaseUrl = DsaXmlUrl + ApiGetOperatingSystems;
            const string motherboardCheckUrl = ApiUrl + ApiGetProductGroups;

            // Both endpoints must answer, and the second isn't tried when the first fails.
            return (TestUrl(osCheckBaseUrl) && TestUrl(motherboardCheckUrl));
        }

        #endregion

        /// <summary>
        /// Tests whether an URL can be reached before making a web request.
        /// </summary>
        /// <param name="url">The URL location to test.</param>
        /// <returns></returns>
        private static bool TestUrl(string url)
        {
            var testResult = true;

            var request = WebRequest.CreateHttp(url);
            // HEAD asks for headers only, so no content is downloaded.
            request.Method = "HEAD";
            // The timeout is 20000 ms, so each check waits at most 20 seconds.
            request.Timeout = 20000;
            request.UserAgent = DownloadController.DsaUserAgent;

            // A rejected request throws rather than returning false.
            if (!SecurityController.ValidateHttpWebRequest(request))
            {
                LoggingController.TraceError(string.Format("TestUrl: Invalid URL - {0}", url), false);
                throw new Exception("Invalid URL");
            }

            try
            {
                using (var response = request.GetResponse())
                {
                    // ResponseUri is the address after any redirects, so a redirect to another
                    // host throws here. That exception isn't a WebException, so it escapes instead
                    // of yielding false.
                    if (!response.ResponseUri.Host.ToLower().EndsWith(".intel.com"))
                    {
                        throw new Exception("Invalid response URL");
                    }
                    response.Close();
                }
            }
            catch (WebException)
            {
                // Timeouts, unreachable hosts and error status codes all arrive as a WebException
                // and mean the endpoint is unavailable.
                testResult = false;
            }

            return testResult;
        }
    }
}
