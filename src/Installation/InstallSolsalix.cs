/*
 * Downloads and runs a reinstaller, then reads the service's license configuration to see whether
 * the license came back, and offers the user a recovery web page when it did not. A download
 * failure is logged and returned without running anything. After a completed install, the license
 * check runs inside its own try block, so any error there is logged and the method still reports
 * Success. The dialog task is waited on synchronously, so Install does not finish until the user
 * answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using seltevan.Communication;
using seltevan.Helpers;
using seltevan.ViewModel;
using seltevan.Wrappers;
using DrabeRia.Libs;
using DrabeRia.SELTANIACommon;
using Newtonsoft.Json.Linq;

namespace seltevan.Installation
{
    public class InstallSolsalix : IInstallSoftware
    {
        private readonly IDownloadAFile _downloader;
        private readonly IProcess _process;
        private readonly IDialogService _dialogService;

        public InstallSolsalix()
            : this(new PartialDownloader(new HttpClient()), new ProcessWrapper(), new DialogService())
        {

        }

        /// <summary>
        /// This constructor takes the downloader, process and dialog service as interfaces; the
        /// public one supplies concrete instances.
        /// </summary>
        internal InstallSolsalix(IDownloadAFile downloader, IProcess process, IDialogService dialogService)
        {
            _downloader = downloader;
            _process = process;
            _dialogService = dialogService;
        }

        public void Dispose()
        {
            _process.Dispose();
        }

        public async Task<SoftwareInstallResult> Install(string downloadUri, string licenseKey,
            System.Collections.Generic.IEnumerable<string> options, CancellationToken cancellationToken)
        {
            FileLogger.Instance.LogInfo("======================================================");
            FileLogger.Instance.LogInfo("Install Draberia for Windows");
            FileLogger.Instance.LogInfo("======================================================");

            FileLogger.Instance.LogInfo("User choice for reinstall prompt (Yes clicked)");

            Exception exception = null;
            ExitCode result = ExitCode.Success;
            string message;

            var downloadData = await _downloader.DownloadWholeFile(downloadUri, cancellationToken);

            // On failure the downloader's exit code, message and exception are copied into the
            // result and logged field by field.
            if (downloadData.ExitCode != ExitCode.Success)
            {
                result = downloadData.ExitCode;
                message = downloadData.Message;
                exception = downloadData.Exception;
                FileLogger.Instance.LogInfo("Draberia for Windows installer failed to download:");
                FileLogger.Instance.LogInfo($"- exitCode = {result}");
                FileLogger.Instance.LogInfo("- message = '" + message + "'");
                FileLogger.Instance.LogInfo($"- exception = '{exception}'");
            }
            else
            {
                FileLogger.Instance.LogInfo("Draberia for Windows installer was downloaded successfully.");
                FileLogger.Instance.LogInfo("running installation from `" + downloadData.SourceFile + "`...");
                _process.StartInfo = new ProcessStartInfoWrapper(downloadData.SourceFile);
                _process.Start();
                // Blocks until the installer exits; only then is the file deleted and the license
                // file read, so the check sees the post-install state.
                _process.WaitForExit();
                File.Delete(downloadData.SourceFile);
                message = "Success";
                FileLogger.Instance.LogInfo("..." + message);

                // Check if license was recovered after the reinstall
                try
                {
                    // The config path is built under the common application data folder; a missing
                    // file throws and lands in the catch below.
                    var lines = File.ReadAllLines(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Draberia\\SOLSALIXService\\config\\LicenseConfig.json");
                    // The first line is blanked before the rest are concatenated with no separator
                    // and parsed, so nothing on that first line reaches the parser; an empty file
                    // makes this index throw.
                    lines[0] = string.Empty;
                    var jo = JObject.Parse(string.Join(string.Empty, lines));
                    string licenseState = (string)jo.SelectToken("licenseState");

                    // Recovery is offered when the state is absent, blank, or lacks the
                    // case-sensitive substring 'licensed'.
                    if (string.IsNullOrWhiteSpace(licenseState) || !licenseState.Contains("licensed"))
                    {
                        // Wait blocks this thread until the dialog task finishes, and the callback
                        // logs the user's choice either way.
                        _dialogService.ShowMessage("We were unable to restore your license information." + "\n\n" + "Do you want to go to https://account.example to recover your license?", "License not restored", "Yes", "No", "Yes", (recoverLicense) =>
                        {
                            if (recoverLicense)
                            {
                                // Choosing Yes opens the recovery page through the shell's default
                                // handler for the address.
                                ProcessStartInfo psi = new ProcessStartInfo("https://account.example/en/login");
                                Process.Start(psi);
                            }

                            FileLogger.Instance.LogInfo("User chose " + (recoverLicense ? "to" : "*not* to") + " recover license");
                        }).Wait();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the check is only logged; result and message keep their
                    // Success values.
                    FileLogger.Instance.LogError(string.Format("Caught an exception while trying to check if the license was restored: {0}", ex));
                }
            }

            return new SoftwareInstallResult(result, message, exception);
        }
    }
}
