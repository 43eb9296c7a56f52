/*
 * Runs driver auto-detection for a language chosen from the language and country arguments, then
 * stores the result in a new session registered in the shared SessionsContainer. It returns a
 * dictionary holding the session id and one Device entry per available update. If any step fails,
 * the session is taken out of the container before the exception is rethrown. Building the
 * response also switches the current thread's culture and formats each release date with that
 * culture's long date pattern, minus the weekday.
 */
using static Intel.DSADownloadCenter.ManifestTypes;
using System;
using System.Collections.Generic;

using DSACore;
using DSACore.Models;

using DSARestService.ClientModels;
using Device = DSARestService.ClientModels.Device;
using System.Threading;
using System.Globalization;

using DSAUtility;

namespace DSARestService
{
    class Detect
    {
        public Dictionary<string, object> GetApplicableDownloadRecords(string language, string country)
        {
            Session session = null;

            try
            {
                var userLanguage = new LocalizationController().GetUserLanguageFromUriPath(language, country);

                session = new Session();
                // The session is registered before detection runs, so the catch below has to undo
                // this if a later step fails.
                SessionsContainer.Sessions.Add(session.Id, session);
            
                var detectionFlowController = new DetectionFlowController();
                var autoDetectResult =  detectionFlowController.AutoDetectDrivers(userLanguage);
                session.SessionData = new SessionData { ApplicableDownloadRecords = autoDetectResult };
                // Gives the session's install flow controller the same id that is returned to the
                // client.
                session.SessionData.InstallFlowController.SessionId = session.Id;
                
                return CreateApplicableDownloadRecordsResponse(session, userLanguage);
            }
            catch
            {
                // The session is still null when the language lookup or the Session constructor
                // throws, so there is nothing to remove.
                if (session != null && SessionsContainer.Sessions.ContainsKey(session.Id))
                {
                    SessionsContainer.Sessions.Remove(session.Id);
                }
                throw;
            }
        }

        static Dictionary<string, object> CreateApplicableDownloadRecordsResponse(Session session, UserLanguage userLanguage)
        {
            var availableUpdates = session.SessionData.ApplicableDownloadRecords.AvailableUpdates;
            var devices = new List<Device>();

            // The devices list is inserted while still empty and filled by the loop; the
            // dictionary holds the same list, so the returned response contains every added
            // device.
            var response = new Dictionary<string, object>
            {
                { "sessionId", session.Id.ToString() },
                { "Devices", devices }
            };

            var localizationController = new LocalizationController();

            CultureInfo culture = localizationController.CultureInfoFromUserLanguage(userLanguage);
            // This culture stays on the thread after the method returns and affects later
            // culture-sensitive formatting there.
            Thread.CurrentThread.CurrentCulture = culture;
            var format = culture.DateTimeFormat.LongDatePattern;

            // Example: "dddd, MMMM d, yyyy" has no "dddd " and becomes "MMMM d, yyyy" at the
            // second replace; "dddd d MMMM yyyy" is handled by the first, "yyyy MMMM d dddd" by
            // the third.
            format = format.Replace("dddd ", "");
            format = format.Replace("dddd, ", "");
            format = format.Replace(" dddd", "");

            LoggingController.TraceInformation("Detect: Sending the following data to client:");

            foreach (var update in availableUpdates)
            {
                 // For ForceAdd records the unknown-device text replaces the installed version.
                 Device device = new Device
                    {
                        Id = update.RecordId,
                        CurrentDriverVersion = update.ForceAdd ? Resources.Resources.UnknownDeviceName : update.DisplayInstalledVersion,
                        Category = update.ComponentType.ToString()
                    };

                // BIOS records are always named "BIOS"; otherwise ForceAdd or a null DeviceName
                // falls back to the unknown-device text.
                device.Name = (update.ComponentType == ComponentType.BIOS) ? "BIOS" : 
                    (update.ForceAdd ? Resources.Resources.UnknownDeviceName : (update.DeviceName ?? Resources.Resources.UnknownDeviceName));

                 device.UpdatedDriver = new DSARestService.ClientModels.AvailableUpdate()
                    {
                        Description = update.Details,
                        Version = update.DisplayVersion,
                        FileSize = update.FileSize,
                        IsUpdate = update.IsSelectedForDownload,
                        UpdateAllowed = update.UpdateAllowed
                    };

                 // Uses the weekday-free pattern, so the date follows the culture set above.
                 device.UpdatedDriver.ReleaseDate = update.ReleaseDate.ToString(format);
                        
                devices.Add(device);

                LoggingController.TraceInformation(String.Format("Detect: Record {0} device data: Device Name {1}, Category: {2}, Current Driver Version: {3}",
                device.Id, device.Name, device.Category, device.CurrentDriverVersion));

                LoggingController.TraceInformation(String.Format("Detect: Record {0} update data: Version {1}, Release Date: {2}, File Size: {3}, IsUpdate: {4}, UpdateAllowed: {5}, Description: {6}",
                    device.Id, device.UpdatedDriver.Version, device.UpdatedDriver.ReleaseDate, device.UpdatedDriver.FileSize, device.UpdatedDriver.IsUpdate, device.UpdatedDriver.UpdateAllowed, device.UpdatedDriver.Description));
            }
            return response;
        }
    }
}
