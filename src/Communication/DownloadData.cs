namespace seltevan.Communication
{
    using DrabeRia.Libs;
    using System;
    using System.Net.Http;

    /// <summary>
    /// Progress record for one download. PartialDownloader keeps the same instance across chunk
    /// calls and hands it back to callers.
    /// </summary>
    public class DownloadData
    {
        /// <summary>
        /// HTTP header ETag used to determine where we are in a download
        /// </summary>
        public string Etag { get; set; }

        /// <summary>
        /// Destination file
        /// </summary>
        public string TempFile { get; set; }

        /// <summary>
        /// File name and extension
        /// </summary>
        public string SourceFile { get; set; }

        public Exception Exception { get; set; }

        public ExitCode ExitCode { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The number of bytes copied from the source to dest
        /// </summary>
        public long BytesRead { get; set; }

        /// <summary>
        /// How many bytes we need to copy from source to dest
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Set when BytesRead equals TotalBytes exactly, or when a whole-file download succeeds.
        /// Download keeps asking for chunks until it is true.
        /// </summary>
        public bool IsDownloadComplete { get; set; }

        public bool IsDownloading { get; set; }
    }
}
