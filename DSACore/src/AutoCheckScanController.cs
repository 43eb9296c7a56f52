using System;
using DSACore.WcfModels;

namespace DSACore
{
    /// <summary>
    /// Schedules the automatic scans and reports the last one.
    /// </summary>
    public static class AutoCheckScanController
    {
        /// <summary>
        /// Calculates the time (UTC) of the next scan: the last scan plus the frequency's period.
        /// A service that never scanned gets a time in the past, so it scans at once.
        /// </summary>
        public static DateTime CalculateNextScanTime(AutoCheckScanFrequency frequency)
        {
            var lastScan = SettingsController.AutoCheckScanLastScan;
            switch (frequency)
            {
                case AutoCheckScanFrequency.Daily:
                    return lastScan.AddDays(1);
                case AutoCheckScanFrequency.Weekly:
                    return lastScan.AddDays(7);
                case AutoCheckScanFrequency.Monthly:
                    // AddMonths clamps to the month's last day, so a last scan on 31 January
                    // schedules the next one on 28 or 29 February.
                    return lastScan.AddMonths(1);
                default:
                    // Any other frequency yields a time that is never reached, so no automatic
                    // scan is scheduled.
                    return DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Gets the number of updates, the time and the origin of the last scan.
        /// </summary>
        public static AutoDetectDetails GetAutoDetectDetails()
        {
            return new AutoDetectDetails
            {
                AvailableUpdates = SettingsController.NumberUpdatesAvailable,
                Ticks = SettingsController.AutoCheckScanLastScan.Ticks,
                UserInitiatedScan = SettingsController.AutoCheckScanUserInitiated
            };
        }
    }
}
