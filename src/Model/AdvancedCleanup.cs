/*
 * Drives a clean or repair run through an MbCleanFactory and responds to the factory's callbacks
 * with progress bars, dialogs, telemetry and an optional reinstall. StartCleanup stores the
 * RepairContext, raises CleanupStarted, turns the operation into a component-ID value and passes
 * it to DoCleanupAsync. The constructor assigns the factory to MbCleanup, whose setter subscribes
 * this object to it. CleanupComplete saves the repair flags to ConfigData, then either prompts for
 * a reboot and calls Destroy, or runs TryReinstall, uploads the log and re-queries installed
 * products. The download-failure callbacks set the base Status, which TryReinstall reads to choose
 * its error text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DrabeRia.Libs;
using seltevan.Helpers;
using seltevan.Installation;

namespace seltevan.Model
{
    public class AdvancedCleanup : CleanupBase
    {
        /// <summary>
        /// The three values passed to DoCleanupAsync; 7711 equals 6144 + 1567, and because those
        /// two share no set bits it is also their bitwise OR.
        /// </summary>
        private const uint AllComponentIds = 7711u;
        private const uint PrivacyComponentIds = 6144u;
        private const uint SolsalixComponentIds = 1567u;

        /// <summary>
        /// Protected so ReinstallDialog can start downloads on the same factory that this object is
        /// subscribed to.
        /// </summary>
        protected DrabeRia.Libs.MbCleanFactory _mbclean;

        private readonly IDataService _dataService;
        private readonly IDialogService _dialogService;
        private readonly IProgressService _progressDialogService;
        private readonly DrabeRia.Libs.ITelemetryService _telemetryService;
        /// <summary>
        /// Set only by StartCleanup, so it is null on an instance where StartCleanup never ran;
        /// TryReinstall and CleanupComplete both allow for that.
        /// </summary>
        private RepairContext _context;

        public event EventHandler CleanupStarted;
        public event EventHandler CleanupEnded;
        public event EventHandler ReinstallStarted;
        public event EventHandler<ReinstallEventArgs> ReinstallEnded;


        public AdvancedCleanup(IDataService dataService, IDialogService dialogService, IProgressService progressDialogService, DrabeRia.Libs.ITelemetryService telemetryService)
            : base()
        {
            // Assigning MbCleanup subscribes this object to the new factory, and base Dispose
            // depends on that assignment having happened.
            _mbclean = new DrabeRia.Libs.MbCleanFactory();
            MbCleanup = _mbclean;
            _dataService = dataService;
            _dialogService = dialogService;
            _progressDialogService = progressDialogService;
            _telemetryService = telemetryService;
        }

        /// <summary>
        /// A repair with neither RepairPrivacy nor RepairSolsalix throws before any cleanup starts.
        /// </summary>
        public override void StartCleanup(RepairContext context)
        {
            _context = context;
            CleanupStarted?.Invoke(this, EventArgs.Empty);

            // Before we start cleaning, unredeem any installation tokens.
            UnredeemProduct();

            uint componentIds;
            // Example: Repair with RepairPrivacy true and RepairSolsalix false picks 6144; Clean
            // ignores both flags and always picks 7711.
            switch (context.Operation)
            {
                case RepairOperation.Clean:
                    componentIds = AllComponentIds;
                    break;
                case RepairOperation.Repair:
                    if (_context.RepairPrivacy && _context.RepairSolsalix)
                        componentIds = AllComponentIds;
                    else if (_context.RepairPrivacy)
                        componentIds = PrivacyComponentIds;
                    else if (_context.RepairSolsalix)
                        componentIds = SolsalixComponentIds;
                    else
                        throw new InvalidOperationException("Unrecognized clean or repair directive");
                    break;
                default:
                    throw new InvalidOperationException("Unrecognized clean or repair directive");
            }

            DrabeRia.Libs.FileLogger.Instance.LogInfo(
                $"Begin to remove software from the host:Component ID={componentIds}.");
            // The third argument is true only for Repair; Silent is taken directly from the
            // context.
            _mbclean.DoCleanupAsync(componentIds, _context.Silent, _context.Operation == RepairOperation.Repair);
        }

#pragma warning disable CS0672 // Member overrides obsolete member
        /// <summary>
        /// Both this override and the base declaration are obsolete as errors, so code calling it
        /// does not compile; a call that still reaches it throws NotSupportedException.
        /// </summary>
        [Obsolete("Method replaced with method using RepairContext", true)]
        public override void StartCleanup(bool skipRebootSetup = false, bool isRepairCleanup = false) 
#pragma warning restore CS0672 // Member overrides obsolete member
        {
            throw new NotSupportedException("Method removed");
        }

        public override void DownloadStart(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting start downloading message.");
            // The bar's range comes from the callback here, whereas TryReinstall and
            // ReinstallDialog open their own bar with a fixed 100.
            _progressDialogService.ShowProgressBar("Downloading\u00A0 Draberia For Windows", args.Range);
        }

        public override void DownloadProgress(DrabeRia.Libs.ProgressEventArgs args)
        {
            _progressDialogService.UpdateProgressBar();
        }

        public override void DownloadSuccess(DrabeRia.Libs.ProgressEventArgs args)
        {
            _progressDialogService.CloseProgressDialog();
        }

        public override void DownloadFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            // The base call records Status before the dialog closes, so TryReinstall's switch sees
            // DOWNLOAD_FAILURE; the abort and network overrides below follow the same order.
            base.DownloadFailure(args);
            _progressDialogService.CloseProgressDialog();
        }

        public override void DownloadAbort(DrabeRia.Libs.ProgressEventArgs args)
        {
            base.DownloadAbort(args);
            _progressDialogService.CloseProgressDialog();
        }

        public override void NetworkFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            base.NetworkFailure(args);
            _progressDialogService.CloseProgressDialog();
        }

        public override void PostrebootTask()
        {
            try
            {
                // Installed products are loaded before post-reboot processing begins; an exception
                // from either call is logged and not rethrown.
                _dataService.WaitGetInstalledProducts();
                _mbclean.ProcessPostRebootAsync();
            }
            catch (Exception ex)
            {
                DrabeRia.Libs.FileLogger.Instance.LogError($"Catch an error {ex.Message} in PostrebootTask.");
                return;
            }
        }

        // Unredeem any installation tokens for this customer.
        private async void UnredeemProduct()
        {
            // A null or empty token skips the network request; the check factory is disposed
            // before any request is made.
            string token = "";
            using (DrabeRia.Libs.MbCheckFactory check = new DrabeRia.Libs.MbCheckFactory())
            {
                token = check.GetInstallationToken();
            }
            if(!string.IsNullOrEmpty(token))
            {
                DrabeRia.Libs.FileLogger.Instance.LogInfo("Unredeeming installation token for user.");
                DrabeRia.Libs.RESTAPI api = new DrabeRia.Libs.RESTAPI(DrabeRia.Libs.RESTAPI.KeystoneUnredeemUrl, DrabeRia.Libs.HttpVerb.POST);
                await api.UnredeemInstallationToken(token);
            }
        }

        /// <summary>
        /// Blocks on the reinstall prompt and does the download, error dialog and privacy install
        /// inside its callback, then raises ReinstallEnded and returns the status. Example: the
        /// user confirms, DoDownloadInstallation(false) returns false and Status is
        /// NETWORK_FAILURE, so the method returns NetworkFailure once the error dialog completes.
        /// </summary>
        private ReinstallStatus TryReinstall()
        {
            ReinstallStatus status = ReinstallStatus.Skipped;
            // The callback assigns these locals and the code after Wait reads them; if the
            // callback never assigns status, it remains Skipped.
            bool doReinstall = false;
            bool downloading = true;

            _progressDialogService.ShowProgressDialog(
            "All Draberia products have been removed from your computer. Do you want to reinstall the latest version of Draberia for Windows?",
            "Reinstall Draberia for Windows",
            confirmed =>
            {
                doReinstall = confirmed;
                if (confirmed)
                {
                    // ReinstallStarted is raised only when the user confirms; a declined prompt
                    // still downloads but raises no start event.
                    RaiseReinstallStarted(EventArgs.Empty);
                    _progressDialogService.ShowProgressBar("Downloading Draberia For Windows", 100);
                    downloading = _mbclean.DoDownloadInstallation(false);//Default value is false: do not install mbprivacy by default.
                }
                else
                {
                    // we still download mbprivacy in order to prompt reinstall privacy, 
                    // which can be put in test page redirection logic.
                    downloading = _mbclean.DoDownloadInstallation(true);
                }

                if (!downloading)
                {
                    string errorMessage = "";
                    string errorHeader = "Installation Error";
                    // Status holds whatever the base callbacks last stored. A value outside these
                    // four cases leaves status as Skipped and errorMessage empty.
                    switch (Status)
                    {
                        case ERROR.NETWORK_FAILURE:
                            status = ReinstallStatus.NetworkFailure;
                            errorMessage = "Draberia for Windows could not be downloaded due to a network problem. (NetworkFailure-Clean)";
                            break;
                        case ERROR.DOWNLOAD_FAILURE:
                            status = ReinstallStatus.DownloadFailure;
                            errorMessage = "Draberia for Windows could not be downloaded due to a network problem. (DownloadFailure-Clean)";
                            break;
                        case ERROR.DOWNLOAD_ABORT:
                            status = ReinstallStatus.DownloadAbort;
                            errorHeader = "Installation Canceled";
                            errorMessage = @"User canceled the download of Draberia for Windows.";

                            _telemetryService.SendUserActionStream("Cancel", "Advance page", OBJECT_TYPE.reinstall_cancel_click);

                            break;
                        case ERROR.INSTALLATION_FAILURE:
                            status = ReinstallStatus.Canceled;
                            errorHeader = "Installation Canceled";
                            errorMessage = @"Draberia for Windows installation has been canceled.";
                            break;
                    }

                    // Wait blocks inside the prompt callback until the error dialog's task
                    // completes, before the privacy step below runs.
                    _dialogService.ShowError(errorMessage, errorHeader, "OK", 
                        () =>                       
                        {
                            _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.reinstall_confirm_error);

                            FileLogger.Instance.LogError("Failed to reinstall Draberia for Windows.");
                        }).Wait();
                }
                else
                {
                    status = ReinstallStatus.Success;
                }

                // Do reinstall privacy if we are to repair privacy and user has not canceled reinstall.
                bool doPrivacy = _context?.RepairPrivacy ?? ConfigData.RepairPrivacy;
                FileLogger.Instance.LogInfo($"Do repair privacy: {doPrivacy} and do reinstall: {doReinstall}");
                // A declined prompt leaves doReinstall false, so privacy is installed only after a
                // confirmed reinstall.
                if (doPrivacy && doReinstall)
                {
                    FileLogger.Instance.LogInfo("Begin to reinstall privacy");
                    using (InstallPrivacy privacy = new InstallPrivacy())
                    {
                        // Result blocks on the install task, and CancellationToken.None means
                        // nothing here can cancel it.
                        SoftwareInstallResult result = privacy.Install("https://downloads.vendor.example/file/privacy-offline", "", new List<string>(), CancellationToken.None).Result;
                        FileLogger.Instance.LogInfo($"Privacy installation completed with result: {result.ExitCode}");

                        //Clear the repair privacy after finishing the installation.
                        ConfigData.RepairPrivacy = false;

                        status = ReinstallStatus.Success;
                    }
                }
                else
                {
                    FileLogger.Instance.LogInfo("Do not reinstall privacy");
                }
                FileLogger.Instance.LogInfo($"{nameof(TryReinstall)} complete with status: {status}");
            }).Wait();
            // Raised on every path, including a declined prompt.
            RaiseReinstallEnded(new ReinstallEventArgs { Status = status });
            return status;
        }

        public override void PostRebootComplete(DrabeRia.Libs.PostRebootEventArgs args)
        {
            ReinstallStatus status = ReinstallStatus.Skipped;
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting PostRebootComplete event.");
            // A null argument returns before any reinstall, teardown, log upload or event.
            if (args is null)
            {
                return;
            }

            // Reintall can be performed.
            if (args.CanUpgrade)
            {
                // TryReinstall raises ReinstallEnded itself, so when CanUpgrade is true, listeners
                // receive the event both from it and from the end of this method.
                status = TryReinstall();
            }

            // Destroy runs only after any reinstall has returned; the log upload then reports back
            // through SendComplete, which completes tcs.
            DrabeRia.Libs.NativeMbCleanApi.Destroy();
            DrabeRia.Libs.MbCleanFactory.UploadLogFile(SendComplete);

            _dataService.QueryInstalledProducts();
            RaiseReinstallEnded(new ReinstallEventArgs { Status = status });
            
        }

        /// <summary>
        /// Cases by Success/NeedReboot/PreparePostRebootFailure: false/true/false asks for a
        /// reboot, then takes the Destroy branch; false/true/true shows the manual-reboot error,
        /// then Destroy; true/true/true shows that error, then reinstalls; true/true/false
        /// reinstalls with no dialog; any case with NeedReboot false reinstalls.
        /// </summary>
        public override async void CleanupComplete(DrabeRia.Libs.CleanupEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting CleanupComplete message.");

            if (_context != null)
            {
                // Saved before any dialog or reinstall, so TryReinstall on an instance without a
                // context still reads these flags.
                DrabeRia.Libs.ConfigData.RepairSolsalix = _context.RepairSolsalix;
                DrabeRia.Libs.ConfigData.RepairPrivacy = _context.RepairPrivacy;
            }

            if (!args.Success && args.NeedReboot && !args.PreparePostRebootFailure)
            {
                // The reboot call sits in the dialog callback, so Reboot runs only when the dialog
                // invokes that callback.
                await _dialogService.ShowMessage("Your computer must be rebooted to continue. Please save all your work and close this box to reboot.", 
                     "Draberia Cleanup", "Ok", 
                    () => 
                    {
                        _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.reboot_confirm_click);

                        DrabeRia.Libs.ConfigData.FirstPage = "AdvancedViewModel";
                        DrabeRia.Libs.NativeMbCleanApi.Reboot();
                    });
            }
            else if (args.NeedReboot && args.PreparePostRebootFailure)
            {
                await _dialogService.ShowError("Clean process completed successfully, but we were unable to set the post reboot information. Please reboot your machine manually.",
                     "Draberia Cleanup", "Ok", 
                    () => 
                    {
                        _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.reboot_confirm_error);

                        DrabeRia.Libs.FileLogger.Instance.LogError("PreparePostReboot() fail!!!");
                    });
            }
                        
            if (args.Success || !args.NeedReboot)//do reinstall after cleanup if ((cleanup success) or (sucess/fail (no reboot) ) )
            {
                // The status it returns is not kept here; listeners receive it only through
                // ReinstallEnded.
                TryReinstall();
                DrabeRia.Libs.MbCleanFactory.UploadLogFile(SendComplete);
                _dataService.QueryInstalledProducts();
            }
            else
            {
                DrabeRia.Libs.NativeMbCleanApi.Destroy();//do not reinstall until reboot if certain conditions not met
            }

            // Raised on every path, after the awaited dialog and after either the reinstall or the
            // teardown.
            RaiseCleanupEnded(EventArgs.Empty);
        }

        /// <summary>
        /// Each Raise method checks for subscribers first, so raising with none attached does
        /// nothing.
        /// </summary>
        protected void RaiseCleanupEnded(EventArgs args)
        {
            if (CleanupEnded != null)
            {
                CleanupEnded(this, args);
            }
        }

        protected void RaiseReinstallStarted(EventArgs args)
        {
            if (ReinstallStarted != null)
            {
                ReinstallStarted(this, args);
            }
        }

        protected void RaiseReinstallEnded(ReinstallEventArgs args)
        {
            if (ReinstallEnded != null)
            {
                ReinstallEnded(this, args);
            }
        }
    }
}
