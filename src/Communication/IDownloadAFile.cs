/*
 * Contract for fetching a remote file into a local file and reporting the result, including any
 * exception and exit code, in a DownloadData.
 */
namespace seltevan.Communication
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IDownloadAFile
    {
        /// <summary>
        /// PartialDownloader implements this by repeating ranged requests until the data reports
        /// completion, then moving the temp file into its directory.
        /// </summary>
        Task<DownloadData> Download(string sourceUri, bool overwrite, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        /// <summary>
        /// Fetches the body in a single request; headers may be left null.
        /// </summary>
        Task<DownloadData> DownloadWholeFile(string url, CancellationToken cancelToken, IEnumerable<KeyValuePair<string, string>> headers = null);
    }
}
