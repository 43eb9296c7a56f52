/*
 * Carries the payloads of install events: the driver id when an install starts, and the driver id
 * with its final status when it ends. Both are plain holders with public setters, so one handler
 * can change what later handlers read from the same instance.
 */
using System;

namespace DSACore
{
    public class InstallStartedEventArgs : EventArgs
    {
        public InstallStartedEventArgs(string driverId)
        {
            DriverId = driverId;
        }

        public string DriverId { get; set; }
    }

    public class InstallCompletedEventArgs : EventArgs
    {
        public enum InstallationStatus
        {
            Success,
            Failed,
            MissingPrerequisite,
            AwaitingReboot,
            Canceled,
        }

        public InstallCompletedEventArgs(string driverId, InstallationStatus status)
        {
            DriverId = driverId;
            InstallState = status;
        }

        public string DriverId { get; set; }
        public InstallationStatus InstallState { get; set; }
    }
}
