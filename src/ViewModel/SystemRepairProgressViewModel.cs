/*
 * Runs a cancellable system repair and shows its progress as three stages: preparation, the repair
 * operations and post-processing. OnNavigatedTo resets the stages, copies the chosen fixes onto
 * the repair service, locks the UI and starts the service with a cancellation token and a prompt
 * for a failed registry backup. The service's StepStateChanged events update the stage properties,
 * and every individual repair is shown in the middle stage. FinishSystemRepair is called by
 * OnNavigatedTo after a normal finish or by ExecuteCancelCommand after a cancelled run; it may
 * prompt for a reboot, then unlocks the UI and returns to the actions page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using seltevan.Model;

namespace seltevan.ViewModel
{

    public class SystemRepairProgressViewModel : NavigableViewModel
    {
        private ISystemRepairService _systemRepairService;
        private DrabeRia.Libs.ITelemetryService _telemetryService;
        private IMultiLevelNavigationService _navigationService;
        private IDialogService _dialogService;
        /// <summary>
        /// A new source is created for each run in OnNavigatedTo. ExecuteCancelCommand cancels it
        /// and then awaits _repairTask from that same run.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        private Task<bool> _repairTask;
        /// <summary>
        /// Backs CancelCommand's CanExecute. It is false until a run starts and while a cancel is
        /// in progress.
        /// </summary>
        private bool _cancelEnabled;

        public const string PreOperationsStatePropertyName = "PreOperationsState";
        private StepState _preOperationsState;

        public const string RepairOperationsStatePropertyName = "RepairOperationsState";
        private StepState _repairOperationsState;

        public const string RepairOperationsNamePropertyName = "RepairOperationsName";
        /// <summary>
        /// The \n splits the label over two lines. The same default is restored at the start of
        /// each run and when post-operations begin.
        /// </summary>
        private string _repairOperationsName = "Repair\nOperations";

        public const string PostOperationsStatePropertyName = "PostOperationsState";
        private StepState _postOperationsState;

        public StepState PreOperationsState
        {
            get
            {
                return this._preOperationsState;
            }
            set
            {
                Set(() => PreOperationsState, ref _preOperationsState, value);
            }
        }

        public StepState RepairOperationsState
        {
            get
            {
                return this._repairOperationsState;
            }
            set
            {
                Set(() => RepairOperationsState, ref _repairOperationsState, value);
            }
        }

        public string RepairOperationsName
        {
            get
            {
                return this._repairOperationsName;
            }
            set
            {
                Set(() => RepairOperationsName, ref _repairOperationsName, value);
            }
        }

        public StepState PostOperationsState
        {
            get
            {
                return this._postOperationsState;
            }
            set
            {
                Set(() => PostOperationsState, ref _postOperationsState, value);
            }
        }

        public RelayCommand CancelCommand { get; private set; }

        private async void ExecuteCancelCommand()
        {
            // Disabling the command first stops a second click from cancelling again while the
            // first cancel is still awaiting the task.
            this._cancelEnabled = false;
            this.CancelCommand.RaiseCanExecuteChanged();
            this._telemetryService.SendUserActionStream("Cancel", "System repair page", DrabeRia.Libs.OBJECT_TYPE.BUTTON);
            try
            {
                // If the service honours the token, awaiting the task throws
                // OperationCanceledException here. OnNavigatedTo returns quietly on its own copy
                // of that exception, so this handler is the one that finishes a cancelled run.
                this._tokenSource.Cancel();
                await this._repairTask;
            }
            catch (OperationCanceledException)
            {
                // Asks for a reboot only if preparation had reported Completed before the cancel.
                // If preparation was still Running, the page just unlocks and leaves.
                this.FinishSystemRepair(this._preOperationsState == StepState.Completed);
            }

            // If the task finished without throwing, nothing is finished here, because
            // OnNavigatedTo handles that result.
            this._cancelEnabled = true;
            this.CancelCommand.RaiseCanExecuteChanged();
        }

        public SystemRepairProgressViewModel(IMultiLevelNavigationService navigationService, ISystemRepairService systemRepairService, IDialogService dialogService, DrabeRia.Libs.ITelemetryService telemetryService)
        {
            this._navigationService = navigationService;
            this._systemRepairService = systemRepairService;
            this._telemetryService = telemetryService;
            this._dialogService = dialogService;
            // Subscribed once for the view model's lifetime, so stage updates arrive for every run
            // started from this instance.
            this._systemRepairService.StepStateChanged += this.OnStepStateChanged;

            this.CancelCommand = new RelayCommand(this.ExecuteCancelCommand, () => { return this._cancelEnabled; });
        }

        public override async void OnNavigatedTo(object parameter)
        {
            // Any parameter other than SystemRepairOptions, including null, leaves the page
            // untouched and starts no repair.
            if (!(parameter is SystemRepairOptions))
            {
                return;
            }

            var options = (SystemRepairOptions)parameter;

            // Every stage is reset to Pending so a repeat visit does not show the previous run's
            // states.
            this.PreOperationsState = StepState.Pending;

            this.RepairOperationsState = StepState.Pending;
            this.RepairOperationsName = "Repair\nOperations";

            this.PostOperationsState = StepState.Pending;

            this._systemRepairService.FixWMI = options.FixWMI;
            this._systemRepairService.FixBFE = options.FixBFE;
            this._systemRepairService.FixRpcSs = options.FixRpcSs;
            this._systemRepairService.FixFirewall = options.FixFirewall;

            this._cancelEnabled = true;
            this.CancelCommand.RaiseCanExecuteChanged();

            // The UI stays locked until FinishSystemRepair sends the unlock.
            Messenger.Default.Send(new LockUIMessage { Locked = true });

            this._tokenSource = new CancellationTokenSource();
            // The service calls the second argument when the registry backup fails. Its return
            // value decides whether the repairs go ahead.
            this._repairTask = this._systemRepairService.Start(this._tokenSource.Token, () =>
            {
                bool result = false;

                // Wait() blocks the calling thread until the dialog task completes. result stays
                // false unless the dialog reports confirmation, and No is the default button.
                this._dialogService.ShowMessage("Registry backup failed, would you still like to proceed with the repairs?", "System Repair", "Yes", "No", "No", (confirmed) =>
                {
                    result = confirmed;
                }).Wait();

                return result;
            });
            // A cancelled task throws here; ExecuteCancelCommand finishes that run.
            bool reboot;
            try
            {
                // The task's bool result is the reboot flag passed to FinishSystemRepair.
                reboot = await this._repairTask;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            this.FinishSystemRepair(reboot);
        }

        private void OnStepStateChanged(object sender, SystemRepairStepStateChangedArgs args)
        {
            // The individual repair steps react only to Running, which renames the middle stage
            // and marks it Running. Their completions are not shown, so the middle stage stays
            // Running until post-operations start.
            switch (args.Step)
            {
                case SystemRepairStep.PreOperations:
                    {
                        // The preparation stage mirrors every reported state directly.
                        this.PreOperationsState = args.State;
                        break;
                    }
                case SystemRepairStep.WMI:
                    {
                        if (args.State == StepState.Running)
                        {
                            this.RepairOperationsName = "Windows Management\nInstrumentation (WMI)";
                            this.RepairOperationsState = StepState.Running;
                        }

                        break;
                    }
                case SystemRepairStep.BFE:
                    {
                        if (args.State == StepState.Running)
                        {
                            this.RepairOperationsName = "Windows Base Filtering\nEngine (BFE)";
                            this.RepairOperationsState = StepState.Running;
                        }

                        break;
                    }
                case SystemRepairStep.RpcSs:
                    {
                        if (args.State == StepState.Running)
                        {
                            this.RepairOperationsName = "Windows Remote Procedure\nCall Service (RpcSs)";
                            this.RepairOperationsState = StepState.Running;
                        }

                        break;
                    }
                case SystemRepairStep.Firewall:
                    {
                        if (args.State == StepState.Running)
                        {
                            this.RepairOperationsName = "Windows Firewall";
                            this.RepairOperationsState = StepState.Running;
                        }

                        break;
                    }
                case SystemRepairStep.PostOperations:
                    {
                        // The start of post-operations is what marks the middle stage Completed
                        // and restores its generic name. The post stage itself copies every
                        // reported state.
                        if (args.State == StepState.Running)
                        {
                            this.RepairOperationsState = StepState.Completed;
                            this.RepairOperationsName = "Repair\nOperations";
                        }
                        this.PostOperationsState = args.State;
                        break;
                    }
            }
        }

        private async void FinishSystemRepair(bool reboot = false)
        {
            if (reboot)
            {
                // The reboot is triggered inside the dialog's Ok callback, after telemetry is
                // sent. The unlock and navigation below run once the awaited dialog task
                // completes.
                await this._dialogService.ShowMessage("Your computer must be rebooted to continue. Please save all your work and close this box to reboot.", "System Repair", "Ok", () =>
                {
                    this._telemetryService.SendUserActionStream("Ok", "System repair page", DrabeRia.Libs.OBJECT_TYPE.ALERT);
                    DrabeRia.Libs.NativeMbCleanApi.Reboot();
                });
            }

            // Runs for both the reboot and the no-reboot outcome.
            Messenger.Default.Send(new LockUIMessage { Locked = false });
            this._navigationService.NavigateTo(AdvancedPage.Actions);
        }
    }
}
