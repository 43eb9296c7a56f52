/*
 * Checks for, downloads and runs newer releases of the running program. IsLatestDsa compares the
 * latest published version details against the running version. DownloadLatestIduu and
 * InstallNewIduu work as a pair and need the same URL and folder, because the install derives the
 * installer's file name from the URL's last segment. Update instead hands the whole job to the
 * helper process and returns without waiting. Download and install failures are logged and
 * reported as false, not thrown.
 */
using System;
using System.IO;
using System.Diagnostics;
using DSACore.WcfModels;
using DSAUtility;


namespace DSACore
{
    public class SelfUpdateController
    {
        /// <summary>
        /// One shared instance; the class keeps no fields of its own, so every call works only from
        /// its arguments and static services.
        /// </summary>
        public static SelfUpdateController SharedInstance { get; } = new SelfUpdateController();

        //Return true if no newer DSA than the running one is published, with the latest published version
        public bool IsLatestDsa(out DsaVersionDetails latest)
        {
            latest = DownloadCenterController.GetLatestIduuDetails();
            // A null result counts as latest, so no update is offered. Otherwise, for example, a
            // published 2.1 against a running 2.0.5 compares greater and gives false.
            var isLatest = latest == null || latest.VersionNumber <= SettingsController.DsaVersion;
            LoggingController.TraceInformation($"Self Update: Running {SettingsController.DsaVersion}, latest published {latest?.VersionNumber}, is latest: {isLatest}");
            return isLatest;
        }

        //Get the details of the latest published DSA
        public DsaVersionDetails GetVersionDetails()
        {
            return DownloadCenterController.GetLatestIduuDetails();
        }

        //Start DSAServiceHelper, which downloads and installs the latest DSA
        public void Update()
        {
            // Only the process handle is disposed here; the helper keeps running on its own.
            SettingsController.StartServiceHelper(Common.SELF_UPDATE_COMMAND).Dispose();
        }

        //Download latest IduuInstaller, return true if downloaded properly otherwise return false
        public bool DownloadLatestIduu(string url, string folderPath)
        {
            try
            {
                
                if (!Directory.Exists(folderPath))
                {
                    //create directory to download the installer
                    LoggingController.TraceInformation($"Self Update: Creating a new folder to download latest DSA. Folder: {folderPath}");
                    Directory.CreateDirectory(folderPath);
                }

                //download latest DSA Installer
                LoggingController.TraceInformation($"Self Update: Started downloading latest installer from URL: {url}");
                // Any failure, including a malformed URL rejected by the Uri constructor, falls to
                // the catch below.
                DownloadController.DownloadFile(new Uri(url), folderPath);
                return true;
            }
            catch (Exception ex)
            {
                LoggingController.TraceError($"Self Update: Error while downloading latest DSA installer for upgrade from URL: {url} to Folder path: {folderPath}", false);
                LoggingController.TraceError($"{ex}", false);
                return false;
            }
        }

        //Install new DSA
        public bool InstallNewIduu(string url, string folderPath)
        {
            try
            {
                LoggingController.TraceInformation($"Self Update: Started installation process..");
                // FileName takes the text after the last slash of the URL, so a URL ending in
                // /setup.exe gives folderPath\setup.exe. With no slash, LastIndexOf gives -1 and
                // the whole URL becomes the name.
                using (var newProcess = new Process
                {
                    StartInfo =
                    {
                        Arguments = "/norestart /s /v /qn /min ",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName =
                            Path.Combine(folderPath,
                            url.Substring(url.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1)),
                        UseShellExecute = false,
                        Verb = "runas"
                    }
                })
                {
                    newProcess.Start();
                    // Blocks the caller until the installer exits; its exit code is not read, so
                    // true means only that no exception was thrown.
                    newProcess.WaitForExit();
                }
                LoggingController.TraceInformation($"Self Update: Installation process exited without any exceptions");
                return true;
            }
            catch (Exception ex)
            {
                LoggingController.TraceError($"Self Update: Error installing latest DSA installer from folder path: {folderPath}", false);
                LoggingController.TraceError($"{ex}", false);
                return false;
            }
        }

    }
}
