/*
 * Outcomes of a reinstall attempt, including distinct network and download failures.
 */
namespace seltevan.Model
{
    public enum ReinstallStatus
    {
        Skipped,
        Success,
        NetworkFailure,
        DownloadFailure,
        DownloadAbort,
        Canceled
    }
}
