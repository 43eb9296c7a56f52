using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DSACore.Models;
using DSAUtility;

namespace DSACore
{
    /// <summary>
    /// Installs a session's downloaded files one after the other through DSAServiceHelper, which checks
    /// the file against the session's install detail and starts its installer.
    /// </summary>
    public class InstallFlowController
    {
        /// <summary>
        /// The exit code of DSAServiceHelper when it could not start an installer; otherwise it exits with the installer's process id.
        /// </summary>
        private const int ServiceHelperErrorExitCode = -1;

        /// <summary>
        /// Guards _pending, _helpers and InstallProgressById across the caller and the background
        /// install task.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Ids waiting for their turn. _helpers holds the helper processes currently running.
        /// </summary>
        private readonly List<int> _pending = new List<int>();
        private readonly Dictionary<int, Process> _helpers = new Dictionary<int, Process>();

        public ulong SessionId { get; set; }

        public string DownloadDirectory { get; set; }

        /// <summary>
        /// The result of every finished or cancelled install, by record id.
        /// </summary>
        public Dictionary<int, InstallStatus> InstallProgressById { get; } = new Dictionary<int, InstallStatus>();

        /// <summary>
        /// Installs the updates in the background, one at a time.
        /// </summary>
        public void InstallDrivers(List<AvailableUpdate> updates)
        {
            var recordIds = updates.Select(u => u.RecordId).ToList();
            lock (_lock)
            {
                foreach (var id in recordIds)
                {
                    // An earlier result is dropped so the check after the helper exits sees no
                    // stale entry.
                    InstallProgressById.Remove(id);
                    _pending.Add(id);
                }
            }
            // One background task installs this call's ids in order. Two calls give two tasks that
            // can run at the same time.
            Task.Run(() => recordIds.ForEach(InstallDriver));
        }

        /// <summary>
        /// Cancels an install that has not finished, or all of them for -1.
        /// </summary>
        public void CancelInstall(int recordId)
        {
            lock (_lock)
            {
                // The ids are copied because _pending changes inside the loop. -1 covers waiting
                // and running installs.
                var ids = recordId == -1 ? _pending.Concat(_helpers.Keys).ToList() : new List<int> { recordId };
                foreach (var id in ids)
                {
                    Process helper;
                    if (_helpers.TryGetValue(id, out helper))
                    {
                        try
                        {
                            helper.Kill();
                        }
                        catch (Exception e)
                        {
                            LoggingController.TraceWarning($"InstallFlow: Failed to stop the install of {id}: {e.Message}");
                        }
                    }
                    else if (!_pending.Remove(id))
                    {
                        // An id that is neither running nor waiting is not marked cancelled.
                        continue;
                    }
                    LoggingController.TraceInformation($"InstallFlow: Cancelled the install of {id}");
                    // Recorded before the killed helper exits, so InstallDriver keeps Cancelled
                    // instead of reading the exit code.
                    InstallProgressById[id] = new InstallStatus { Status = InstallationState.Cancelled };
                }
            }
        }

        /// <summary>
        /// Gets the install state from the exit code of DSAServiceHelper. The helper exits with -1 when it fails;
        /// Linux keeps only the low 8 bits of an exit code, where -1 reads as 255.
        /// </summary>
        internal static InstallationState GetInstallationState(int helperExitCode)
        {
            var failed = helperExitCode == ServiceHelperErrorExitCode ||
                         (Environment.OSVersion.Platform == PlatformID.Unix && helperExitCode == (ServiceHelperErrorExitCode & 0xFF));
            return failed ? InstallationState.Failed : InstallationState.Success;
        }

        private void InstallDriver(int recordId)
        {
            Process helper;
            lock (_lock)
            {
                if (!_pending.Remove(recordId))
                {
                    // Cancelled while waiting, so no helper is started.
                    return;
                }
                try
                {
                    helper = SettingsController.StartServiceHelper($"{Common.INSTALL_COMMAND} {SessionId} {recordId}");
                }
                catch (Exception e)
                {
                    LoggingController.TraceError($"InstallFlow: Failed to start the install of {recordId}: {e}", false);
                    InstallProgressById[recordId] = new InstallStatus { Status = InstallationState.Failed };
                    return;
                }
                // Registered inside the lock so CancelInstall can find and kill the helper.
                _helpers[recordId] = helper;
            }

            // Waits outside the lock so cancels and other installs can proceed meanwhile.
            helper.WaitForExit();

            lock (_lock)
            {
                _helpers.Remove(recordId);
                // An existing entry here can only be Cancelled, and it is kept.
                if (!InstallProgressById.ContainsKey(recordId))
                {
                    var state = GetInstallationState(helper.ExitCode);
                    LoggingController.TraceInformation($"InstallFlow: Install of {recordId} ended with {helper.ExitCode}: {state}");
                    InstallProgressById[recordId] = new InstallStatus { Status = state };
                }
            }
            helper.Dispose();
        }
    }
}
