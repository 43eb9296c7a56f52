/*
 * Carries the details of download events: why a driver download stopped, with a status and a
 * message, and how many bytes of a driver have arrived against its total size. Each payload is
 * keyed by a driver id string, and every property stays settable after construction.
 */
using System;

namespace DSACore
{
    public class DownloadStoppedEventArgs : EventArgs
    {
        public enum DownloadStatus
        {
            Complete,
            Partial,
            Canceled,
            StoppedWithError,
            NetworkTimeoutProgressPartial,
            NetworkTimeoutProgressCleared,
            Unavailable,
            Timeout
        }

        public DownloadStoppedEventArgs(string driverId, DownloadStatus doneState, string message)
        {
            DriverId = driverId;
            StoppedState = doneState;
            StatusMessage = message;
        }

        public string DriverId { get; set; }
        public string StatusMessage { get; set; }
        public DownloadStatus StoppedState { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays false unless whoever raises the event sets it
        /// after creating the arguments.
        /// </summary>
        public bool WasQueued { get; set; }
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(string driverId, long bytesReceived, long totalSize)
        {
            DriverId = driverId;
            BytesReceived = bytesReceived;
            TotalSize = totalSize;
        }

        public string DriverId { get; set; }
        public long BytesReceived { get; set; }
        public long TotalSize { get; set; }
    }
}
