/*
 * Scans this computer and matches its drivers, BIOS and motherboard against Download Center
 * records. AutoDetectDrivers collects the detected drivers, BIOS and operating system, reads the
 * board model from the registry, and asks the Download Center for the records of that operating
 * system and product. Each record that has both a manifest file and a usable download file goes to
 * CreateAvailableUpdate, which turns it into at most one AvailableUpdate. IsNewerVersion decides
 * whether that update is selected for download. After the loop, the scan time, the number of
 * selected updates and the scan's origin are written to SettingsController, where
 * AutoCheckScanController reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSACore.Models;
using DSAUtility;
using Intel.DSADownloadCenter;
using Microsoft.Win32;
using DcController = Intel.DSADownloadCenter.DownloadCenterController;

namespace DSACore
{
    /// <summary>
    /// Detects the drivers of this computer and finds the Download Center records that update them.
    /// </summary>
    public class DetectionFlowController
    {
        /// <summary>
        /// The board's product name is read from this key under HKEY_LOCAL_MACHINE, using the value
        /// name below.
        /// </summary>
        private const string BaseBoardRegistryKey = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string BaseBoardProductValueName = "BaseBoardProduct";

        /// <summary>
        /// Scans this computer and returns the records whose manifest matches a detected driver or the BIOS.
        /// The scan is recorded in the settings; additionalScan tells whether the user started it.
        /// </summary>
        public AutoDetectResult AutoDetectDrivers(UserLanguage language, bool additionalScan = true)
        {
            // The same language string is used for logging and for every Download Center query in
            // this scan.
            var languageString = SettingsController.GetSupportedLanguageString(language);
            LoggingController.TraceInformation($"Detection: Start scan in {languageString}, user initiated: {additionalScan}");

            var detection = SoftwareDetectionController.SharedInstance;
            var drivers = detection.GetDrivers();
            var bios = detection.GetBios();
            // The operating system stays null when its lookup throws. The scan still goes on:
            // GetDownloads then gets a null id, and the download-file filter below accepts a file
            // for any operating system.
            DownloadCenterOperatingSystem operatingSystem = null;
            try
            {
                operatingSystem = detection.GetOperatingSystemDc();
            }
            catch (Exception e)
            {
                LoggingController.TraceError($"Detection: Failed to get the operating system: {e}", false);
            }

            // A default IntelMotherboard is set so that CreateAvailableUpdate can read the board
            // even when the registry has no model.
            var result = new AutoDetectResult { IntelMotherboard = new IntelMotherboard() };
            var model = RegistryController.GetStringValue(RegistryHive.LocalMachine, BaseBoardRegistryKey, BaseBoardProductValueName);
            var dcController = new DcController { UserAgent = DownloadController.DsaUserAgent };
            // One list serves as the out parameter of each Download Center call, and its messages
            // are logged right after each call.
            List<string> messages;
            int? productId = null;
            if (!string.IsNullOrWhiteSpace(model))
            {
                result.IntelMotherboard = DownloadCenterController.GetIntelMotherboardDetails(model);
                // Details with an Id of 0 mean the model is not a known Intel board.
                result.IntelMotherboard.IsIntel = result.IntelMotherboard.Id != 0;
                // productId stays null when the model is blank or no product matches, so
                // GetDownloads is then queried by operating system alone.
                productId = dcController.GetProductFromModel(model, languageString, out messages)?.ProductId;
                LogMessages(messages);
            }

            // A null result is treated as an empty list, so the scan still records its time and a
            // count of zero.
            var records = dcController.GetDownloads(operatingSystem?.Id, productId, languageString, out messages);
            LogMessages(messages);
            foreach (var record in records ?? new List<DownloadCenterRecord>())
            {
                // When the operating system is known, its id is cast to the file's OS enum and
                // must be listed in the file's OSes. A record without a manifest, or without a
                // download for this OS, is skipped.
                var manifestFile = record.Files.FirstOrDefault(f => f.FileType == DownloadCenterTypes.FileType.DSAManifest);
                var downloadFile = record.Files.FirstOrDefault(f => f.FileType == DownloadCenterTypes.FileType.Download &&
                    (operatingSystem == null || f.OSes.Contains((DownloadCenterTypes.OperatingSystem)operatingSystem.Id)));
                if (manifestFile == null || downloadFile == null)
                {
                    continue;
                }

                // When the manifest can't be fetched it is null, and the record is skipped.
                var manifest = dcController.GetManifest(manifestFile, out messages);
                LogMessages(messages);
                var update = manifest == null ? null : CreateAvailableUpdate(record, manifest, downloadFile, drivers, bios, result.IntelMotherboard);
                if (update != null)
                {
                    LoggingController.TraceInformation($"Detection: Record {update.RecordId} applies to {update.DeviceName}, installed {update.DisplayInstalledVersion}, available {update.DisplayVersion}, update: {update.IsSelectedForDownload}");
                    result.AvailableUpdates.Add(update);
                }
            }

            // These settings are written only when the scan reaches this point. The time is stored
            // in UTC because CalculateNextScanTime adds its period to it.
            SettingsController.AutoCheckScanLastScan = DateTime.UtcNow;
            // Only the selected updates are counted. A record whose installed version is already
            // current is in the result but not in this count.
            SettingsController.NumberUpdatesAvailable = result.AvailableUpdates.Count(u => u.IsSelectedForDownload);
            SettingsController.AutoCheckScanUserInitiated = additionalScan;
            LoggingController.TraceInformation($"Detection: Found {result.AvailableUpdates.Count} records, {SettingsController.NumberUpdatesAvailable} updates");

            return result;
        }

        /// <summary>
        /// Compares two versions part by part, after the version detection mask when it is valid.
        /// </summary>
        /// <returns>True if the available version is newer than the installed one; false if either can't be read.</returns>
        internal static bool IsNewerVersion(string availableVersion, string installedVersion, string detectionMask)
        {
            // The detection mask is applied only when it is valid, and null versions are masked as
            // empty strings. Both results must then pass IsValidInput before they are parsed.
            var masks = new MaskController();
            if (masks.IsValidMask(detectionMask))
            {
                availableVersion = masks.ApplyMaskForComparison(availableVersion ?? "", detectionMask);
                installedVersion = masks.ApplyMaskForComparison(installedVersion ?? "", detectionMask);
            }
            if (availableVersion == null || installedVersion == null ||
                !masks.IsValidInput(availableVersion) || !masks.IsValidInput(installedVersion))
            {
                return false;
            }

            // Each dot-separated part is parsed as a decimal. A list that is shorter than the
            // other is read as if padded with zeros.
            var available = availableVersion.Split('.').Select(decimal.Parse).ToList();
            var installed = installedVersion.Split('.').Select(decimal.Parse).ToList();
            for (var i = 0; i < Math.Max(available.Count, installed.Count); i++)
            {
                var a = i < available.Count ? available[i] : 0;
                var b = i < installed.Count ? installed[i] : 0;
                if (a != b)
                {
                    return a > b;
                }
            }
            // Versions that are equal in every part are not newer.
            return false;
        }

        /// <summary>
        /// Walks the manifest's components in order and builds the update from the first component
        /// that applies to this computer. Later components are ignored, and null is returned when
        /// none applies.
        /// </summary>
        private static AvailableUpdate CreateAvailableUpdate(DownloadCenterRecord record, Manifest manifest, DownloadCenterFile downloadFile,
            List<Driver> drivers, Bios bios, IntelMotherboard motherboard)
        {
            var masks = new MaskController();
            foreach (var component in manifest.Components)
            {
                string deviceName = null;
                string installedVersion = null;
                var forceAdd = false;
                if (component.Type == ManifestTypes.ComponentType.BIOS)
                {
                    // The BIOS records of a board apply to the board's BIOS
                    if (!motherboard.IsIntel)
                    {
                        continue;
                    }
                    deviceName = motherboard.DisplayName;
                    // For a BIOS component, the device is the board and the installed version is
                    // the BIOS's Intel version.
                    installedVersion = bios.IntelVersion;
                }
                else if (component.HardwareSignatures.Count == 0)
                {
                    // A component with no hardware to detect is offered for the board it was published for
                    if (!motherboard.IsIntel)
                    {
                        continue;
                    }
                    // A forced component is selected whatever its version. Its device name and
                    // installed version stay null.
                    forceAdd = true;
                }
                else
                {
                    // Takes the first detected driver whose hardware id equals any of the
                    // component's signatures, ignoring case.
                    var driver = drivers.FirstOrDefault(d => component.HardwareSignatures.Any(
                        signature => string.Equals(signature, d.IntelDeviceHardwareId, StringComparison.OrdinalIgnoreCase)));
                    if (driver == null)
                    {
                        continue;
                    }
                    deviceName = driver.Description;
                    installedVersion = driver.VersionString;
                }

                // A component without its own version uses the record's version.
                var version = component.Version ?? record.Version;
                return new AvailableUpdate
                {
                    RecordId = record.RecordId,
                    DeviceName = deviceName,
                    ComponentType = component.Type,
                    DisplayInstalledVersion = masks.ApplyMaskForDisplay(installedVersion ?? "", component.VersionDisplayMask ?? "") ?? installedVersion,
                    DisplayVersion = masks.ApplyMaskForDisplay(version ?? "", component.VersionDisplayMask ?? "") ?? version,
                    Details = record.Details ?? record.Name,
                    ReleaseDate = record.ReleaseDate ?? DateTime.MinValue,
                    FileName = downloadFile.Name,
                    FileSize = downloadFile.Size ?? 0,
                    FileHash = downloadFile.Hash,
                    DownloadUrl = downloadFile.Url,
                    CommandParameters = manifest.CommandParameters,
                    IsSelectedForDownload = forceAdd || IsNewerVersion(version, installedVersion, component.VersionDetectionMask),
                    UpdateAllowed = !manifest.OnlyForIntelSystems || motherboard.IsIntel,
                    ForceAdd = forceAdd
                };
            }
            return null;
        }

        /// <summary>
        /// Logs each message as a warning. The list is the one that the previous Download Center
        /// call returned through its out parameter.
        /// </summary>
        private static void LogMessages(List<string> messages)
        {
            foreach (var message in messages)
            {
                LoggingController.TraceWarning($"Detection: {message}");
            }
        }
    }
}
