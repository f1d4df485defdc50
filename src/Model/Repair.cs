/*
 * Extends AdvancedCleanup with a log-collection pass before cleanup and a reinstall step after it.
 * StartCleanup collects mbcheck and mbgrab logs on a pool thread and raises LogCollectionStarted
 * and LogCollectionEnded on the UI thread. It then hands the stored context to the base cleanup on
 * the dispatcher. CleanupComplete uses the result and the Silent flag to decide between asking for
 * a reboot and moving on to PostRebootComplete. That method may download and install the product,
 * then closes the native session, refreshes installed products and uploads the log. SendComplete
 * settles tcs with the upload outcome.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Threading;
using DrabeRia.Libs;
using seltevan.Properties;

namespace seltevan.Model
{
    /// <summary>
    /// Carries the reinstall outcome passed to RaiseReinstallEnded.
    /// </summary>
    public class ReinstallEventArgs : EventArgs
    {
        public ReinstallStatus Status{get;set;}
    }
    public class Repair : AdvancedCleanup
    {        
        /// <summary>
        /// Set by StartCleanup and read by CleanupComplete, so CleanupComplete relies on
        /// StartCleanup having run first.
        /// </summary>
        private RepairContext _context;
        readonly IDataService _dataService;
        readonly Helpers.IDialogService _dialogService;
        readonly Helpers.IProgressService _progressDialogService;
        readonly ITelemetryService _telemetryService;
        public event EventHandler LogCollectionStarted;
        public event EventHandler LogCollectionEnded;

        /// <summary>
        /// The same services go to the base class and are also kept here for the dialogs, telemetry
        /// and product refresh this class performs itself.
        /// </summary>
        public Repair(IDataService dataService, Helpers.IDialogService dialogService, Helpers.IProgressService progressDialogService, ITelemetryService telemetryService) : 
            base(dataService, dialogService, progressDialogService, telemetryService)
        {
            _dataService = dataService;
            _dialogService = dialogService;
            _progressDialogService = progressDialogService;
            _telemetryService = telemetryService;
        }

        public override void StartCleanup(RepairContext context)
        {
            _context = context;
            // Log collection runs off the UI thread because its waits block for up to the
            // configured timeouts.
            Task.Factory.StartNew(() =>
            {
                // send event to UI telling us we are starting Log Collection
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // From a pool thread this is queued to the UI thread, so handlers may run
                    // after collection has already begun.
                    LogCollectionStarted?.Invoke(this, EventArgs.Empty);
                });
                using (var disposableList = new DisposableList())
                {
                    // added timeout for each job: maximum of 5 minutes for each job for mbcheck and mbgrab, 15 mins for FRST, and 15 mins for uploads *2
                    System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                    var collectLogTimeout = new TimeSpan(0 /* Hrs */, ConfigData.CollectLogTimeout /* Mins */, 0 /* Secs */);
                    TimeSpan elapsed;

                    stopwatch.Start();

                    // Collect mbCheck Json and log - group 1.
                    var collectMbChkLogs = disposableList.Add(new CollectMbchecklogs());
                    // No cancellation source is passed, and the waits below take only a timeout,
                    // so this collection cannot be cancelled.
                    collectMbChkLogs.CollectLogs(null);
                    // Defaults to the full budget, which mbgrab keeps when mbcheck times out.
                    TimeSpan remainingTimeFromPreviousStep = collectLogTimeout;
                    bool isCompleted = collectMbChkLogs.tcsTask.Wait(Convert.ToInt32(collectLogTimeout.TotalMilliseconds));
                    stopwatch.Stop();
                    elapsed = stopwatch.Elapsed;
                    if (isCompleted)
                    {
                        FileLogger.Instance.LogInfo(string.Format("Collecting log file(mbCheck) took {0:G}.", elapsed));
                        // mbgrab gets what is left. For example, a 5-minute budget with 2 minutes
                        // used leaves 3 minutes.
                        remainingTimeFromPreviousStep = collectLogTimeout - elapsed;
                    }
                    else
                    {
                        FileLogger.Instance.LogWarning("mbCheck log files were not collected completely due to a timeout.");
                    }

                    // Collect mbGrab Logs - group 2.
                    stopwatch.Restart();
                    var collectMbgrabLogs = disposableList.Add(new CollectMbgrabLogs());
                    collectMbgrabLogs.StoreLogs(null);
                    // A timeout in either step is only logged; cleanup goes ahead either way.
                    isCompleted = collectMbgrabLogs.tcsTask.Wait(Convert.ToInt32(remainingTimeFromPreviousStep.TotalMilliseconds));
                    stopwatch.Stop();
                    elapsed = stopwatch.Elapsed;
                    if (isCompleted)
                    {
                        FileLogger.Instance.LogInfo(string.Format("Collecting log file(mbGrab) took {0:G}.", elapsed));
                    }
                    else
                    {
                        FileLogger.Instance.LogWarning("mbGrab log files were not collected completely due to a timeout.");
                    }
                }
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Raised only when the collection code above did not throw.
                    LogCollectionEnded?.Invoke(this, EventArgs.Empty);
                });
            }).ContinueWith(t =>
            {
            // on the dispatcher thread update the default function
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // The continuation runs whether the collection task completed or faulted. It
                // dispatches the base cleanup to the UI thread with the context stored earlier.
                base.StartCleanup(_context);

            });
        });
        }
        /// <summary>
        /// As async void, it returns to its caller at the first awaited dialog, and the rest runs
        /// after the dialog completes.
        /// </summary>
        public override async void CleanupComplete(CleanupEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting CleanupComplete message.");
            RaiseCleanupEnded(EventArgs.Empty);
            // Silent runs show no dialogs.
            if (!_context.Silent)
            {
                // A failed cleanup that needs a reboot, with post-reboot setup in place, shows a
                // message whose Ok action sends telemetry. That action also records
                // RepairProgressViewModel as FirstPage and calls Reboot.
                if (!args.Success && args.NeedReboot && !args.PreparePostRebootFailure)
                {
                    await _dialogService.ShowMessage("Your computer must be rebooted to continue. Please save all your work and close this box to reboot.",
                                            "Draberia Repair",
                                            "Ok",
                                            () =>
                                            {
                                                _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.BUTTON);
                                                ConfigData.FirstPage = "RepairProgressViewModel";
                                                NativeMbCleanApi.Reboot();
                                            }
                                    );
                }
                else if (args.NeedReboot && args.PreparePostRebootFailure)
                {
                    // Reached when a reboot is needed but post-reboot setup failed, whether or not
                    // the cleanup itself succeeded.
                    await _dialogService.ShowError("Repair process completed successfully, but we were unable to set the post reboot information. Please reboot your machine manually.",
                                                    "Draberia Repair",
                                                    "Ok",
                                                    () =>
                                                    {
                                                        _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.REBOOT_REQUESTED);
                                                        FileLogger.Instance.LogError("PreparePostReboot() fail!!!");
                                                    }
                                            );
                }
            }
            // Trace: Success false and NeedReboot true call nothing here when Silent is false;
            // with Silent true, the reinstall is skipped through CanUpgrade false. A successful
            // cleanup reaches the reinstall even after the manual-reboot error above.
            if (args.Success || !args.NeedReboot)
                PostRebootComplete(new PostRebootEventArgs { CanUpgrade = true });
            else
            {
                if(_context.Silent)
                    PostRebootComplete(new PostRebootEventArgs { CanUpgrade = false });
            }

            RaiseCleanupEnded(EventArgs.Empty);
        }
        public override async void PostRebootComplete(PostRebootEventArgs args)
        {
            // Stays Skipped when no upgrade is attempted or when Status matches none of the cases
            // below.
            ReinstallEventArgs eventArgs = new ReinstallEventArgs { Status = ReinstallStatus.Skipped };
            FileLogger.Instance.LogInfo("Getting PostRebootComplete event.");
            // A null argument ends the method after logging, which also skips the native cleanup,
            // product refresh and upload below.
            if (args == null) return;
            if (args.CanUpgrade)
            {
                RaiseReinstallStarted(EventArgs.Empty);
                _progressDialogService.ShowProgressBar("Downloading Draberia For Windows", 100);
                // _mbclean and Status come from the base class; on failure Status picks the
                // reinstall status and the dialog text.
                if (!_mbclean.DoDownloadInstallation(false))
                {
                    string message = "";
                    string caption = "Installation Error";
                    switch (Status)
                    {
                        case CleanupBase.ERROR.NETWORK_FAILURE:
                            eventArgs.Status = ReinstallStatus.NetworkFailure;
                            message = "Draberia for Windows could not be downloaded due to a network problem. (NetworkFailure-Repair)";
                            break;
                        case CleanupBase.ERROR.DOWNLOAD_FAILURE:
                            eventArgs.Status = ReinstallStatus.DownloadFailure;
                            message = "Draberia for Windows could not be downloaded due to a network problem. (DownloadFailure-Repair)";
                            break;
                        case CleanupBase.ERROR.DOWNLOAD_ABORT:
                            eventArgs.Status = ReinstallStatus.DownloadAbort;
                            caption = "Installation Canceled";
                            message = "User canceled the download of Draberia for Windows.";
                            _telemetryService.SendUserActionStream("Cancel", "Advance page", OBJECT_TYPE.DOWNLOAD_ACTION);
                            break;
                        case CleanupBase.ERROR.INSTALLATION_FAILURE:
                            // An installation failure is reported to listeners as Canceled.
                            eventArgs.Status = ReinstallStatus.Canceled;
                            caption = "Installation Canceled";
                            message = "Draberia for Windows installation has been canceled.";
                            break;
                        default:
                            break;
                    }
                    await _dialogService.ShowError(message,
                                                    caption,
                                                    "OK",
                                                    () =>
                                                    {
                                                        _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.INSTALLATION_ERROR);
                                                        FileLogger.Instance.LogError("Failed to reinstall Draberia for Windows.");
                                                    });
                }
                else
                {
                    eventArgs.Status = ReinstallStatus.Success;
                }
            }
            // Runs on both the upgrade and skipped paths. QueryInstalledProducts then blocks until
            // any running product listing finishes and starts a new one, and the log upload
            // follows.
            NativeMbCleanApi.Destroy();
            _dataService.QueryInstalledProducts();
            MbCleanFactory.UploadLogFile(e =>
            {
                // ReinstallEnded is raised only once the upload finishes, right before its result
                // is handled.
                RaiseReinstallEnded(eventArgs);
                SendComplete(e);
            });
        }
        /// <summary>
        /// Each branch calls tcs.SetResult once, with true only for a successful upload.
        /// </summary>
        public override void SendComplete(CompletionEventArgs e)
        {
            if (e != null && e.Success)
            {
                FileLogger.Instance.LogInfo(string.Format("{0} is sent to duckworth server dw_id:{1}.", e.FileName, e.DuckworthId));
                tcs.SetResult(true);
                // Clearing the group id here also empties the group_id that SubmitRequestTicket
                // later reads from ConfigData.
                if (ConfigData.GroupId != "")
                {
                    ConfigData.GroupId = "";
                    return;
                }
            }
            else if (e != null && e.Reason == @"NoTicketInfo")
            {
                // A NoTicketInfo failure is logged without copying the file to the desktop, unlike
                // other failures.
                FileLogger.Instance.LogError(string.Format("Failed to upload {0} to the server.", e.FileName));
                tcs.SetResult(false);
                return;
            }
            else if(e != null)
            {
                FileLogger.Instance.LogError(string.Format("Failed to upload {0} to the server. Copying file to the desktop.", e.FileName));
                // MoveLogToDesktop comes from the base class.
                MoveLogToDesktop(e.FileName);
                tcs.SetResult(false);
                return;
            }
            else
            {
                // A null result is reported as a failure with nothing logged.
                tcs.SetResult(false);
            }
        }
    }
}
