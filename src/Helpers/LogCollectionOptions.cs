/*
 * Bag of three settings: a next-page object plus upload and silent flags, with no behaviour of its
 * own.
 */
namespace seltevan.Helpers
{
    public class LogCollectionOptions
    {
        public object NextPage { get; set; }
        public bool UploadLogs { get; set; }
        public bool Silent { get; set; }
    }
}
