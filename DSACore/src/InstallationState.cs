/*
 * Lists the outcomes an installation can end in; Failed and Cancelled reuse DownloadState's
 * numbers 1 and 9.
 */
namespace DSACore
{
    public enum InstallationState
    {
        Failed = 1,
        Cancelled = 9,
        AwaitingReboot = 12,
        Success = 13
    }
}
