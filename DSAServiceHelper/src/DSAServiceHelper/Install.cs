/*
 * Checks a downloaded file against the details the service holds for a session and download center
 * record, then launches it and returns the new process id. Start fetches an InstallDetail over
 * DsaClient and returns ERROR_EXIT_CODE for a null detail, a size mismatch or a hash mismatch. A
 * valid file goes to InstallFile. For a .zip file, InstallFile calls GetExeFromZip, which extracts
 * the archive into a fresh folder beside it and picks setup.exe, or else any .exe, as the program
 * to run.
 */
namespace DSAServiceHelper
{
    using DSACore;
    using DSACore.WcfModels;
    using Intel.DSADownloadCenter;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    /// <summary>
    /// Class that handles installation of downloaded assets
    /// </summary>
    class Install
    {
        /// <summary>
        /// The exact file name looked for first, in every folder of an extracted archive.
        /// </summary>
        private const string INSTALLER_NAME = "setup.exe";

        /// <summary>
        /// Starts an install of the downloaded asset
        /// </summary>
        /// <param name="sessionId">Session ID to run under</param>
        /// <param name="downloadCenterRecordId">A download center ID to install</param>
        /// <returns>The install process ID started</returns>
        internal static int Start(ulong sessionId, int downloadCenterRecordId)
        {
            ConditionalLoggingController.TraceInformation($"Install: Starting install of {downloadCenterRecordId} for {sessionId}");

            InstallDetail installDetail;
            // Disposing the client closes its channel before the file checks, so no connection
            // stays open while the file is hashed.
            using (var dsaClient = new DsaClient())
            {
                installDetail = dsaClient.GetInstallDetail(sessionId, downloadCenterRecordId);
            }

            if (installDetail == null)
            {
                ConditionalLoggingController.TraceError($"Install: Failed to get install detail for {sessionId}, {downloadCenterRecordId}");
                return Program.ERROR_EXIT_CODE;
            }

            ConditionalLoggingController.TraceInformation($"Install: Retrieved install detail for {downloadCenterRecordId}");

            // FileInfo.Length throws FileNotFoundException when the file is missing; that
            // exception is not caught here and reaches the install branch of Program.Main, which
            // logs it and exits with ERROR_EXIT_CODE.
            var filePath = Path.Combine(installDetail.DownloadDirectory, installDetail.FileName);
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length != installDetail.FileSize)
            {
                ConditionalLoggingController.TraceError($"Install: Wrong file size for {downloadCenterRecordId}");
                return Program.ERROR_EXIT_CODE;
            }

            var fileHash = new DownloadCenterRecordController().CalculateFileHash(filePath);
            // A null FileHash in the detail skips the hash check, leaving only the size check. The
            // comparison is ordinal and case-sensitive, so the stored hash must use the same text
            // form that CalculateFileHash returns.
            if (installDetail.FileHash != null && !string.Equals(fileHash, installDetail.FileHash))
            {
                ConditionalLoggingController.TraceError($"Install: Wrong file hash for {downloadCenterRecordId}");
                return Program.ERROR_EXIT_CODE;
            }

            ConditionalLoggingController.TraceInformation($"Install: Valid file for install for {downloadCenterRecordId}");

            // FileInfo.Extension keeps the leading dot, for example ".zip", which is the form
            // InstallFile compares against, ignoring case.
            return InstallFile(installDetail, fileInfo.Extension);
        }

        private static int InstallFile(InstallDetail installDetail, string extension)
        {
            string installFilePath = Path.Combine(installDetail.DownloadDirectory, installDetail.FileName);
            string installDirectory = installDetail.DownloadDirectory;

            // For an archive, both the program and its working directory move into the extracted
            // tree: when setup.exe is found in a subfolder, that subfolder becomes the working
            // directory.
            if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                installFilePath = GetExeFromZip(installDetail.DownloadDirectory, installDetail.FileName);
                installDirectory = Path.GetDirectoryName(installFilePath);
            }

            // The program is started without waiting for it; disposing the Process object at the
            // end of the using only releases this side's handle.
            using (var process = new Process()
            {
                StartInfo =
                {
                    FileName = installFilePath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                    WorkingDirectory = installDirectory,
                    Arguments = installDetail.CommandParameters,
                },
            })
            {
                process.Start();
                ConditionalLoggingController.TraceInformation($"Started {installFilePath} in {installDirectory}. Process id is {process.Id}");
                // The started program's id becomes Main's exit code, so success shows as a process
                // id rather than 0.
                return process.Id;
            }
        }

        private static string GetExeFromZip(string downloadDirectory, string installFileName)
        {
            string installFile;
            string zipPath = Path.Combine(downloadDirectory, installFileName);
            // The extraction folder sits next to the archive and is named by the shared prefix
            // followed by the archive's file name, so each archive gets its own folder.
            string extractPath = Path.Combine(downloadDirectory, DSAUtility.Common.ZIP_EXTRACT_DIRECTORY_PREFIX + installFileName);
            // A folder left by an earlier attempt is removed so extraction starts from an empty
            // target; a failed delete is rethrown with the path and ends the install.
            if (Directory.Exists(extractPath))
            {
                // cleanup for future install attempts
                try
                {
                    Directory.Delete(extractPath, true);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to delete {extractPath}", ex);
                }
            }

            ZipFile.ExtractToDirectory(zipPath, extractPath);
            ConditionalLoggingController.TraceInformation($"Install: Zip file extraction success to path: {extractPath}");

            // The search covers every subfolder, and the order of the returned paths is not
            // defined, so with several matches the chosen one is whichever comes first.
            var installCandidates = Directory.GetFiles(extractPath, INSTALLER_NAME, SearchOption.AllDirectories);
            if (installCandidates.Any())
            {
                installFile = installCandidates.First();

                if (installCandidates.Length > 1)
                {
                    ConditionalLoggingController.TraceWarning($"Install: More than one setup.exe was found. Picked {installFile}");
                }
                else
                {
                    ConditionalLoggingController.TraceInformation($"Install: Found {installFile} in {installFileName}");
                }
            }
            else
            {
                ConditionalLoggingController.TraceInformation("Install: No setup.exe in extracted zip file");
                installCandidates = Directory.GetFiles(extractPath, "*.exe", SearchOption.AllDirectories);
                // An archive with no .exe at all throws here; the exception reaches Program.Main's
                // install branch, which logs it and exits with ERROR_EXIT_CODE.
                installFile = installCandidates.FirstOrDefault() ?? throw new ArgumentOutOfRangeException();
                ConditionalLoggingController.TraceInformation($"Install: Picked {installFile} from {string.Join(",", installCandidates)} file(s) in {installFileName}");
            }

            return installFile;
        }
    }
}
