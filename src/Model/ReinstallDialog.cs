/*
 * Offers an update download on top of AdvancedCleanup, reusing its factory and the Status that the
 * inherited download callbacks set. ShowDownloadPrompt awaits a yes/no prompt; on yes it shows a
 * 100-step bar and downloads, and if the download fails it turns Status into an error dialog and
 * returns. Any other outcome, including a declined prompt, ends by calling Destroy on the native
 * API and re-querying installed products.
 */
using DrabeRia.Libs;
using seltevan.Helpers;
using System.Threading.Tasks;

namespace seltevan.Model
{
    internal class ReinstallDialog : AdvancedCleanup
    {
        /// <summary>
        /// The base class keeps its service references private, so this class stores its own copies
        /// of the same instances.
        /// </summary>
        private readonly IDataService _dataService;
        private readonly ITelemetryService _telemetryService;
        private readonly IProgressService _progressDialogService;
        private readonly IDialogService _dialogService;

        public ReinstallDialog(IDataService dataService, IDialogService dialogService, IProgressService progressDialogService, ITelemetryService telemetryService) 
            : base(dataService, dialogService, progressDialogService, telemetryService)
        {
            _dataService = dataService;
            _progressDialogService = progressDialogService;
            _dialogService = dialogService;
            _telemetryService = telemetryService;
        }

        public async Task ShowDownloadPrompt()
        {
            // Starts true, so a declined prompt is treated as success and reaches the Destroy call
            // at the end.
            bool installSuccess = true;

            await _progressDialogService.ShowProgressDialog(
                "A new and improved version of Draberia for Windows is available. Would you like to download and install the update?",
                "Draberia for Windows Update Available",
                confirmed =>
                {
                    if (confirmed)
                    {
                        _telemetryService.SendUserActionStream("Yes", "Self-serve page", OBJECT_TYPE.prompt);

                        _progressDialogService.ShowProgressBar("Downloading\u00A0Draberia For Windows", 100);
                        installSuccess = _mbclean.DoDownloadInstallation(false);
                    }
                    else
                    {
                        _telemetryService.SendUserActionStream("No", "Self-serve page", OBJECT_TYPE.prompt);
                    }
                });

            if (installSuccess == false)
            {
                string errorMessage = "";
                string errorHeader = "Error Downloading";

                // DOWNLOAD_ABORT, and any Status outside these cases, leave errorMessage empty, so
                // the check below shows no dialog.
                switch (Status)
                {
                    case ERROR.NETWORK_FAILURE:
                        errorMessage = "Draberia for Windows could not be downloaded due to a network problem. (NetworkFailure-Reinstall)";
                        break;
                    case ERROR.DOWNLOAD_FAILURE:
                        errorMessage = "Draberia for Windows could not be downloaded due to a network problem. (DownloadFailure-Reinstall)";
                        break;
                    case ERROR.INSTALLATION_FAILURE:
                        errorHeader = "Installation Failed";
                        errorMessage = "Draberia for Windows installation failed. Please review the list of issues in the Draberia Support Tool for a solution. If you are still having issues, please select the option to open a ticket.";
                        break;
                    case ERROR.DOWNLOAD_ABORT:
                        FileLogger.Instance.LogError("User canceled download of Draberia for Windows");

                        _telemetryService.SendUserActionStream("Cancel", "Self-serve page", OBJECT_TYPE.prompt);

                        break;
                }

                if (_dialogService != null && !string.IsNullOrEmpty(errorHeader) && !string.IsNullOrEmpty(errorMessage))
                {
                    await _dialogService.ShowError(errorMessage, errorHeader, "Ok", 
                        () =>
                        {
                            FileLogger.Instance.LogError("Failed to reinstall Draberia for Windows");

                            _telemetryService.SendUserActionStream("Ok", "Self-serve page", OBJECT_TYPE.dialog);
                        });
                }

                // A failed download skips Destroy and the re-query.
                return;
            }

            NativeMbCleanApi.Destroy();
            _dataService.QueryInstalledProducts();
        }

    }
}
