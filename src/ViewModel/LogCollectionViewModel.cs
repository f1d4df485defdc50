/*
 * Drives a four-step progress display (tool, collection, compression, then upload or save) for one
 * log-gathering run. OnNavigatedTo resets the steps, reads LogCollectionOptions and starts
 * GatherLogs on a background task with OnCollectionStepChanged as its progress callback. That
 * callback moves each step through Running and Completed on the UI thread, and any failure, final
 * upload result or pending cancel calls EndCollection. EndCollection either shuts the app down,
 * returns to the originating flow, reports where a saved archive went, or opens a finished page,
 * then unlocks the UI. The cancel command shares _collectLogComplete and _cancelTaskSource with
 * these methods to stop a run in progress.
 */
using System;
using GalaSoft.MvvmLight;
using seltevan.Helpers;
using seltevan.Model;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.IO;
using GalaSoft.MvvmLight.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    public class LogCollectionViewModel : NavigableViewModel
    {
        private ILogCollectionService          _logCollectionService;
        private IMultiLevelNavigationService   _navigationService;
        private IDialogService                 _dialogService;
        private ITelemetryService              _telemetryService;
        private CancellationTokenSource        _cancelTaskSource;
        /// <summary>
        /// True when no run is active: it starts true, goes false when gathering starts, and
        /// returns to true in EndCollection or on an unhandled upload status. A confirmed cancel
        /// only acts while it is false.
        /// </summary>
        private bool                           _collectLogComplete = true;
        /// <summary>
        /// Backs CanExecuteCancelCommand; false from navigation until the background task starts.
        /// </summary>
        private bool                           _canCancel;
        /// <summary>
        /// Set from LogCollectionOptions.NextPage; EndCollection picks its route by this value's
        /// runtime type: GetStartedPage, ExistingTicketsPage or AdvancedPage.
        /// </summary>
        private object                         _nextPage;
        /// <summary>
        /// When set, EndCollection shuts the application down instead of showing results or
        /// navigating.
        /// </summary>
        private bool                           _silent;

        public const string ShouldUploadPropertyName = "ShouldUpload";
        private bool _shouldUpload = true;

        public const string FRSTStatePropertyName = "FRSTState";
        private StepState _frstState;

        public const string CollectStatePropertyName = "CollectState";
        private StepState _collectState;

        public const string ZipStatePropertyName = "ZipState";
        private StepState _zipState;

        public const string LastStepStatePropertyName = "LastStepState";
        private StepState _lastStepState;

        public const string LastStepNamePropertyName = "LastStepName";
        private string _lastStepName = "Upload Logs";

        public LogCollectionViewModel(ILogCollectionService logCollectionService, IMultiLevelNavigationService navigationService, IDialogService dialogService, ITelemetryService telemetryService)
        {
            _logCollectionService = logCollectionService;
            _dialogService = dialogService;
            _navigationService = navigationService;
            _telemetryService = telemetryService;

            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanExecuteCancelCommand);
        }

        public bool ShouldUpload
        {
            get { return _shouldUpload; }

            set { Set(() => ShouldUpload, ref _shouldUpload, value); }
        }

        public StepState FRSTState
        {
            get { return _frstState; }

            set { Set(() => FRSTState, ref _frstState, value); }
        }

        public StepState CollectState
        {
            get { return _collectState; }

            set { Set(() => CollectState, ref _collectState, value); }
        }

        public StepState ZipState
        {
            get { return _zipState; }

            set { Set(() => ZipState, ref _zipState, value); }
        }

        public StepState LastStepState
        {
            get { return _lastStepState; }

            set { Set(() => LastStepState, ref _lastStepState, value); }
        }

        public string LastStepName
        {
            get { return _lastStepName; }

            set { Set(() => LastStepName, ref _lastStepName, value); }
        }

        public RelayCommand CancelCommand { get; private set; }

        private async void ExecuteCancelCommand()
        {
            _telemetryService.SendUserActionStream("Cancel", "Log collection page", OBJECT_TYPE.NONE);

            // The callback receives the user's choice. Cancelling stops the upload through
            // LogFilesMgr and signals the token; the run only ends when the service next reports a
            // step and OnCollectionStepChanged sees the cancellation.
            await _dialogService.ShowMessage("Are you sure you want to cancel?", "", "Yes", "No", "No", (confirmed) => {
                if (confirmed && !_collectLogComplete)
                {
                    LogFilesMgr.CancelUpload();
                    if (_cancelTaskSource != null)
                    {
                        _cancelTaskSource.Cancel();
                    }
                }
            });
            
        }

        private bool CanExecuteCancelCommand()
        {
            return _canCancel;
        }

        /// <summary>
        /// With no options, upload is on and there is no next page.
        /// </summary>
        public override async void OnNavigatedTo(object parameter)
        {
            FRSTState    = StepState.Pending;
            CollectState = StepState.Pending;
            ZipState     = StepState.Pending;
            LastStepState = StepState.Pending;

            var options = parameter as LogCollectionOptions;
            _nextPage = null;
            ShouldUpload = true;
            if (options != null)
            {
                _nextPage = options.NextPage;
                _silent = options.Silent;
                ShouldUpload = options.UploadLogs;
            }
            // Reads the field that the ShouldUpload setter just wrote; UploadLogs false gives
            // "Save Logs".
            LastStepName = _shouldUpload ? "Upload Logs" : "Save Logs";

            // Cancel stays disabled while a new token source is created, and is enabled from
            // inside the task just before gathering begins.
            _canCancel = false;
            CancelCommand.RaiseCanExecuteChanged();
            _cancelTaskSource = new CancellationTokenSource();
            // GatherLogs runs on a thread-pool thread and reports through OnCollectionStepChanged;
            // the await completes once GatherLogs returns.
            await Task.Factory.StartNew(() =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    _canCancel = true;
                    _collectLogComplete = false;
                    CancelCommand.RaiseCanExecuteChanged();
                });
                _logCollectionService.GatherLogs(_shouldUpload, OnCollectionStepChanged, _cancelTaskSource);
            });
        }

        /// <summary>
        /// Disposes the token source created in OnNavigatedTo and marks every step Completed.
        /// </summary>
        public override void OnNavigatingFrom(object parameter = null)
        {
            _cancelTaskSource.Dispose();
            FRSTState    = StepState.Completed;
            CollectState = StepState.Completed;
            ZipState     = StepState.Completed;
            LastStepState = StepState.Completed;
        }

        /// <summary>
        /// Invoked by the service from its worker thread, so all state changes are marshalled to
        /// the UI thread. For Tool, Collection and Compression, Started sets Running, Success sets
        /// Completed, and any other status ends the run with GrabFail; for example, a Failure
        /// during Compression ends with GrabFail and leaves ZipState at Running.
        /// </summary>
        private void OnCollectionStepChanged(LogCollectionStep step, LogCollectionStatus status, string logCollectionFileName)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                switch (step)
                {
                    case LogCollectionStep.Tool:
                        switch (status) {
                            case LogCollectionStatus.Started: FRSTState = StepState.Running;
                                break;
                            case LogCollectionStatus.Success: FRSTState = StepState.Completed;
                                break;
                            default:
                                EndCollection(TicketStatusEnum.GrabFail, logCollectionFileName);
                                break;
                            }
                        break;
                    case LogCollectionStep.Collection:
                        switch (status) {
                            case LogCollectionStatus.Started: CollectState = StepState.Running;
                                break;
                            case LogCollectionStatus.Success: CollectState = StepState.Completed;
                                break;
                            default:
                                EndCollection(TicketStatusEnum.GrabFail, logCollectionFileName);
                                break;
                            }
                        break;
                    case LogCollectionStep.Compression:
                        switch (status) {
                            case LogCollectionStatus.Started: ZipState = StepState.Running;
                                break;
                            case LogCollectionStatus.Success: ZipState = StepState.Completed;
                                break;
                            default:
                                EndCollection(TicketStatusEnum.GrabFail, logCollectionFileName);
                                break;
                            }
                        break;
                    // Upload is the only step whose success ends the run. Started also re-queries
                    // CanExecuteCancelCommand, and Failure and UploadExceeded each map to their
                    // own ticket status.
                    case LogCollectionStep.Upload:
                        switch (status) {
                            case LogCollectionStatus.Started: LastStepState = StepState.Running;
                                CancelCommand.RaiseCanExecuteChanged();
                                break;
                            case LogCollectionStatus.Success: LastStepState = StepState.Completed; 
                                EndCollection(TicketStatusEnum.Success, logCollectionFileName);
                                break;
                            case LogCollectionStatus.Failure: 
                                EndCollection(TicketStatusEnum.UploadFail, logCollectionFileName);
                                break;
                            case LogCollectionStatus.UploadExceeded:
                                EndCollection(TicketStatusEnum.UploadExceeded, logCollectionFileName);
                                break;
                            // Any other upload status marks the run complete without navigating or
                            // unlocking the UI.
                            default:
                                _collectLogComplete = true;
                                break;
                        }
                        break;
                }

                // Checked after every report, whatever the step, so a confirmed cancel ends the
                // run with Canceled at the next report.
                if (_cancelTaskSource.IsCancellationRequested)
                {
                    EndCollection(TicketStatusEnum.Canceled, logCollectionFileName);
                }
            });
        }

        /// <summary>
        /// Re-enables cancel and marks the run complete, so later cancel confirmations do nothing,
        /// then chooses the exit by mode. Silent runs shut down at once and return before the UI
        /// unlock at the end.
        /// </summary>
        private async void EndCollection(TicketStatusEnum ticketStatus, string logCollectionFileName)
        {
            _canCancel = true;
            CancelCommand.RaiseCanExecuteChanged();
            _collectLogComplete = true;

            if (_silent)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // A cancel returns to the start of the originating flow: a GetStartedPage becomes
            // GetHelp, an ExistingTicketsPage becomes Search, and any other page, such as
            // AdvancedPage.Actions, is opened unchanged.
            if (ticketStatus == TicketStatusEnum.Canceled)
            {
                if (_nextPage is GetStartedPage)
                {
                    _nextPage = GetStartedPage.GetHelp;
                }
                else if (_nextPage is ExistingTicketsPage)
                {
                    _nextPage = ExistingTicketsPage.Search;
                }
                _navigationService.NavigateTo(_nextPage);
            }
            else if (!_shouldUpload)
            {
                // Only the Advanced flow reports where the archive went; other save-only runs go
                // straight to the navigation below.
                if (_nextPage is AdvancedPage)
                {
                    if (ticketStatus == TicketStatusEnum.Success)
                    {
                        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

                        // Starting a folder path with shell execute opens it in the system file
                        // browser.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = desktopPath,
                            UseShellExecute = true
                        });

                        await _dialogService.ShowMessage("seltania-grab-results.zip can be found on your Public Desktop.\nPlease provide this file to Draberia Support.", "Gather Logs", "Ok", () =>
                        {
                            _telemetryService.SendUserActionStream("Ok", "Advanced page", OBJECT_TYPE.PAGE);
                            DispatcherHelper.CheckBeginInvokeOnUI(() => { _collectLogComplete = true; });
                        });
                    }
                    else
                    {
                        string file = logCollectionFileName;
                        string message = "";
                        // An empty file name means no archive was produced, so no folder is opened
                        // and an error message is shown instead.
                        if (string.IsNullOrEmpty(file))
                        {
                            message = "We were unable to create seltania-grab-results.zip, please notify Draberia Support.";
                        }
                        else
                        {
                            var folderPath = Path.GetDirectoryName(file);
                            // GetDirectoryName returns null for a root path, and then only the
                            // message is shown.
                            if (folderPath != null)
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                                {
                                    FileName = folderPath,
                                    UseShellExecute = true
                                });
                            message = $"The seltania-grab-results.zip can be found in your temp dir:  \n\n{file}\n\nPlease provide this file to Draberia Support.";
                        }
                        await _dialogService.ShowMessage(message, "Gather Logs", "Ok", () =>
                        {
                            _telemetryService.SendUserActionStream("Ok", "Advanced page", OBJECT_TYPE.ERROR);
                            DispatcherHelper.CheckBeginInvokeOnUI(() => { _collectLogComplete = true; });
                        });
                        
                    }
                }
                // Reached by every save-only run, with ExistingTicket false and the final status,
                // after any dialog above has been dismissed.
                _navigationService.NavigateTo(_nextPage, new TicketFinishedOptions() {ExistingTicket = false, TicketStatus = ticketStatus});
            }
            else
            {
                // Uploads from outside both ticket flows end on the existing-ticket finished
                // page.
                bool existing = false;
                // The type of the page that started the run decides whether the finished page
                // treats it as an existing ticket.
                if (_nextPage is GetStartedPage)
                {
                    existing = false;
                }
                else if (_nextPage is ExistingTicketsPage)
                {
                    existing = true;
                }
                else
                {
                    _nextPage = ExistingTicketsPage.Finished;
                    existing = true;
                }
                _navigationService.NavigateTo(_nextPage, new TicketFinishedOptions() {ExistingTicket = existing, TicketStatus = ticketStatus});
            }
            
            // Pairs with the lock sent before log collection starts; the main view re-enables its
            // navigation commands when this message arrives.
            Messenger.Default.Send<LockUIMessage>(new LockUIMessage() { Locked = false });
        }

    }
}
