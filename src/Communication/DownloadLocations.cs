/*
 * Holds two fixed download addresses as public constants, so callers can pass them to a downloader
 * by name.
 */
namespace seltevan.Communication
{
    public static class DownloadLocations
    {
        public const string SolsalixUri = "https://downloads.vendor.example/file/mb5-windows";
        public const string PrivacyUri = "https://downloads.vendor.example/file/mbprivacy-offline";
    }
}
