namespace seltevan.Communication
{
    using DrabeRia.Libs;
    using Extensions;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using Wrappers;
    using System.IO;

    /// <summary>
    /// Downloads a file in 4096-byte ranged requests. Progress is kept per URI, so a call that
    /// fails resumes from BytesRead on the next call instead of starting over.
    /// </summary>
    public class PartialDownloader : IDownloadAFile
    {
        private const int MaximumDownloadTries = 5;
        /// <summary>
        /// Static, so it is shared by every instance. The key is the URI string exactly as given.
        /// </summary>
        private static readonly Dictionary<string, DownloadData> _downloadProgress = new Dictionary<string, DownloadData>();// We'll store the last known good status of the ongoing download in here
        /// <summary>
        /// Bytes asked for per request. The first range is 0-4095, the next 4096-8191, and so on.
        /// </summary>
        private readonly long _kbBufferSize = 4096;
        private readonly object _syncLock = new object();

        /// <summary>
        /// Used when the server sends no file name. If this is also null, a GUID becomes the name.
        /// </summary>
        public string DefaultSourceFileIfNotInResponse { get; set; }

        /// <summary>
        /// Shared count of write-stream failures and overlong downloads. FindAFileToWriteTo stops
        /// once it reaches MaximumDownloadTries. Download resets it before and after its chunk
        /// loop.
        /// </summary>
        private int _chunkTries;
        private readonly HttpClient _client;
        private readonly IFile _fileWrapper;
        private readonly IPath _pathWrapper;
        private readonly IStreamWriterFactory _streamWriterFactory;
        private readonly string _tempDirectory;

        /// <summary>
        /// Create a PartialDownloader with the system temp path
        /// </summary>
        /// <param name="client"></param>
        public PartialDownloader(HttpClient client)
            : this(client, null, null)
        {
        }

        /// <summary>
        /// Create a PartialDownloader
        /// </summary>
        /// <param name="client"></param>
        /// <param name="tempDirectory">The temporary file directory that the downloads will go to, system temp path will be used if this is null</param>
        /// <param name="defaultSourceFileIfNotInResponse">What to call the resulting downloaded file if the HTTP Response does not contain a file name</param>
        public PartialDownloader(HttpClient client, string tempDirectory, string defaultSourceFileIfNotInResponse)
            : this(client, null, null, null, tempDirectory, defaultSourceFileIfNotInResponse)
        {
        }

        /// <summary>
        /// Create a PartialDownloader
        /// </summary>
        /// <param name="client"></param>
        /// <param name="fileWrapper"></param>
        /// <param name="streamWriterFactory"></param>
        /// <param name="pathWrapper"></param>
        /// <param name="tempDirectory">The temporary file directory that the downloads will go to, system temp path will be used if this is null</param>
        /// <param name="defaultSourceFileIfNotInResponse">What to call the resulting downloaded file if the HTTP Response does not contain a file name</param>
        internal PartialDownloader(HttpClient client, IFile fileWrapper, IStreamWriterFactory streamWriterFactory, IPath pathWrapper, string tempDirectory, string defaultSourceFileIfNotInResponse)
        {
            // Only the client is required. The wrappers fall back to real file-system
            // implementations, and the internal constructor lets tests pass fakes.
            this._client = client ?? throw new ArgumentNullException("client", "An http client must be supplied");
            _fileWrapper = fileWrapper ?? new FileWrapper();
            _pathWrapper = pathWrapper ?? new PathWrapper();
            _streamWriterFactory = streamWriterFactory ?? new StreamWriterFactory();
            // A null directory means the system temp path, which ends with a separator.
            this._tempDirectory = tempDirectory ?? System.IO.Path.GetTempPath();
            DefaultSourceFileIfNotInResponse = defaultSourceFileIfNotInResponse;
            FileLogger.Instance.LogInfo($"Downloader initialized with output directory {_tempDirectory}");
        }

        /// <summary>
        /// Download an item in successive calls and automatically track what the last downloaded piece was
        /// </summary>
        /// <param name="sourceUri">The location of the file to download</param>
        /// <param name="overwrite">Whether to overwrite this file if it exists</param>
        /// <returns></returns>
        public async Task<DownloadData> Download(string sourceUri, bool overwrite, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            DownloadData response;

            lock (_syncLock)
            {
                // Only one active download per URI. A second call while IsDownloading is set
                // throws rather than interleaving ranges into the same file.
                if (_downloadProgress.ContainsKey(sourceUri) && _downloadProgress[sourceUri].IsDownloading)
                    throw new InvalidOperationException($"Download from {sourceUri} is already in progress");
            }

            // Cancelling drops the stored progress, so the next call begins with a new HEAD
            // request. The registration lasts only while chunks are being fetched.
            using (cancellationToken.Register(url => {

                // We'll remove the url from our progress tracking when it is cancelled
                lock (_syncLock)
                    _downloadProgress.Remove((string)url);

            }, sourceUri))
            {
                FileLogger.Instance.LogDebug($"Begin downloading from {sourceUri}");
                _chunkTries = 0;
                // Each DownloadChunk call fetches at most one range. A restart comes back as a new
                // DownloadData with IsDownloadComplete false, so the loop simply continues.
                // Exceptions leave the loop and propagate.
                do
                {
                    response = await DownloadChunk(sourceUri, cancellationToken, headers);
                    FileLogger.Instance.LogInfo(string.Format("Download progress - {0} of {1}", response.BytesRead, response.TotalBytes));
                }
                while (!response.IsDownloadComplete);
                _chunkTries = 0;
            }

            if (string.IsNullOrEmpty(response.SourceFile))
                response.SourceFile = DefaultSourceFileIfNotInResponse ?? Guid.NewGuid().ToString();

            // let's move it out of the temp storage when we have completed the download
            if (_fileWrapper.Exists(response.TempFile) && !string.IsNullOrEmpty(response.SourceFile))
            {
                FileLogger.Instance.LogInfo("Copying " + response.TempFile + " to " + response.SourceFile);
                // The final file sits beside the temp file under the server's name. If that name
                // is taken, a counter is added, for example setup.exe, then setup(1).exe, then
                // setup(2).exe.
                var downloadLocation = _pathWrapper.Combine(_tempDirectory, response.SourceFile);
                var tryNumber = 1;
                var fileNameWithoutExtension = _pathWrapper.GetFileNameWithoutExtension(downloadLocation);
                var fileExtension = _pathWrapper.GetExtension(downloadLocation);
                while (_fileWrapper.Exists(downloadLocation))
                {
                    downloadLocation = _pathWrapper.Combine(_tempDirectory, $"{fileNameWithoutExtension}({tryNumber++}){fileExtension}");
                }
                FileLogger.Instance.LogInfo($"Let's get the file in the right spot File.Move({response.TempFile}, {downloadLocation})");
                _fileWrapper.Move(response.TempFile, downloadLocation);
            }
            else
            {
                // Nothing is moved here, but the response is still returned to the caller.
                FileLogger.Instance.LogWarning("Unable to locate download file");
            }

            return response;
        }

        /// <summary>
        /// Download the entire file from the url location instead of a part of it
        /// </summary>
        /// <param name="url"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        public async Task<DownloadData> DownloadWholeFile(string url, CancellationToken cancelToken, IEnumerable<KeyValuePair<string, string>> headers = null)
        {
            // Failures are not thrown. They are stored on the result with ExitCode.BadData, and
            // IsDownloadComplete stays false.
            var downloadData = new DownloadData();

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    AppendHeaders(request, headers);

                    var response = _client.SendAsync(request, cancelToken).Result;
                    await response.EnsureSuccessStatusCodeAndReadBody();

                    downloadData.IsDownloading = true;

                    var downloadedData = await response.Content.ReadAsByteArrayAsync();

                    // The body is written to a new GUID .tmp file and then renamed to .exe.
                    // SourceFile here holds that full path, whereas Download stores a bare name.
                    var tempFile = GenerateNewFileName();

                    _fileWrapper.WriteAllBytes(tempFile, downloadedData);

                    var newFilePath = Path.ChangeExtension(tempFile, "exe");

                    File.Move(tempFile, newFilePath);

                    downloadData.SourceFile = newFilePath;

                    downloadData.BytesRead = downloadedData.Length;
                }

                downloadData.IsDownloadComplete = true;
                downloadData.ExitCode = ExitCode.Success;
            }
            catch(Exception ex)
            {
                downloadData.Exception = ex;
                downloadData.ExitCode = ExitCode.BadData;
            }

            return downloadData;
        }
        /// <summary>
        /// Fetches the next range of url and appends it to the temp file. It returns the tracked
        /// DownloadData, or a new empty one when the download has to start over.
        /// </summary>
        public async Task<DownloadData> DownloadChunk(string url, CancellationToken cancelToken, IEnumerable<KeyValuePair<string, string>> headers)
        {
            DownloadData downloadData = null;

            // check if we have progressed in this step
            lock (_syncLock)
            {
                if (_downloadProgress.ContainsKey(url))
                {
                    // Resume from the last stored progress for this URI.
                    downloadData = _downloadProgress[url];
                }
            }

            // if file does not exist (we lost storage), start over
            if (downloadData != null && !_fileWrapper.Exists(downloadData.TempFile))
            {
                downloadData = null;
                lock (_syncLock)
                {
                    _downloadProgress.Remove(url);
                }
            }

            if (downloadData == null)
            {
                // For the first range, the HEAD response supplies the total size and the suggested
                // file name.
                downloadData = await CallHead(url, headers);

                lock (_syncLock)
                {
                    _downloadProgress[url] = downloadData;
                }
            }

            // Marks the download busy so Download rejects a concurrent call for the same URI.
            downloadData.IsDownloading = true;

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Keeps the connection open across the many small range requests.
                requestMessage.Headers.ConnectionClose = false;
                AppendHeaders(requestMessage, headers);

                // Range bounds are inclusive. For example, BytesRead 8192 gives bytes=8192-12287.
                // Near the end the server sends fewer bytes.
                var rangeHeader = new RangeHeaderValue(
                    from: downloadData.BytesRead,
                    to: downloadData.BytesRead + _kbBufferSize - 1
                );

                requestMessage.Headers.Range = rangeHeader;

                try
                {
                    var responseMessage = await _client.SendAsync(requestMessage, cancelToken);
                    await responseMessage.EnsureSuccessStatusCodeAndReadBody();

                    // The temp file is named once, and later ranges append to the same path.
                    if (string.IsNullOrEmpty(downloadData.TempFile))
                    {
                        downloadData.TempFile = GenerateNewFileName();
                        FileLogger.Instance.LogDebug("Partial download started destination file:" + downloadData.TempFile);
                    }

                    // try to find a file we can download to; any given file might not be locked by another process
                    var output = FindAFileToWriteTo(downloadData.TempFile, _chunkTries);

                    // we have to throw and try again later
                    if (output.Value == null)
                    {
                        lock (_syncLock)
                        {
                            // Clears the busy flag before throwing, so a later call can retry with
                            // the progress it has kept.
                            _downloadProgress[url].IsDownloading = false;
                        }

                        throw new System.IO.IOException("Unable to find a file to write the download to, try again later");
                    }

                    FileLogger.Instance.LogDebug("Compare expected download target " + downloadData.TempFile + " with assigned " + output.Key);
                    // if the TempFile is not the same as what was retured - then there was a failure
                    if (string.Compare(downloadData.TempFile, output.Key, StringComparison.InvariantCultureIgnoreCase) != 0 && downloadData.BytesRead > 0)
                    {
                        // Bytes already written live in the old file, so appending to a new one
                        // would leave a gap. Progress is dropped and the download starts again.
                        FileLogger.Instance.LogWarning("Download file was locked during download, start over");

                        lock (_syncLock)
                            _downloadProgress.Remove(url);

                        // send back a fresh response that indictes we are not downloaded
                        return  new DownloadData();
                    }

                    // Adopt the path that was actually opened. With BytesRead at 0, switching
                    // files loses nothing.
                    downloadData.TempFile = output.Key;

                    using (output.Value)
                    using (var responseStream = await responseMessage.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[_kbBufferSize];
                        // A single Read can return fewer than 4096 bytes. BytesRead advances only
                        // by what was read, so the next range starts exactly there.
                        var read = responseStream.Read(buffer, 0, buffer.Length);
                        downloadData.BytesRead += read;
                        // Seeks to the end so this range lands after the previous ones.
                        output.Value.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                        output.Value.BaseStream.Write(buffer, 0, read);
                    }
                }
                catch (Exception)
                {
                    // On any failure the entry is kept but marked not busy, so the next call
                    // resumes from BytesRead. The exception is rethrown.
                    lock (_syncLock)
                    if (_downloadProgress.ContainsKey(url))
                    {
                        _downloadProgress[url].IsDownloading = false;
                    }
                    throw;
                }
            }

            lock (_syncLock)
            {
                // Puts the entry back if it was removed in the meantime, for example by
                // cancellation, while bytes are still missing.
                if (!_downloadProgress.ContainsKey(url) && downloadData.BytesRead < downloadData.TotalBytes)
                    _downloadProgress.Add(url, downloadData);

                else if (_downloadProgress.ContainsKey(url) && downloadData.BytesRead == downloadData.TotalBytes)
                {
                    // Complete only on an exact match with the size from the HEAD response. The
                    // entry is removed so a later call for this URI starts afresh.
                    downloadData.IsDownloadComplete = true;
                    _downloadProgress.Remove(url);
                }
                else if (_downloadProgress.ContainsKey(url) && downloadData.BytesRead > downloadData.TotalBytes)
                {
                    // More bytes arrived than announced. The temp file is deleted, a try is
                    // counted, and an empty result makes Download start over.
                    FileLogger.Instance.LogWarning(string.Format("Something went wrong during file download; bytes read: {0} exceeds "
                        + "the total number of bytes expected: {1}.", downloadData.BytesRead, downloadData.TotalBytes));
                    // Clear out the file that we downloaded with an error
                    if (_fileWrapper.Exists(downloadData.TempFile))
                    {
                        _fileWrapper.Delete(downloadData.TempFile);
                    }
                    lock (_syncLock)
                    {
                        _downloadProgress.Remove(url);
                    }
                    _chunkTries++;
                    return new DownloadData();
                }
            }

            return downloadData;
        }

        /// <summary>
        /// Add headers to a request message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="headers"></param>
        private void AppendHeaders(HttpRequestMessage message, IEnumerable<KeyValuePair<string, string>> headers)
        {
            // A null header list adds nothing. Headers.Add checks names, so a content header such
            // as Content-Type throws here.
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    message.Headers.Add(header.Key, header.Value);
                }
            }
        }

        /// <summary>
        /// HEAD request, made only to learn the size and the file name. It takes no cancellation
        /// token.
        /// </summary>
        private async Task<DownloadData> CallHead(string url, IEnumerable<KeyValuePair<string, string>> headers)
        {
            using (var head = new HttpRequestMessage(HttpMethod.Head, url))
            {
                head.Headers.ConnectionClose = false;
                AppendHeaders(head, headers);
                var headResponse = await _client.SendAsync(head);
                await headResponse.EnsureSuccessStatusCodeAndReadBody();

                var etag = headResponse.Headers.ETag?.Tag; // we dont really use etags, so start downloading right away
                // With no Content-Length the total is 0, so any bytes received count as more than
                // expected.
                var totalBytes = headResponse.Content.Headers.ContentLength.GetValueOrDefault();
                // Quotes around the Content-Disposition file name are removed before the name is
                // reduced to its last segment.
                var destinationFile = GetDownloadFileName(headResponse.Content.Headers.ContentDisposition?.FileName?.Replace("\"", string.Empty));

                return new DownloadData { TotalBytes = totalBytes, SourceFile = destinationFile };
            }
        }

        /// <summary>
        /// Reduces the file name given by the server to its last path segment so the download stays in the temp directory
        /// </summary>
        /// <param name="name"></param>
        /// <returns>The bare file name, or null if there is none</returns>
        private static string GetDownloadFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            // For example, "..\\dir\\setup.exe. " becomes "setup.exe". Windows drops trailing dots
            // and spaces, so they are trimmed here first. If nothing is left, null is returned and
            // the caller's fallback name applies.
            var fileName = Path.GetFileName(name).TrimEnd('.', ' ');
            return string.IsNullOrEmpty(fileName) ? null : fileName;
        }

        /// <summary>
        /// searches to find out where the next chunk can be downloaded to
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tryNumber"></param>
        /// <returns>The file can be written to, or null if none are available</returns>
        internal KeyValuePair<string, IStreamWriter> FindAFileToWriteTo(string filePath, int tryNumber)
        {
            FileLogger.Instance.LogDebug($"Entering FindAFileToWrite with filePath: {filePath} and tryNumber: {tryNumber}");
            if (string.IsNullOrWhiteSpace(filePath) == true)
            {
                // A blank path gets a generated name and does not use up a try.
                return FindAFileToWriteTo(GenerateNewFileName(), tryNumber);
            }
            if (tryNumber < MaximumDownloadTries)
            {
                try
                {
                    return new KeyValuePair<string, IStreamWriter>(filePath, _streamWriterFactory.CreateInstance(filePath, true));
                }
                catch (IOException ioEx)
                {
                    // we found a locked file, try again in another location
                    FileLogger.Instance.LogDebug(string.Format("Unable to open {0} for write, will attempt to write to another location {1}", filePath, ioEx));
                    System.Threading.Thread.Sleep(250);
                    var newPath = GenerateNewFileName();
                    // Increments the same counter DownloadChunk uses, so lock failures and
                    // overlong downloads share the limit of 5.
                    _chunkTries++;  // try with a new path
                    return FindAFileToWriteTo(newPath, _chunkTries); // try again with an incremented value
                }
                catch (Exception ex)
                {
                    // Any other exception ends the search without retrying and yields the null
                    // pair.
                    FileLogger.Instance.LogError(string.Format("An unexpected exception happened while trying to open download stream {0}", ex));
                }
            }
            else
            {
                FileLogger.Instance.LogWarning("Maximum tries to find a download stream reached");
            }
            return new KeyValuePair<string, IStreamWriter>(null, null);
        }

        private string GenerateNewFileName()
        {
            // GUID names avoid clashing with other downloads in the same temp directory.
            return _pathWrapper.Combine(_tempDirectory, $"{Guid.NewGuid()}.tmp");
        }
    }
}
