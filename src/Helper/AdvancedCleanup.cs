/*
 * Runs the advanced-page cleanup. StartCleanup marks the view model busy, blocks the cleanup
 * command, unredeems the installation token and starts an asynchronous cleanup through
 * MbCleanFactory. The factory reports back through the ICleanup callbacks this object subscribed
 * to in its constructor: the download callbacks drive a progress dialog, and the base handlers
 * record the failure kind in Status. CleanupComplete either asks for a reboot or reports a failed
 * post-reboot setup. After the reboot, PostRebootComplete can offer a reinstall and then shows an
 * error message chosen from Status. Both completion handlers end the same way: they destroy the
 * native cleanup state, upload the log, refresh the installed products and re-enable the cleanup
 * command on the UI thread.
 */
namespace seltevan.Helper
{
    public class AdvancedCleanup : CleanupBase
    {
        /// <summary>
        /// Null unless the caller passed to the constructor is an AdvanceViewModel, and every
        /// handler below dereferences it without a check, so the caller must be one.
        /// </summary>
        private ViewModel.AdvanceViewModel vm;

        protected DrabeRia.Libs.MbCleanFactory mbclean;
        protected IProgressService progressDialog;
        private readonly DrabeRia.Libs.ITelemetryService _telemetryService;

        public AdvancedCleanup(object caller)
            : base (caller)
        {
            vm = parent as ViewModel.AdvanceViewModel;
            mbclean = new DrabeRia.Libs.MbCleanFactory();
            // Assigning through the base setter subscribes this object to the factory's events,
            // which is how the overrides below get called. It is also what base Dispose relies on.
            this.MbCleanup = mbclean;
            progressDialog = new ProgressDialogService();
            // Resolved once from the global service locator, so ITelemetryService must be
            // registered before this constructor runs.
            _telemetryService = CommonServiceLocator.ServiceLocator.Current.GetInstance<DrabeRia.Libs.ITelemetryService>();
        }

        // Call dotnet library to do cleanup
        public override void StartCleanup()
        {
            // Busy indicator
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // CheckBeginInvokeOnUI runs the lambda at once when already on the UI thread and
                // queues it on the dispatcher otherwise. The busy flags therefore change on the UI
                // thread.
                vm.IsBusy = true;
                vm.BusyText = "Cleanup, please wait...";
            });
            // Set directly rather than through the dispatcher. Both completion handlers set it
            // back to true and then call InvalidateRequerySuggested.
            vm._canRunCleanupCommand = false;

            // UnredeemProduct is async void, so the cleanup below starts while the unredeem
            // request may still be pending.
            UnredeemProduct();

            // The same id is written to the log and passed to DoCleanupAsync.
            uint cleanupId = 1567;
            DrabeRia.Libs.FileLogger.Instance.LogInfo(string.Format("Begin to remove software from the host:Component ID={0}.", cleanupId));
            // Returns without waiting; the outcome arrives later through CleanupComplete.
            mbclean.DoCleanupAsync(cleanupId);
        }

        public override void DownloadStart(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting start downloading message.");
            // The bar's range comes from args.Range here, whereas the reinstall path in
            // PostRebootComplete opens it with a fixed 100.
            progressDialog.ShowProgressBar("Downloading\u00A0 Draberia For Windows", args.Range);
        }

        public override void DownloadProgress(DrabeRia.Libs.ProgressEventArgs args)
        {
            // Advances the bar without reading args, so the step size is left to the progress
            // service.
            progressDialog.UpdateProgressBar();
        }

        public override void DownloadSuccess(DrabeRia.Libs.ProgressEventArgs args)
        {
            progressDialog.CloseProgressDialog();
        }

        public override void DownloadFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            // The base call records DOWNLOAD_FAILURE in Status before the dialog closes.
            // PostRebootComplete later reads Status to pick its message.
            base.DownloadFailure(args);
            progressDialog.CloseProgressDialog();
        }

        public override void DownloadAbort(DrabeRia.Libs.ProgressEventArgs args)
        {
            base.DownloadAbort(args);
            progressDialog.CloseProgressDialog();
        }

        public override void NetworkFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            base.NetworkFailure(args);
            progressDialog.CloseProgressDialog();
        }

        public override void PostrebootTask()
        {
            try
            {
                // The catch only logs exceptions thrown by this call itself.
                mbclean.ProcessPostRebootAsync();
            }
            catch (System.Exception ex)
            {
                DrabeRia.Libs.FileLogger.Instance.LogError(string.Format("Catch an error {0} in PostrebootTask.", ex.Message));
            }
        }

        // Send Deactivate command to keystone server.
        // It is an async call
        private async void UnredeemProduct()
        {
            DrabeRia.Libs.RESTAPI api;

            // If the checker returns null or an empty string, no unredeem request is sent.
            string installationToken = "";
            // The checker is disposed as soon as the token has been read.
            using (var checker = new DrabeRia.Libs.MbCheckFactory())
            {
                installationToken = checker.GetInstallationToken();
            }
            if (string.IsNullOrEmpty(installationToken) == false)
            {
                DrabeRia.Libs.FileLogger.Instance.LogInfo("Unredeeming installation token for user.");
                api = new DrabeRia.Libs.RESTAPI(DrabeRia.Libs.RESTAPI.KeystoneUnredeemUrl, DrabeRia.Libs.HttpVerb.Post);
                await api.UnredeemInstallationToken(installationToken);
            }
        }

        public override async void PostRebootComplete(DrabeRia.Libs.PostRebootEventArgs args)
        {
            try
            {
                DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting PostRebootComplete event.");

                System.Action cbSetControlStatus;
                // Clears the busy state left from the cleanup before any reinstall prompt appears.
                cbSetControlStatus = () => { vm.IsBusy = false; };
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(cbSetControlStatus);

                // Starts as true, so when args is null or CanUpgrade is false the error dialog
                // below is skipped.
                bool downloading = true;
                if (args != null)
                {
                    if (args.CanUpgrade == true)
                    {
                        // Display upgrade dialog
                        string content = "All Draberia products have been removed from your computer. Do you want to reinstall the latest version of Draberia for Windows?";
                        string title = "Reinstall Draberia for Windows";
                        System.Action<bool> callback;
                        System.Action cbReinstallationStatus;

                        // On confirm, the busy text changes and a progress bar opens before the
                        // download starts. On decline, DoDownloadInstallation(true) is still
                        // called. In both cases its result decides whether the error dialog
                        // appears.
                        callback = (confirmed) => {
                            if (confirmed)
                            {
                                cbReinstallationStatus = () => {
                                    vm.IsBusy = true;
                                    vm.BusyText = "Reinstalling, please wait...";
                                };
                                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(cbReinstallationStatus);
                                progressDialog.ShowProgressBar("Downloading\u00A0 Draberia For Windows", 100);
                                downloading = mbclean.DoDownloadInstallation(false);
                            }
                            else
                            {
                                downloading = mbclean.DoDownloadInstallation(true);
                            }
                        };

                        // downloading is read after this await, so it holds the callback's value
                        // only if the callback has run by then.
                        await progressDialog.ShowProgressDialog(content, title, callback);
                    }
                }
                System.Action cbClearControlStatus;
                cbClearControlStatus = () => { vm.IsBusy = false; };
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(cbClearControlStatus);
                // Example: the user confirms, the download is aborted, and DownloadAbort sets
                // Status to DOWNLOAD_ABORT. If DoDownloadInstallation returned false, the title
                // becomes "Installation Cancelled" and a cancel telemetry event is sent.
                if (downloading == false)
                {
                    string msg = "";
                    string title = "Installation Error";

                    // Status holds the last outcome recorded by the base handlers. For SUCCESS,
                    // msg stays empty and the dialog keeps the "Installation Error" title.
                    switch (Status)
                    {
                        case ERROR.NETWORK_FAILURE:
                        case ERROR.DOWNLOAD_FAILURE:
                            msg = "Draberia for Windows could not be downloaded due to a network problem.";
                            break;
                        case ERROR.DOWNLOAD_ABORT:
                            title = "Installation Cancelled";
                            msg = "User cancelled the download of Draberia for Windows.";
                            _telemetryService.SendUserActionStream("Cancel", "Advance page", DrabeRia.Libs.OBJECT_TYPE.reinstall_cancel_click);
                            break;
                        case ERROR.INSTALLATION_FAILURE:
                            title = "Installation Cancelled";
                            msg = "Draberia for Windows installation has been cancelled.";
                            break;
                        default:
                            break;
                    }
                    System.Action cbResetViewVariable;
                    cbResetViewVariable = () => {
                        _telemetryService.SendUserActionStream("Ok", "Advance page", DrabeRia.Libs.OBJECT_TYPE.reinstall_confirm_error);
                        DrabeRia.Libs.FileLogger.Instance.LogError("Failed to reinstall Draberia for Windows.");
                    };
                    // The callback given to the error dialog sends the confirm telemetry and logs
                    // the failure.
                    await vm.dialogService.ShowError(msg, title, @"Ok", cbResetViewVariable);
                }
                // Destroy is called before the log upload, in the same order as in
                // CleanupComplete.
                DrabeRia.Libs.NativeMbCleanApi.Destroy();
                // SendComplete completes the base class's tcs with the upload outcome.
                DrabeRia.Libs.MbCleanFactory.UploadLogFile(SendComplete);

                // Update installed products after post-reboot process, because Draberia for Windows may be reinstalled.
                vm._dataService.QueryInstalledProducts();

                System.Action cbResetProperty;
                cbResetProperty = () => {
                    vm._canRunCleanupCommand = true;
                    // InvalidateRequerySuggested makes WPF re-query CanExecute, so the re-enabled
                    // cleanup command refreshes its state.
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                };
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(cbResetProperty);
            }
            catch (System.Exception ex)
            {
                DrabeRia.Libs.FileLogger.Instance.LogError(string.Format("Catch an error {0} in OnPostRebootCompleted.", ex.Message));
            }
        }

        /// <summary>
        /// There is no try/catch here, and args is dereferenced directly, so it must not be null.
        /// </summary>
        public override async void CleanupComplete(DrabeRia.Libs.CleanupEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting CleanupComplete message.");

            System.Action cbClearControlStatus;
            cbClearControlStatus = () => { vm.IsBusy = false; };
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(cbClearControlStatus);

            // Three cases. If a reboot is needed and the post-reboot setup succeeded, a message is
            // shown and the machine reboots from its OK callback. If a reboot is needed but the
            // setup failed, an error asks for a manual reboot. Otherwise no dialog is shown.
            if (args.NeedReboot == true && args.PreparePostRebootFailure == false)
            {
                System.Action cbSetRunMode;
                cbSetRunMode = () => {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", DrabeRia.Libs.OBJECT_TYPE.reboot_confirm_click);
                    // FirstPage is set before Reboot is called.
                    DrabeRia.Libs.ConfigData.FirstPage = "AdvanceViewModel";
                    DrabeRia.Libs.NativeMbCleanApi.Reboot();
                };
                await vm.dialogService.ShowMessage(
                    "Your computer must be rebooted to continue. Please save all your work and close this box to reboot.",
                    "Draberia Cleanup", "Ok", cbSetRunMode);
            }
            else if (args.NeedReboot == true && args.PreparePostRebootFailure == true)
            {
                System.Action cbResetUserResponse;
                cbResetUserResponse = () => {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", DrabeRia.Libs.OBJECT_TYPE.reboot_confirm_error);
                    DrabeRia.Libs.FileLogger.Instance.LogError("PreparePostReboot() fail!!!");
                };
                await vm.dialogService.ShowError("Clean process completed successfully, but we were unable to set the post reboot information. Please reboot your machine manually.",
                                        "Draberia Cleanup", "Ok", cbResetUserResponse);
            }

            // Runs on every path, after any dialog above has been awaited.
            DrabeRia.Libs.NativeMbCleanApi.Destroy();
            DrabeRia.Libs.MbCleanFactory.UploadLogFile(SendComplete);

            // Update installed products after cleanup process, because Draberia may be removed.
            vm._dataService.QueryInstalledProducts();

            System.Action cbResetProperty;
            cbResetProperty = () => {
                vm._canRunCleanupCommand = true;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            };
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(cbResetProperty);
        }
    }
}
