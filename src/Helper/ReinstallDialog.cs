/*
 * Offers the user a download and reinstall of the product, and reports how it went. The
 * constructor keeps the caller as a FAQ view model so that error dialogs can be shown. It also
 * resolves the telemetry service so each answer can be recorded. ShowDownloadPrompt waits for the
 * prompt's callback to run the download and installation through the inherited mbclean object. The
 * inherited Status then picks an error text. On success, or when the user declines, it destroys
 * the native cleanup API and asks the data service to query installed products again.
 */
using seltevan.ViewModel;
using CommonServiceLocator;
using System;
using System.Threading.Tasks;

namespace seltevan.Helper
{
    class ReinstallDialog : AdvancedCleanup
    {
        seltevan.ViewModel.FaqViewModel vm;
        private readonly DrabeRia.Libs.ITelemetryService _telemetryService;

        public ReinstallDialog(Object caller): base(caller)
        {
            // vm becomes null when the caller is not a FaqViewModel; the error dialog below is
            // then skipped.
            vm = caller as FaqViewModel;
            _telemetryService = ServiceLocator.Current.GetInstance<DrabeRia.Libs.ITelemetryService>();
        }

        public async Task ShowDownloadPrompt()
        {
            // Starts true so that answering "No" still counts as a success: the code then goes on
            // to destroy the native API and refresh the installed products.
            bool installSuccess = true;
            // ShowProgressDialog's task completes only after this callback has run. Awaiting it
            // ensures installSuccess holds the download result before it is checked below.
            await progressDialog.ShowProgressDialog("A new and improved version of Draberia for Windows is available. Would you like to download and install the update?",
                "Draberia for Windows Update Available", confirmed =>
                {
                    if (confirmed)
                    {
                        _telemetryService.SendUserActionStream("Yes", "Self-serve page", DrabeRia.Libs.OBJECT_TYPE.prompt);

                        progressDialog.ShowProgressBar("Downloading\u00A0Draberia For Windows", 100);
                        installSuccess = this.mbclean.DoDownloadInstallation(false);
                    }
                    else
                    {
                        _telemetryService.SendUserActionStream("No", "Self-serve page", DrabeRia.Libs.OBJECT_TYPE.prompt);
                    }
                });

            if (!installSuccess)
            {
                // msg stays empty for DOWNLOAD_ABORT and for any status not listed, so no error
                // dialog is shown in those cases.
                string msg = "";
                string title = "Error Downloading";

                //Additional information to reinstall dialog
                switch (Status)
                {
                    case CleanupBase.ERROR.NETWORK_FAILURE:
                    case CleanupBase.ERROR.DOWNLOAD_FAILURE:
                        msg = "Draberia for Windows could not be downloaded due to a network problem.";
                        break;

                    case CleanupBase.ERROR.INSTALLATION_FAILURE:
                        title = "Installation Failed";
                        msg = "Draberia for Windows installation failed. Please review the list of issues in the Draberia Support Tool for a solution. If you are still having issues, please select the option to open a ticket.";
                        break;

                    case CleanupBase.ERROR.DOWNLOAD_ABORT:
                        DrabeRia.Libs.FileLogger.Instance.LogError("User cancelled download of Draberia for Windows");
                        _telemetryService.SendUserActionStream("Cancel", "Self-serve page", DrabeRia.Libs.OBJECT_TYPE.prompt);
                        break;
                };

                //Show error message if we have vaild ViewModel service
                if (vm?.dialogService != null && !string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(msg))
                {
                    // The callback runs when the user dismisses the dialog; it logs the failure
                    // and records the "Ok" click.
                    await vm.dialogService.ShowError(msg, title, "Ok", () =>
                    {
                        DrabeRia.Libs.FileLogger.Instance.LogError("Failed to reinstall Draberia for Windows");
                        _telemetryService.SendUserActionStream("Ok", "Self-serve page", DrabeRia.Libs.OBJECT_TYPE.dialog);
                    });
                }
                // Returning here skips the native API teardown and the product refresh, which run
                // only after a success or a declined prompt.
                return;
            }

            //Destroy MBCleanApi
            DrabeRia.Libs.NativeMbCleanApi.Destroy();

            // The product refresh follows the native teardown, so the list is queried after the
            // installation attempt has finished.
            var data = ServiceLocator.Current.GetInstance<seltevan.Model.IDataService>();
            data.QueryInstalledProducts();
        }
    }
}
