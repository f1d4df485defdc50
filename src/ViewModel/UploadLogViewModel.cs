/*
 * Drives a page that gathers diagnostic logs on a background task and, unless the page was reached
 * from the FAQ path, uploads them. The outcome is reported through a log-message object chosen at
 * navigation. OnNavigatedTo picks that message type from the source page name, disables Cancel,
 * then runs EnableCancelAndGatherLogs on the thread pool, which re-enables Cancel on the UI thread
 * and calls GatherLogs. GatherLogs starts the collectors under one CancellationTokenSource, waits
 * for them with the collect timeout, then waits for the grab-and-upload step with the send
 * timeout, and maps the result to OnComplete. A confirmed Cancel fires that shared token while
 * _collectLogComplete is false, making the waits throw OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;

using seltevan.Helper;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    internal class UploadLogViewModel : NavigableViewModel
    {
        #region Member Variables
        /// <summary>
        /// Created fresh in each GatherLogs run and owned by its DisposableList; OnCancelled and
        /// OnComplete read it, and it stays null until the first run starts.
        /// </summary>
        private CancellationTokenSource cancelTaskSource = null;
        private IMessageService dialogService;
        /// <summary>
        /// Built from minutes in the constructor; GatherLogs converts both timeouts to milliseconds
        /// for its waits.
        /// </summary>
        private TimeSpan collectLogTimeout;
        private TimeSpan sendLogTimeout;
        /// <summary>
        /// Set in OnNavigatedTo according to the source page; OnComplete calls its message methods
        /// to show the result.
        /// </summary>
        private LogMessageBase logMsg;
        /// <summary>
        /// Starts true, is cleared in OnNavigatedTo and set back on the UI thread once gathering
        /// starts, so Cancel is unavailable only in that short gap.
        /// </summary>
        private bool _canExecuteCancelCommand = true;
        private readonly ITelemetryService _telemetryService;
        public const String FirstMessagePropertyName = "FirstMessage";
        public const String SecondMessagePropertyName = "SecondMessage";
        public const String StatusMessagePropertyName = "StatusMessage";
        private String _statusMessage;
        private RelayCommand<Object> _cancelCommand;
        #endregion

        #region Properties
        /// <summary>
        /// Cleared when GatherLogs starts and set again by OnComplete; OnCancelled only cancels
        /// work while it is false.
        /// </summary>
        private bool _collectLogComplete = true;
        public bool CollectLogComplete
        {
            get
            {
                return _collectLogComplete;
            }
        }

        /// <summary>
        /// Only the FAQ source clears it; when false, the check JSON send task is skipped and a
        /// finished run is reported as success.
        /// </summary>
        private bool _shouldUpload = true;
        public bool ShouldUpload
        {
            get
            {
                return _shouldUpload;
            }
        }

        private String _firstMessage = String.Empty;
        public String FirstMessage
        {
            get
            {
                return _firstMessage;
            }
            set
            {
                // MvvmLight's Set raises PropertyChanged only when the new value differs from the
                // stored one.
                base.Set<String>(FirstMessagePropertyName, ref _firstMessage, value);
            }
        }

        private String _secondMessage = String.Empty;
        public String SecondMessage
        {
            get
            {
                return _secondMessage;
            }
            set
            {
                base.Set<String>(SecondMessagePropertyName, ref _secondMessage, value);
            }
        }

        private String _title = "";
        public String Title
        {
            get 
            { 
                return _title; 
            }
            set
            {
                _title = value;
                // System.Threading.SynchronizationContext.Current == null
                // --> Causes exception UI thread has no SynchronizationContext
                if (SynchronizationContext.Current != null)
                {
                    // Notify the UI since we are not using binding mode.
                    RaisePropertyChanged(() => this.Title);             
                }
            }
        }

        public String StatusMessage 
        {
            get
            {
                return _statusMessage;
            }
            set
            {
                base.Set<String>(StatusMessagePropertyName, ref _statusMessage, value);
            }
        }
        #endregion

        #region Event Handlers
        #endregion

        #region Constructors
        /// <summary>
        /// Default texts are written straight to backing fields, so no change notifications fire
        /// during construction.
        /// </summary>
        public UploadLogViewModel(IMessageService dialogService, ITelemetryService telemetryService)
        {
            _title = "Gathering information from your machine";
            _firstMessage = "Please wait while we gather logs from your machine. These logs will be attached to your ";
            _firstMessage += "existing ticket for Draberia Support to review.";
            _secondMessage = "You will be taken to the next page automatically once your logs have been gathered and submitted.";
                
            this.dialogService = dialogService;
            _telemetryService = telemetryService;

            // Calculate collect log timeout.
            collectLogTimeout = new TimeSpan(0, ConfigData.CollectLogTimeout, 0);
            // ConfigData values are minutes; a value of 5 gives 00:05:00, which GatherLogs turns
            // into 300000 ms.
            sendLogTimeout = new TimeSpan(0, ConfigData.SendLogTimeout, 0);
        }
        #endregion  

        #region Public Overrides
        public override async void OnNavigatedTo(object parameter = null)
        {
            // Create the right type of log message
            string sourceFrom = parameter as string;
            // Any other parameter, including null, leaves logMsg and _shouldUpload unchanged.
            if (sourceFrom == "QueryViewModel")
            {
                logMsg = new UploadLogMessage();
            }
            else if (sourceFrom == "SubmitViewModel")
            {
                logMsg = new TicketLogMessage();
            }
            else if (sourceFrom == "FaqViewModel")
            {
                logMsg = new XPLogMessage();
                _shouldUpload = false;
            }

            // Cancel stays disabled until the background task has started and re-enables it.
            _canExecuteCancelCommand = false;

            // We must not block the UI thread or the UI will freeze while gathering logs 
            // due to the lock created when clicking on the Cancel button, so run the task asynchronously.
            try
            {
                // StartNew runs the work on the thread pool; awaiting resumes on the UI context,
                // and GatherLogs catches cancellation itself, so this handler only sees one that
                // escapes it.
                await Task.Factory.StartNew(EnableCancelAndGatherLogs);
            }
            catch (OperationCanceledException x)
            {
                OnComplete(UPLOAD_STATUS.FAILURE, "User cancelled the log collection process.");
                FileLogger.Instance.LogInfo(x.Message);
            }
        }

        public override void OnNavigatingTo(object parameter = null)
        {

        }
        #endregion

        #region Commands
        public RelayCommand<Object> CancelCommand
        {
            get
            {
                // Created once on first access; CommandManager requeries call
                // CanExecuteCancelCommand, which reads the flag each time.
                return _cancelCommand
                    ?? (_cancelCommand = new RelayCommand<Object>(ExecuteCancelCommand, CanExecuteCancelCommand));
            }
        }

        /// <summary>
        /// Telemetry is sent on every click, even if the user then answers No.
        /// </summary>
        private async void ExecuteCancelCommand(object parameter)
        {
            // Update telemetry
            _telemetryService.SendUserActionStream("Cancel", "Upload logs page", OBJECT_TYPE.Button);

            String message = "Are you sure you want to cancel?";
            // The dialog passes the user's choice to OnCancelled, which does the actual
            // cancelling.
            await dialogService.ShowMessage(message, "", "Yes", "No", "No", OnCancelled);
        }

        private bool CanExecuteCancelCommand(object parameter)
        {
            return _canExecuteCancelCommand;
        }
        #endregion

        #region Helpers
        // Enable the Cancel button, then gather the logs
        private void EnableCancelAndGatherLogs()
        {
            // Command state is changed on the UI thread, and InvalidateRequerySuggested makes WPF
            // re-query CanExecute so the button enables; gathering continues here without waiting
            // for it.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                _canExecuteCancelCommand = true;
                CommandManager.InvalidateRequerySuggested();
            });
            GatherLogs();
        }

        // Gather all the log files
        public void GatherLogs()
        {
            Stopwatch stopWatch;
            TimeSpan ts;
            List<Task> logTasks = new List<Task>();

            try
            {
                // Disposes the token source and collectors when the block exits, including on
                // exception.
                using (DisposableList disposableList = new DisposableList())
                {
                    // Show status message
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this.StatusMessage = "Collecting log files, please wait";
                    });

                    // From here until OnComplete runs, a confirmed Cancel cancels the token.
                    _collectLogComplete = false;

                    stopWatch = new Stopwatch();
                    stopWatch.Start();

                    cancelTaskSource = disposableList.Add(new CancellationTokenSource());
                    // The check JSON send task is started only when results are to be uploaded.
                    if(_shouldUpload)
                    {
                        SendMbCheckJson sendMbCheckJsonInstance = new SendMbCheckJson(cancelTaskSource);
                        logTasks.Add(sendMbCheckJsonInstance.LaunchSendTask());
                    }                            

                    // Start FRST collection
                    CollectFrstLogs collectFrstLogs = disposableList.Add(new CollectFrstLogs());
                    // CollectLogs starts the work, and tcsTask completes when that collector
                    // finishes.
                    collectFrstLogs.CollectLogs(cancelTaskSource);
                    logTasks.Add(collectFrstLogs.tcsTask);

                    // Then mbcheck logs
                    CollectMbchecklogs collectMbcheckLogsInstance = disposableList.Add(new CollectMbchecklogs());
                    collectMbcheckLogsInstance.CollectLogs(cancelTaskSource);
                    logTasks.Add(collectMbcheckLogsInstance.tcsTask);

                    // Waiting to collect logs
                    bool wait = Task.WaitAll(logTasks.ToArray(), Convert.ToInt32(collectLogTimeout.TotalMilliseconds), cancelTaskSource.Token);
                    // WaitAll returns false on timeout without stopping the tasks; a cancelled
                    // token throws OperationCanceledException and a faulted task throws
                    // AggregateException, both caught below.
                    if (!wait)
                    {
                        FileLogger.Instance.LogWarning("Log files (mbcheck JSON, mbcheck log, FRST) were not collected completely due to a timeout.");
                    }

                    stopWatch.Stop();
                    ts = stopWatch.Elapsed;
                    // The G format prints the elapsed time in general long form, for example
                    // 0:00:01:02.5000000.
                    FileLogger.Instance.LogInfo(string.Format("Collecting log files(mbcheck JSON, mbcheck log, FRST) took {0:G}.", ts));

                    // Collect mbst-grab-results.zip log
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this.StatusMessage = "Collecting and uploading mbst-grab-results.zip, please wait";
                    });

                    // Reset before Start so the grab step is timed on its own.
                    stopWatch.Reset();
                    stopWatch.Start();

                    UploadGrabLogs uploadGrabLogs = disposableList.Add(new UploadGrabLogs());
                    uploadGrabLogs.CollectLogs(cancelTaskSource);
                    // Returns false on timeout; true means the task finished, and its Result then
                    // says whether the collector produced a usable result.
                    bool success = uploadGrabLogs.tcsTask.Wait(Convert.ToInt32(sendLogTimeout.TotalMilliseconds), cancelTaskSource.Token);

                    stopWatch.Stop();
                    ts = stopWatch.Elapsed;
                    FileLogger.Instance.LogInfo(string.Format("Collecting and sending mbst-grab-results.zip took {0:G}.", ts));

                    // Upload enabled and finished uses the upload result; upload disabled counts
                    // as success whether or not the grab step finished in time; otherwise the wait
                    // timed out.
                    if (success && _shouldUpload)
                    {
                        if (uploadGrabLogs.tcsTask.Result == true)
                        {
                            CompletionEventArgs eventArgs = uploadGrabLogs.result;
                            // The collector's result carries the success flag and the reason text
                            // passed to OnComplete.
                            OnComplete(eventArgs.Success ? UPLOAD_STATUS.SUCCESS : UPLOAD_STATUS.FAILURE, eventArgs.Reason);
                        }
                        else
                        {
                            OnComplete(UPLOAD_STATUS.GRABFILE_FAILURE, "Encountered unexpected error during collection or uploading of log files.");
                        }
                    }
                    else if(!_shouldUpload)
                    {
                        OnComplete(UPLOAD_STATUS.SUCCESS, "");
                    }
                    else
                    {
                        // Timed out waiting for collection/uploading.
                        uploadGrabLogs.HandleSendingLogFilesTimeout();
                        // The timeout path is reported as FAILURE; the token is not cancelled, so
                        // OnComplete shows the failure message, not the cancel message.
                        OnComplete(UPLOAD_STATUS.FAILURE, "Fail to upload log file due to timeout.");
                    }
                }
            }
            catch (OperationCanceledException x)
            {
                // Raised by either wait when a confirmed Cancel triggers the token.
                FileLogger.Instance.LogInfo(x.Message);
                OnComplete(UPLOAD_STATUS.FAILURE, "User cancelled the log collection process.");
            }
            catch (AggregateException aggregateException )
            {
                // Each inner exception is logged with the outer message, while only the outer
                // message goes to OnComplete.
                foreach (Exception inner in aggregateException.InnerExceptions)
                {
                    FileLogger.Instance.LogError(aggregateException.Message + " " +  inner.Message);
                }
                OnComplete(UPLOAD_STATUS.FAILURE, aggregateException.Message);
            }
        }

        /// <summary>
        /// OnComplete picks its message and log entry by this code.
        /// </summary>
        public enum UPLOAD_STATUS
        {
            SUCCESS = 0,
            FAILURE,
            GRABFILE_FAILURE
        };

        public void OnComplete(UPLOAD_STATUS Code, String Reason)
        {
            // Marks gathering finished, so later Cancel confirmations do nothing.
            _collectLogComplete = true;
            if (Code == UPLOAD_STATUS.SUCCESS)
            {
                logMsg.UploadSuccessMessage();
                FileLogger.Instance.LogInfo("Uploaded log file successfully");
            }
            else if (Code == UPLOAD_STATUS.FAILURE)
            {
                // FAILURE covers both user cancellation and errors; the token state decides which
                // message the user sees.
                if (cancelTaskSource.IsCancellationRequested)
                {
                    logMsg.CancelMessage();
                }
                else
                {
                    logMsg.UploadFailureMessage();
                }
                // An empty Reason, as from some callers, falls back to a generic log line.
                FileLogger.Instance.LogError(String.IsNullOrEmpty(Reason) ? "Failed to upload log file" : Reason);
            }
            else if (Code == UPLOAD_STATUS.GRABFILE_FAILURE)
            {
                logMsg.GrabFileFailureMessage();
                // Unlike FAILURE, the reason text is not logged here; a fixed message is written
                // instead.
                FileLogger.Instance.LogError("Failed to collect mbst-grab-results.zip file.");
            }
        }
        #endregion

        #region Dialog Points
        private void OnCancelled(bool confirmed)
        {
            if (confirmed)
            {
                // Acts only while gathering is running; CancelUpload is called before the token is
                // cancelled.
                if (!_collectLogComplete)
                {
                    LogFilesMgr.CancelUpload();

                    // Null if Cancel is confirmed before the first GatherLogs run created the
                    // source.
                    if (cancelTaskSource != null)
                    {
                        cancelTaskSource.Cancel();
                    }
                }
            }
        }
        #endregion
    }
}
