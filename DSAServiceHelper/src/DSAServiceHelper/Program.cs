/*
 * Runs one command chosen by the first argument: resolve a session's download directory,
 * self-update, install a downloaded file, or finish a fresh install by starting the service, the
 * web page and the tray. Before dispatching, Main asks the service for the log directory; without
 * one, every ConditionalLoggingController call is silenced for the run. The self-update and
 * install commands relaunch this executable elevated when it is not already running as
 * administrator, and then the exit code is the new process's id. Each command catches and logs its
 * own exceptions, leaving the exit code at ERROR_EXIT_CODE.
 */
namespace DSAServiceHelper
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;

    /// <summary>
    /// The main entry point for DSAServiceHelper
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// The error exit code value
        /// </summary>
        internal const int ERROR_EXIT_CODE = -1;

        /// <summary>
        /// The log for the service helper
        /// </summary>
        private const string SERVICE_HELPER_LOG = "dsaServiceHelper.log";

        /// <summary>
        /// The main entry point for the service
        /// </summary>
        /// <param name="args">Arguments passed into the app</param>
        private static int Main(string[] args)
        {
            // Stays at ERROR_EXIT_CODE unless the chosen command succeeds and sets 0 or a process
            // id.
            int exitCode = ERROR_EXIT_CODE;
            if (args.Length == 0)
            {
                // With no arguments there is no command, so the run ends before contacting the
                // service or setting up logging.
                return exitCode;
            }

            string logDirectory;
            try
            {
                // Any failure reaching the service is swallowed and treated like an empty setting,
                // which turns logging off rather than stopping the run.
                using (var client = new DsaClient())
                {
                    logDirectory = client.GetStringSetting(DSAUtility.Common.LOG_DIRECTORY_SETTING);
                }
            }
            catch
            {
                logDirectory = null;
            }

            // The logging choice is made here, before the first trace call below.
            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                ConditionalLoggingController.DontLog = true;
            }
            else
            {
                // The session log is skipped before Initialize is called, and every trace of this
                // run goes to dsaServiceHelper.log in the directory the service reported.
                DSAUtility.LoggingController.SkipSessionLog = true;
                DSAUtility.LoggingController.Initialize(logDirectory, SERVICE_HELPER_LOG);
            }

            var executing = Assembly.GetExecutingAssembly();
            var assemblyVersion = executing.GetName().Version.ToString();
            string fileVersion;
            try
            {
                fileVersion = FileVersionInfo.GetVersionInfo(executing.Location).FileVersion;
            }
            catch (NotSupportedException)
            {
                // FileVersionInfo can throw NotSupportedException; a placeholder keeps the start
                // line in the log.
                fileVersion = "Unknown EXE version";
            }

            // The arguments are joined with a trailing space that Remove then drops; for example,
            // install, 5 and 12 become "install 5 12". Main has already returned on an empty
            // array, so the builder holds at least one character here.
            ConditionalLoggingController.TraceInformation($"Started version {assemblyVersion} ({fileVersion}) with arguments: {args.Aggregate(new StringBuilder(), (sb, arg) => sb.AppendFormat("{0} ", arg), sb => sb.Remove(sb.Length - 1, 1).ToString())}");

            // An unknown command falls to the default branch and exits with ERROR_EXIT_CODE.
            switch (args[0])
            {
                case DSAUtility.Common.RESOLVE_DOWNLOAD_DIRECTORY_COMMAND:
                    // DsaServiceHelper.exe resolve sessionId
                    try
                    {
                        // A missing second argument makes args[1] throw IndexOutOfRangeException,
                        // which is caught below; the catch uses ElementAtOrDefault so that
                        // building the message cannot throw again.
                        if (ulong.TryParse(args[1], out ulong sessionId))
                        {
                            var downloadDirectory = Resolve.GetDownloadDirectory();
                            using (var client = new DsaClient())
                            {
                                client.SetSessionDownloadDirectory(sessionId, downloadDirectory);
                            }

                            ConditionalLoggingController.TraceInformation($"Set session download directory to {downloadDirectory} for session {sessionId}");
                            exitCode = 0;
                        }
                        else
                        {
                            ConditionalLoggingController.TraceError($"ResolveDirectory: Failed to parse {args[1]}");
                        }
                    }
                    catch (Exception e)
                    {
                        ConditionalLoggingController.TraceError($"ResolveDirectory: Failed for {args.ElementAtOrDefault(1)}: {e}");
                    }

                    break;

                case DSAUtility.Common.SELF_UPDATE_COMMAND:
                    try
                    {
                        // Without administrator rights the update is not attempted here; the
                        // elevated copy does it, and this process only reports the copy's id.
                        if (IsProcessRunningAsAdmin())
                        {
                            if (SelfUpdate.Update())
                            {
                                exitCode = 0;
                            }
                        }
                        else
                        {
                            // Only the command word is passed on, since self-update reads no
                            // further arguments.
                            exitCode = RestartAsAdmin(args[0]);
                            ConditionalLoggingController.TraceInformation($"SelfUpdate: Restarted as administrator. New process id is {exitCode}");
                        }
                    }
                    catch (Exception e)
                    {
                        ConditionalLoggingController.TraceError($"SelfUpdate: Failed: {e}");
                    }

                    break;

                case DSAUtility.Common.INSTALL_COMMAND:
                    // DSAServicehelper.exe install sessionId downloadCenterRecordId
                    try
                    {
                        if (ulong.TryParse(args[1], out ulong sessionId))
                        {
                            // The session id is parsed as ulong and the record id as int, matching
                            // Install.Start.
                            if (int.TryParse(args[2], out int downloadCenterRecordId))
                            {
                                if (IsProcessRunningAsAdmin())
                                {
                                    exitCode = Install.Start(sessionId, downloadCenterRecordId);
                                }
                                else
                                {
                                    // The three arguments are joined back into one command line
                                    // for the elevated copy; any further arguments are not passed
                                    // on.
                                    exitCode = RestartAsAdmin($"{args[0]} {args[1]} {args[2]}");
                                    ConditionalLoggingController.TraceInformation($"Install: Restarted as administrator. New process id is {exitCode}");
                                }
                            }
                            else
                            {
                                ConditionalLoggingController.TraceError($"Install: Failed to parse {args[2]}");
                            }
                        }
                        else
                        {
                            ConditionalLoggingController.TraceError($"Install: Failed to parse {args[1]}");
                        }
                    }
                    catch (Exception e)
                    {
                        ConditionalLoggingController.TraceError($"Install: Failed for {args.ElementAtOrDefault(1)}, {args.ElementAtOrDefault(2)}: {e}");
                    }

                    break;

                case DSAUtility.Common.INSTALL_STARTUP_COMMAND:
                    try
                    {
                        // Exit code 0 here depends only on no exception being thrown; the bool
                        // returned by StartService is not used.
                        SelfUpdate.StartService();
                        System.Diagnostics.Process.Start(Resources.Resources.DsaUrl);

                        var trayProcesses = Process.GetProcessesByName(DSAUtility.Common.DSA_TRAY_PROCESS_NAME);
                        // The tray program is launched only when no process of that name is
                        // already running.
                        if (trayProcesses.Length == 0)
                        {
                            Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), DSAUtility.Common.DSA_INSTALL_DIR, DSAUtility.Common.DSA_TRAY_EXE_FILENAME));
                        }

                        exitCode = 0;
                    }
                    catch (Exception e)
                    {
                        ConditionalLoggingController.TraceError($"InstallStartup: Failed: {e}");
                    }

                    break;

                default:
                    break;
            }

            // Linux keeps only the low 8 bits of an exit code: a process id must not read as the error exit code there
            if (Environment.OSVersion.Platform == PlatformID.Unix && exitCode != ERROR_EXIT_CODE && (exitCode & 0xFF) == (ERROR_EXIT_CODE & 0xFF))
            {
                // For example, a new process id of 255 or 511 has low byte 0xFF, the same as -1,
                // so it is reported as 0 instead.
                exitCode = 0;
            }

            ConditionalLoggingController.TraceInformation($"Exiting with exit code {exitCode}");
            return exitCode;
        }

        /// <summary>
        /// Checks if the help is running as administrator
        /// </summary>
        /// <returns>Boolean indicating whether the process is running as administrator</returns>
        private static bool IsProcessRunningAsAdmin()
        {
            // Membership of the current Windows identity in the built-in Administrators role
            // decides whether the elevated relaunch is needed.
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Restarts the process as an administrator
        /// </summary>
        /// <param name="cmdLine">the original command line</param>
        private static int RestartAsAdmin(string cmdLine)
        {
            var psi = new ProcessStartInfo();
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Environment.CurrentDirectory;
            // The running assembly is relaunched with the shell's runas verb, which
            // ProcessStartInfo applies only when UseShellExecute is true.
            psi.FileName = Assembly.GetExecutingAssembly().CodeBase;
            psi.Arguments = cmdLine;
            psi.Verb = "runas";
            Process process;
            try
            {
                // A Win32Exception is rethrown whether or not it was a refused elevation; the
                // command's catch in Main logs it and keeps ERROR_EXIT_CODE.
                process = Process.Start(psi);
            }
            catch (Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223)
                {
                    // If they hit NO for the elevation request if running windows
                    ConditionalLoggingController.TraceInformation("User refused elevation request.");
                }

                throw;
            }

            // Process.Start can return null when no new process is started; that case is turned
            // into an exception so Main logs a failure.
            if (process == null)
            {
                throw new Exception("Failed to restart process");
            }

            // The caller does not wait for the elevated copy; its id is returned as this process's
            // exit code.
            return process.Id;
        }
    }
}
