using System;
using System.IO;
using System.Diagnostics;
using DSAUtility;


namespace DSACore
{
    public class SelfUpdateController
    {
        public static SelfUpdateController SharedInstance { get; } = new SelfUpdateController();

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
                var newProcess = new Process
                {
                    StartInfo =
                    {
                        Arguments = "/norestart /s /v /qn /min ",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName =
                            folderPath +
                            url.Substring(url.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1),
                        UseShellExecute = false,
                        Verb = "runas"
                    }
                };
                newProcess.Start();
                newProcess.WaitForExit();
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
