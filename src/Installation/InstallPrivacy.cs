/*
 * Downloads an installer from a given URI, runs it, waits for it to end and deletes the file, then
 * reports the outcome as a SoftwareInstallResult. A download failure is passed through with its
 * exit code, message and exception, and in that case the installer is not started.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using seltevan.Communication;
using seltevan.Wrappers;
using DrabeRia.Libs;
using DrabeRia.SELTANIACommon;

namespace seltevan.Installation
{
    public class InstallPrivacy : IInstallSoftware
    {
        private readonly IDownloadAFile _downloader;
        private readonly IProcess _process;

        /// <summary>
        /// The public constructor wires a real HTTP downloader and process wrapper; the internal
        /// one takes both as interfaces.
        /// </summary>
        public InstallPrivacy()
            : this(new PartialDownloader(new HttpClient()), new ProcessWrapper())
        {

        }

        internal InstallPrivacy(IDownloadAFile downloader, IProcess process)
        {
            _downloader = downloader;
            _process = process;
        }

        public void Dispose()
        {
            _process.Dispose();
        }

        public async Task<SoftwareInstallResult> Install(string downloadUri, string licenseKey,
            System.Collections.Generic.IEnumerable<string> options, CancellationToken cancellationToken)
        {
            Exception exception = null;
            ExitCode result = ExitCode.Success;
            string message;

            var downloadData = await _downloader.DownloadWholeFile(downloadUri, cancellationToken);

            if (downloadData.ExitCode != ExitCode.Success)
            {
                result = downloadData.ExitCode;
                message = downloadData.Message;
                exception = downloadData.Exception;
            }
            else
            {
                _process.StartInfo = new ProcessStartInfoWrapper(downloadData.SourceFile);
                _process.Start();
                // Success here means the process ran to completion; its exit code does not change
                // the result.
                _process.WaitForExit();
                // Deletion follows the wait, so the installer has finished with the file before it
                // is removed.
                File.Delete(downloadData.SourceFile);
                message = "Success";
            }

            return new SoftwareInstallResult(result, message, exception);
        }
    }
}
