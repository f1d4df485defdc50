/*
 * Drives a four-step progress display (scan, save, update, finish) for a repair run. OnNavigatedTo
 * turns its parameter into a RepairContext and sets the starting step states for either a full
 * repair or a post-reboot continuation. It then locks the UI with a LockUIMessage and runs the
 * work on a background task. That work creates a Repair object, subscribes to its stage events,
 * starts it and blocks on tcsTask until it finishes. The handlers move step-state updates onto the
 * UI thread, unlock the UI at cleanup end and reinstall end, and navigate to the Finished page
 * with the reported status.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using seltevan.Helpers;
using seltevan.Model;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    public class RepairProgressViewModel : NavigableViewModel
    {
        private IMultiLevelNavigationService _navigationService;
        private ITelemetryService _telemetryService;
        private IDataService _dataService;
        private IDialogService _dialogService;
        private IProgressService _progressService;
        /// <summary>
        /// Replaced on each navigation that has a parameter. It is read later by SoftwareRepair on
        /// the worker thread and by OnReinstallEnded, so it must be set before the repair action
        /// starts.
        /// </summary>
        private RepairContext _repairContext;


        #region Properties
        public const string ScanStepStatePropertyName = "ScanStepState";
        private StepState _scanStepState;
        public StepState ScanStepState
        {
            get
            {
                return _scanStepState;
            }
            set
            {
                Set(() => ScanStepState, ref _scanStepState, value);
            }
        }

        public const string SaveStepStatePropertyName = "SaveStepState";
        private StepState _saveStepState;
        public StepState SaveStepState
        {
            get
            {
                return _saveStepState;
            }
            set
            {
                Set(() => SaveStepState, ref _saveStepState, value);
            }
        }

        public const string UpdateStepStatePropertyName = "UpdateStepState";
        private StepState _updateStepState;
        public StepState UpdateStepState
        {
            get
            {
                return _updateStepState;
            }
            set
            {
                Set(() => UpdateStepState, ref _updateStepState, value);
            }
        }

        public const string FinishStepStatePropertyName = "FinishStepState";
        private StepState _finishStepState;
        public StepState FinishStepState
        {
            get
            {
                return _finishStepState;
            }
            set
            {
                Set(() => FinishStepState, ref _finishStepState, value);
            }
        }
        #endregion // Properties

        #region Constructors
        public RepairProgressViewModel(IMultiLevelNavigationService navigationService, IDataService dataService, IDialogService dialogService,
            ITelemetryService telemetryService, IProgressService progressService)
        {
            _navigationService = navigationService;
            _dataService = dataService;
            _dialogService = dialogService;
            _telemetryService = telemetryService;
            _progressService = progressService;
        }
        #endregion // Constructors

        /// <summary>
        /// Callers cannot await this method, because it is async void. Control returns to the
        /// navigating caller at the await below, while the repair continues on a worker thread.
        /// </summary>
        public override async void OnNavigatedTo(object parameter = null)
        {
            Action repairAction;
            string strParam = null;
            RepairContext repairContext = null;

            if (parameter != null)
            {
                strParam = parameter as string;
                // A string parameter always builds a fresh context. A string other than the two
                // known names leaves Operation at the RepairContext default, and the switch below
                // decides whether anything runs.
                if (strParam != null)
                {
                    _repairContext = new RepairContext();
                    // The comparison ignores case, so "silentrepair" also matches. Silent later
                    // makes OnReinstallEnded skip the exit confirmation and shut the application
                    // down.
                    if (String.Compare(strParam, "SilentRepair", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        _repairContext.Silent = true;
                        _repairContext.Operation = RepairOperation.Repair;
                    }
                    else if (String.Compare(strParam, nameof(RepairOperation.PostReboot), StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // The accepted string comes from the enum member's name through nameof, so
                        // renaming that member changes which parameter triggers this branch.
                        _repairContext.Operation = RepairOperation.PostReboot;
                    }
                }
                else
                {
                    // A non-null parameter that is neither a string nor a RepairContext throws.
                    repairContext = parameter as RepairContext;
                    if(repairContext != null)
                    {
                        _repairContext = repairContext;
                    }
                    else
                    {
                        throw new ArgumentException($"Invalid type parameter received: {parameter.GetType()}");
                    }
                }
            }
            else
            {
                // With no parameter, the method returns before touching the step states or
                // _repairContext, so values from any earlier run stay in place.
                FileLogger.Instance.LogInfo("Repair called, but there was no parameter supplied");
                return;
            }

            FileLogger.Instance.LogInfo($"Operation: {_repairContext.Operation}");
            //  Dispatch depending on what step is required.
            switch( _repairContext.Operation )
            {
                case RepairOperation.Repair:
                    ScanStepState = StepState.Running;
                    SaveStepState = StepState.Pending;
                    UpdateStepState = StepState.Pending;
                    FinishStepState = StepState.Pending;

                    // A full repair runs the whole scan, cleanup and reinstall sequence through
                    // SoftwareRepair.
                    repairAction = SoftwareRepair;
                    break;

                case RepairOperation.PostReboot:
                    ScanStepState = StepState.Completed;
                    SaveStepState = StepState.Completed;
                    UpdateStepState = StepState.Running;
                    FinishStepState = StepState.Pending;

                    // After a reboot, scanning and cleanup are already shown as completed, so only
                    // the reinstall events are wired up.
                    repairAction = new Action(() =>
                    {
                        using (var disposableList = new DisposableList())
                        {
                            // DisposableList disposes the Repair at the end of the using block,
                            // after the handlers have been detached.
                            var repair = disposableList.Add(new Repair(_dataService, _dialogService, _progressService, _telemetryService));

                            repair.ReinstallStarted += OnReinstallStarted;
                            repair.ReinstallEnded += OnReinstallEnded;

                            repair.PostrebootTask();
                            // Blocking here ties up the worker thread started below, not the UI
                            // thread. The event handlers reach the UI through the dispatcher while
                            // this waits.
                            repair.tcsTask.Wait();

                            repair.ReinstallStarted -= OnReinstallStarted;
                            repair.ReinstallEnded -= OnReinstallEnded;
                            FileLogger.Instance.LogInfo("Exit from Post Reboot Task.");
                        }
                    });
                    break;

                // Returning here happens before the UI is locked, so no unlock message is needed.
                default:
                    FileLogger.Instance.LogInfo("No repair operation indicated or invalid repair operation supplied.");
                    return;
            }

            // The lock is sent before the work starts. OnCleanupEnded and OnReinstallEnded are the
            // handlers that send the matching unlock.
            Messenger.Default.Send(new LockUIMessage { Locked = true });
            // StartNew with no scheduler argument runs the action on the current task scheduler,
            // normally the thread pool. The await resumes here only after the action, including
            // its tcsTask wait, has returned.
            await System.Threading.Tasks.Task.Factory.StartNew(repairAction);
            if(_repairContext.Operation == RepairOperation.PostReboot)
            {
                // Only the post-reboot path resets this flag, and only after the action has fully
                // finished.
                NetworkMonitor.disableMsg = false;
            }
        }

        /// <summary>
        /// Runs on the worker thread. The repair proceeds only when ElevateSelf reports the process
        /// is already elevated. For any other status, nothing further happens in this process.
        /// </summary>
        private void SoftwareRepair()
        {
            //  This is the first step in the Repair/Reinstall sequence, so prepare by elevating self if appropriate.
            if (new SelfElevationMgr().ElevateSelf("-upgrade") == SelfElevationMgr.Status.AlreadyElevated)
            {
                using (var disposableList = new DisposableList())
                {
                    var repair = disposableList.Add(new Repair(_dataService, _dialogService, _progressService, _telemetryService));

                    repair.LogCollectionStarted += OnLogCollectionStarted;
                    repair.LogCollectionEnded += OnLogCollectionEnded;
                    repair.CleanupStarted += OnCleanupStarted;
                    repair.CleanupEnded += OnCleanupEnded;
                    repair.ReinstallStarted += OnReinstallStarted;
                    repair.ReinstallEnded += OnReinstallEnded;

                    // Set before StartCleanup so the cleanup run sees it.
                    ConfigData.CleanBackup = true;
                    repair.StartCleanup(_repairContext);
                    // The handlers are detached only after this wait returns, so every stage event
                    // of the run reaches this view model.
                    repair.tcsTask.Wait();

                    repair.ReinstallStarted -= OnReinstallStarted;
                    repair.ReinstallEnded -= OnReinstallEnded;
                    repair.LogCollectionStarted -= OnLogCollectionStarted;
                    repair.LogCollectionEnded -= OnLogCollectionEnded;
                    repair.CleanupStarted -= OnCleanupStarted;
                    repair.CleanupEnded -= OnCleanupEnded;
                    FileLogger.Instance.LogInfo("Exit from SoftwareRepair.");
                }
            }
        }

        /// <summary>
        /// Each handler posts its update through CheckBeginInvokeOnUI, because Repair can raise
        /// events on a worker thread. Bound properties then change on the UI thread, or run inline
        /// when already there. DispatcherHelper must have been initialized on the UI thread for
        /// this to work.
        /// </summary>
        private void OnLogCollectionStarted(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ScanStepState = StepState.Running;
                SaveStepState = StepState.Pending;
                UpdateStepState = StepState.Pending;
                FinishStepState = StepState.Pending;
            });
        }

        private void OnLogCollectionEnded(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ScanStepState = StepState.Completed;
                SaveStepState = StepState.Pending;
                UpdateStepState = StepState.Pending;
                FinishStepState = StepState.Pending;
            });
        }

        private void OnCleanupStarted(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ScanStepState = StepState.Completed;
                SaveStepState = StepState.Running;
                UpdateStepState = StepState.Pending;
                FinishStepState = StepState.Pending;
            });
        }

        /// <summary>
        /// Cleanup end unlocks the UI and leaves UpdateStepState unchanged. FinishStepState is
        /// reset to Pending.
        /// </summary>
        private void OnCleanupEnded(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Messenger.Default.Send(new LockUIMessage { Locked = false });
                ScanStepState = StepState.Completed;
                SaveStepState = StepState.Completed;
                FinishStepState = StepState.Pending;
            });
        }

        /// <summary>
        /// Used by both the full-repair and post-reboot paths, so it sets all four states rather
        /// than relying on earlier handlers.
        /// </summary>
        private void OnReinstallStarted(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ScanStepState = StepState.Completed;
                SaveStepState = StepState.Completed;
                UpdateStepState = StepState.Running;
                FinishStepState = StepState.Pending;
            });
        }

        private void OnReinstallEnded(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Messenger.Default.Send(new LockUIMessage { Locked = false });

                ScanStepState = StepState.Completed;
                SaveStepState = StepState.Completed;
                UpdateStepState = StepState.Completed;
                FinishStepState = StepState.Completed;

                // A silent run skips the exit confirmation and asks the application to shut down.
                if (_repairContext.Silent)
                {
                    Messenger.Default.Send(new ExitConfirmationMessage { SkipConfirmation = true });
                    Application.Current.Shutdown();
                }

                // The cast requires ReinstallEnded to be raised with ReinstallEventArgs; any other
                // EventArgs type throws InvalidCastException here. Its Status becomes the Finished
                // page's parameter, which that page maps to a header and a message.
                var evtargs = (ReinstallEventArgs)args;
                _navigationService.NavigateTo(RepairPage.Finished, evtargs.Status);
            });
        }
    }
}
