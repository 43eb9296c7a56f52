/*
 * Replaces the installed program with the newest version the service reports, then restarts what
 * it stopped. Update asks the service over DsaClient whether an update is needed, and for the
 * version details and download directory. It downloads the installer into a Temp subfolder, kills
 * the tray processes and stops the service. It then runs the installer and waits for it, and
 * finally starts the service and the tray again. Each stage returns false on failure, and the
 * later stages are skipped. StartService is also called by Program.Main for the install-startup
 * command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using DSACore.WcfModels;
using DSAUtility;

namespace DSAServiceHelper
{
    /// <summary>
    /// Self update logic
    /// </summary>
    internal static class SelfUpdate
    {
        /// <summary>
        /// The subdirectory for temporary work
        /// </summary>
        private const string SELF_UPDATE_SUBDIRECTORY = "Temp";

        /// <summary>
        /// The amount of time, in seconds, to wait for a no longer paused service to start
        /// </summary>
        private const int SERVICE_STATE_CHANGE_WAIT_TIME = 5;

        /// <summary>
        /// Self updates the assembly
        /// </summary>
        /// <returns>Boolean indicating success</returns>
        internal static bool Update()
        {
            DsaVersionDetails versionDetails;
            string downloadDirectory;
            using (var client = new DsaClient())
            {
                // Being current counts as success, so the self-update command exits with 0 without
                // touching the installed program.
                if (client.IsLatestDsa())
                {
                    ConditionalLoggingController.TraceWarning($"SelfUpdate: Program is not out-of-date");
                    return true;
                }

                versionDetails = client.GetVersionDetails();
                if (versionDetails == null)
                {
                    ConditionalLoggingController.TraceError($"SelfUpdate: Failed to get version details");
                    return false;
                }

                downloadDirectory = client.GetStringSetting(Common.DOWNLOAD_DIRECTORY_SETTING);
                // A blank download directory setting falls back to the directory resolved locally.
                if (string.IsNullOrWhiteSpace(downloadDirectory))
                {
                    downloadDirectory = Resolve.GetDownloadDirectory();
                }
            }

            // For example, a download directory D becomes D\Temp, which DownloadLatestDsa creates
            // when it is missing and InstallNewDsa reads from.
            downloadDirectory = Path.Combine(downloadDirectory, SELF_UPDATE_SUBDIRECTORY);
            // The download happens before anything is stopped, so a rejected URL or a failed
            // download leaves the running tray and service untouched.
            if (!DownloadLatestDsa(versionDetails, downloadDirectory))
            {
                return false;
            }

            try
            {
                // Tray
                var trayProcesses = Process.GetProcessesByName(Common.DSA_TRAY_PROCESS_NAME);
                if (trayProcesses.Length != 0)
                {
                    foreach (var process in trayProcesses)
                    {
                        // Kill only requests termination and does not wait for the process to
                        // exit.
                        process.Kill();
                        ConditionalLoggingController.TraceInformation("SelfUpdate: Tray stopped");
                    }
                }

                // Service
                var service = new ServiceController(Common.DSA_SERVICE_NAME);
                try
                {
                    // A running or paused service is stopped; a service that is already stopped or
                    // in a pending state is left as it is.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                    }
                    else if (service.Status == ServiceControllerStatus.Paused)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                    }
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // A stop that does not finish within the wait time ends the update; the
                    // finally still disposes the controller before this return.
                    ConditionalLoggingController.TraceError($"SelfUpdate: Failed to stop service");
                    return false;
                }
                finally
                {
                    service.Dispose();
                }

                ConditionalLoggingController.TraceInformation("SelfUpdate: Service stopped");
            }
            catch (Exception ex)
            {
                // This outer catch covers failures from Kill and from the service controller, such
                // as the InvalidOperationException that Status throws when the named service
                // cannot be reached.
                ConditionalLoggingController.TraceError($"SelfUpdate: Failed to stop current version: {ex}");
                return false;
            }

            // The installer runs only after both the tray and service stop steps have succeeded.
            if (!InstallNewDsa(versionDetails, downloadDirectory))
            {
                return false;
            }

            // StartService catches only the timeout; any other exception from it passes through
            // Update to the self-update catch in Program.Main.
            if (!StartService())
            {
                return false;
            }

            ConditionalLoggingController.TraceInformation("SelfUpdate: Service started");

            try
            {
                // Tray
                var trayProcesses = Process.GetProcessesByName(Common.DSA_TRAY_PROCESS_NAME);
                if (trayProcesses.Length == 0)
                {
                    var is64BitOs = Environment.Is64BitOperatingSystem;
                    // On a 64-bit operating system the tray is looked for under the x86 program
                    // files folder, and on a 32-bit one under the plain program files folder.
                    var dsaLocation = is64BitOs ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles;
                    var trayPath = Path.Combine(Environment.GetFolderPath(dsaLocation), Common.DSA_INSTALL_DIR, Common.DSA_TRAY_EXE_FILENAME);
                    // If launching the tray throws, for instance for a missing file, Update
                    // returns false even though the service is already running again.
                    Process.Start(trayPath);
                    ConditionalLoggingController.TraceInformation("SelfUpdate: Tray started");
                }
                else
                {
                    ConditionalLoggingController.TraceInformation("SelfUpdate: Tray already started");
                }
            }
            catch (Exception ex)
            {
                ConditionalLoggingController.TraceError($"SelfUpdate: Error starting Tray: {ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the DSA service
        /// </summary>
        /// <returns>A value indicating success</returns>
        internal static bool StartService()
        {
            using (var service = new ServiceController(Common.DSA_SERVICE_NAME))
            {
                // A stopped service is started and a paused one is continued; a service in any
                // pending state gets neither, and the method still returns true.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                        }
                        else if (service.Status == ServiceControllerStatus.Paused)
                        {
                            service.Continue();
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                        }
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // A timeout is the only failure reported as false; other exceptions go to
                        // the caller.
                        ConditionalLoggingController.TraceError($"SelfUpdate: Failed to start service");
                        return false;
                    }
                }
                else
                {
                    ConditionalLoggingController.TraceInformation($"SelfUpdate: service already started");
                }
            }

            return true;
        }

        private static bool DownloadLatestDsa(DsaVersionDetails versionDetails, string downloadDirectory)
        {
            var downloadUrl = versionDetails.DownloadUrl;
            // The URL is checked before any folder is created or any data is fetched.
            if (!SecurityController.VerifyDownloadUrl(downloadUrl))
            {
                ConditionalLoggingController.TraceError($"SelfUpdate: {downloadUrl} is not on Intel's download mirror");
                return false;
            }

            try
            {
                if (!Directory.Exists(downloadDirectory))
                {
                    ConditionalLoggingController.TraceInformation($"SelfUpdate: Creating a new folder to download latest DSA. Folder: {downloadDirectory}");
                    Directory.CreateDirectory(downloadDirectory);
                }

                // InstallNewDsa later looks for the installer in this same directory, under the
                // last path segment of this URL.
                DownloadController.DownloadFile(new Uri(downloadUrl), downloadDirectory);
                ConditionalLoggingController.TraceInformation($"Downloaded latest installer from {downloadUrl}");
                return true;
            }
            catch (Exception ex)
            {
                ConditionalLoggingController.TraceError($"SelfUpdate: Error while downloading latest DSA installer for upgrade from {downloadUrl} to {downloadDirectory}: {ex}");
                return false;
            }
        }

        private static bool InstallNewDsa(DsaVersionDetails versionDetails, string downloadDirectory)
        {
            var downloadUrl = versionDetails.DownloadUrl;
            // The file name is everything after the last slash: a URL ending in a/b/setup.exe
            // gives setup.exe. A URL with no slash is used whole, because LastIndexOf returns -1
            // and the substring starts at 0.
            var installerPath = Path.Combine(downloadDirectory, downloadUrl.Substring(downloadUrl.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1));
            try
            {
                ConditionalLoggingController.TraceInformation($"SelfUpdate: Starting installation process for version {versionDetails.VersionNumber}");
                using (var installProcess = new System.Diagnostics.Process())
                {
                    installProcess.StartInfo.Arguments = "/norestart /s /v /qn /min ";
                    installProcess.StartInfo.CreateNoWindow = true;
                    installProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    installProcess.StartInfo.FileName = installerPath;
                    installProcess.StartInfo.UseShellExecute = false;
                    installProcess.StartInfo.Verb = "runas";
                    installProcess.Start();
                    // WaitForExit has no timeout, so Update blocks until the installer ends. The
                    // exit code is only logged: this method returns true whenever the installer
                    // started and ended without an exception.
                    installProcess.WaitForExit();
                    ConditionalLoggingController.TraceInformation($"SelfUpdate: Installation process exited without any exceptions with exit code {installProcess.ExitCode}");
                }
                return true;
            }
            catch (Exception ex)
            {
                ConditionalLoggingController.TraceError($"SelfUpdate: Error installing latest DSA installer {installerPath}: {ex}");
                return false;
            }
        }
    }
}
