/*
 * Numeric exit codes the program reports; every member has an explicit number, so reordering
 * members changes no value.
 */
namespace seltevan
{
    public enum ExitCode
    {
        Success = 0,
        FileNotFound = 2,
        AccessDenied = 5,
        CannotConnectToService = 6,
        /// <summary>
        /// PartialDownloader.DownloadWholeFile sets this code for any exception it catches.
        /// </summary>
        BadData = 13,
        TamperProtectionEnabled = 87,
        TamperProtectionDisabled = 88,
        UnknownError = 100,
        Timeout = 258,
        ApplicationInitializationFailure = 575,
        NoMatch = 1169,
        Cancelled = 1223
    }
}
