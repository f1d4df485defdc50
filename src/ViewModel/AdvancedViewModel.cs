/*
 * Backs an advanced page that gathers logs, opens the all-users desktop folder, runs a full
 * product cleanup, and starts a system repair chosen by four checkboxes. Each action sends a
 * telemetry event, and most lock the wider UI by sending LockUIMessage through the default
 * messenger. Clean and Fix first wait for the data service's installed-product scan. They then
 * stop with a dialog if a product with ProductId 1024 and a version is found, or if tamper
 * protection is active. Cleanup itself runs AdvancedCleanup on a worker thread, and its events
 * drive IsBusy, BusyText, the Clean button and the UI lock through the dispatcher.
 */
namespace seltevan.ViewModel
{
    using seltevan.Helpers;
    using seltevan.Model;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using GalaSoft.MvvmLight.Threading;
    using DrabeRia.Libs;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm/getstarted
    /// </para>
    /// </summary>
    public class AdvancedViewModel : NavigableViewModel
    {
        #region Data Members
        private IDataService _dataService;
        private IDialogService _dialogService;
        private IProgressService _progressService;
        private ITelemetryService _telemetryService;
        private IMultiLevelNavigationService _navigationService;
        /// <summary>
        /// CanExecute for CleanCommand. Because it is a plain field, every write must be followed
        /// by CleanCommand.RaiseCanExecuteChanged or the button keeps its old state. It is set back
        /// to true by SoftwareCleanup's cancel paths, the post-reboot branch and the cleanup and
        /// reinstall end handlers.
        /// </summary>
        private bool _enableCleanCommand = true;
        /// <summary>
        /// Gates FixCommand together with the four fix flags. The constructor sets it true only on
        /// workstation product types. Both stop paths in ExecuteFixCommand clear it, and then Fix
        /// stays disabled until EnableFixCheckbox is set again.
        /// </summary>
        private bool _enableFixCheckbox = true;

        #region IsBusy Property
        public const string IsBusyPropertyName = @"IsBusy";
        bool _isBusy = false;
        /// <summary>
        /// Set raises PropertyChanged only when the value differs. The cleanup handlers write this
        /// through the dispatcher because they run off the UI thread.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                Set(() => IsBusy, ref _isBusy, value);
            }
        }
        #endregion

        #region BusyText Property
        public const string BusyTextPropertyName = @"BusyText";
        string _busyText = string.Empty;
        public string BusyText
        {
            get
            {
                return _busyText;
            }

            set
            {
                Set(() => BusyText, ref _busyText, value);
            }
        }
        #endregion

        #region EnableWMIFix Property
        public const string EnableWMIFixPropertyName = @"EnableWMIFix";
        bool _enableWMIFix = false;
        /// <summary>
        /// All four fix flags follow the same pattern: store the value with Set, re-evaluate
        /// FixCommand because its CanExecute needs at least one flag on, then send a telemetry
        /// event. The last two steps run on every write, even when Set finds the value unchanged.
        /// </summary>
        public bool EnableWMIFix
        {
            get
            {
                return _enableWMIFix;
            }

            set
            {
                Set(() => EnableWMIFix, ref _enableWMIFix, value);
                FixCommand.RaiseCanExecuteChanged();
                _telemetryService.SendUserActionStream((value ? "Enable" : "Disable") + " WMI", "Advanced Page", OBJECT_TYPE.CHECKBOX);
            }
        }
        #endregion

        #region EnableBFEFix Property
        public const string EnableBFEFixPropertyName = @"EnableBFEFix";
        bool _enableBFEFix = false;
        public bool EnableBFEFix
        {
            get
            {
                return _enableBFEFix;
            }

            set
            {
                Set(() => EnableBFEFix, ref _enableBFEFix, value);
                FixCommand.RaiseCanExecuteChanged();
                _telemetryService.SendUserActionStream((value ? "Enable" : "Disable") + " BFE", "Advanced Page", OBJECT_TYPE.CHECKBOX);
            }
        }
        #endregion

        #region EnableRpcSsFix Property
        public const string EnableRpcSsFixPropertyName = @"EnableRpcSsFix";
        bool _enableRpcSsFix = false;
        public bool EnableRpcSsFix
        {
            get
            {
                return _enableRpcSsFix;
            }

            set
            {
                Set(() => EnableRpcSsFix, ref _enableRpcSsFix, value);
                FixCommand.RaiseCanExecuteChanged();
                _telemetryService.SendUserActionStream((value ? "Enable" : "Disable") + " RpcSs", "Advanced Page", OBJECT_TYPE.CHECKBOX);
            }
        }
        #endregion

        #region EnableFirewallFix Property
        public const string EnableFirewallFixPropertyName = @"EnableFirewallFix";
        bool _enableFirewallFix = false;
        public bool EnableFirewallFix
        {
            get
            {
                return _enableFirewallFix;
            }

            set
            {
                Set(() => EnableFirewallFix, ref _enableFirewallFix, value);
                FixCommand.RaiseCanExecuteChanged();
                _telemetryService.SendUserActionStream((value ? "Enable" : "Disable") + " Firewall", "Advanced Page", OBJECT_TYPE.CHECKBOX);
            }
        }
        #endregion

        #region EnableFixCheckbox Property
        public const string EnableFixCheckboxPropertyName = @"EnableFixCheckbox";
        /// <summary>
        /// Has no field of its own in this region. It reads and writes _enableFixCheckbox, which
        /// the constructor and ExecuteFixCommand also write directly, bypassing the telemetry sent
        /// here.
        /// </summary>
        public bool EnableFixCheckbox
        {
            get
            {
                return _enableFixCheckbox;
            }

            set
            {
                Set(() => EnableFixCheckbox, ref _enableFixCheckbox, value);
                FixCommand.RaiseCanExecuteChanged();
                _telemetryService.SendUserActionStream((value ? "Enable" : "Disable") + " EnableFixCheckbox", "Advanced Page", OBJECT_TYPE.CHECKBOX);
            }
        }

        #endregion

        #region EnableTelemetry Property
        public const string EnableTelemetryPropertyName = @"EnableTelemetry";
        /// <summary>
        /// Kept in ConfigData.SendTelemetry rather than a field, so the getter reflects whatever
        /// configuration holds. The setter writes and notifies only when the value changes.
        /// </summary>
        public bool EnableTelemetry
        {
            get
            {
                return ConfigData.SendTelemetry;
            }
            set
            {
                if (ConfigData.SendTelemetry != value)
                {
                    ConfigData.SendTelemetry = value;
                    this.RaisePropertyChanged(EnableTelemetryPropertyName);
                }
            }
        }
        #endregion

        #region AllowSystemRepair Property
        public const string AllowSystemRepairPropertyName = @"AllowSystemRepair";
        /// <summary>
        /// Read-only and returns false in every case; it raises no change notification.
        /// </summary>
        public bool AllowSystemRepair
        {
            get
            {
                return false;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Initializes a new instance of the AdvancedViewModel class.
        /// </summary>
        public AdvancedViewModel(IMultiLevelNavigationService navigationService, IDataService dataService, IDialogService dialogService, IProgressService progressService, ITelemetryService telemetryService)
        {
            // The commands are built before the services are assigned. FixCommand must exist
            // before any fix-flag setter runs, because each setter calls
            // FixCommand.RaiseCanExecuteChanged. GatherLogs and OpenPublicDesktop have no
            // CanExecute.
            GatherLogsCommand = new RelayCommand(ExecuteGatherLogsCommand, false);
            OpenPublicDesktopCommand = new RelayCommand(ExecuteOpenPublicDesktopCommand, false);
            CleanCommand = new RelayCommand(ExecuteCleanCommand, () => { return _enableCleanCommand; }, false);
            // Example: on a workstation with only BFE checked, Fix is enabled. On any other
            // product type _enableFixCheckbox is false, so Fix stays disabled whatever is checked.
            FixCommand = new RelayCommand(ExecuteFixCommand, () => { return _enableFixCheckbox && (EnableWMIFix || EnableBFEFix || EnableRpcSsFix || EnableFirewallFix); }, false);

            _navigationService = navigationService;
            _dataService = dataService;
            _dialogService = dialogService;
            _progressService = progressService;
            _telemetryService = telemetryService;

            // Writes the field directly rather than the EnableFixCheckbox property, so the
            // constructor sends no telemetry.
            OSProductType osType = new TargetPlatform().GetOSProductType();
            _enableFixCheckbox = osType == OSProductType.WORKSTATION;
        }

        #region GatherLogs Command
        public RelayCommand GatherLogsCommand { get; private set; }
        /// <summary>
        /// Locks the UI, then navigates to log collection, telling that page to return to Actions
        /// afterwards and not to upload.
        /// </summary>
        private void ExecuteGatherLogsCommand()
        {
            try
            {
                _telemetryService.SendUserActionStream("Gather Logs", "Advanced page", OBJECT_TYPE.BUTTON);
                Messenger.Default.Send(new LockUIMessage { Locked = true });
                _navigationService.NavigateTo(AdvancedPage.LogCollection, new LogCollectionOptions { NextPage = AdvancedPage.Actions, UploadLogs = false });
            }
            catch (AggregateException aggex)
            {
                // Only AggregateException is caught. Each inner exception is logged together with
                // the outer message, and other exception types propagate to the caller.
                foreach (Exception ex in aggex.InnerExceptions)
                {
                    FileLogger.Instance.LogError(aggex.Message + " " + ex.Message);
                }
            }
        }
        #endregion

        #region OpenPublicDesktop Command

        public RelayCommand OpenPublicDesktopCommand { get; private set; }

        /// <summary>
        /// With UseShellExecute set, the directory path goes to the shell, which opens the
        /// all-users desktop folder rather than starting a program.
        /// </summary>
        private void ExecuteOpenPublicDesktopCommand()
        {
            string publicDesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = publicDesktopDir;
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
        }
        #endregion

        #region Clean Command
        public RelayCommand CleanCommand { get; private set; }

        /// <summary>
        /// Clean is disabled and the UI locked before any check runs, so the button cannot start a
        /// second run while this one is pending.
        /// </summary>
        private async void ExecuteCleanCommand()
        {
            _telemetryService.SendUserActionStream("Clean", "Advance page", OBJECT_TYPE.BUTTON);
            this._enableCleanCommand = false;
            this.CleanCommand.RaiseCanExecuteChanged();
            Messenger.Default.Send(new LockUIMessage { Locked = true });

            // SoftwareCleanup is async void, so this task ends when it first yields, not when
            // cleanup finishes. Restoring the button and the lock is left to SoftwareCleanup's own
            // branches and the cleanup event handlers.
            await Task.Factory.StartNew(() => SoftwareCleanup());
        }
        #endregion

        #region Fix Command
        public RelayCommand FixCommand { get; private set; }
        private async void ExecuteFixCommand()
        {
            // The product scan may still be running; this waits off the UI thread until it ends so
            // that the endpoint check below sees the full list, and shows a busy message meanwhile.
            if (!_dataService.GetInstalledProductsCompleted())
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.IsBusy = true;
                    this.BusyText = "Looking for installed Draberia products...";
                });
                await Task.Run(() => _dataService.WaitGetInstalledProducts());
            }

            bool endpointAgent = false;
            // endpointAgent is read right after this call, so it stays false unless the callback
            // has run by the time GetInstalledProducts returns. A product matches only with
            // ProductId 1024 and a non-empty Version; that id with an empty or null Version does
            // not block Fix.
            _dataService.GetInstalledProducts((list) =>
            {
                endpointAgent = list.Any(a => a.ProductId == 1024 && !string.IsNullOrEmpty(a.Version));
            });
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                IsBusy = false;
            });
            if (endpointAgent)
            {
                // The backing fields are written directly so the setters send no telemetry; the
                // boxes are told of the change, and RaiseCanExecuteChanged then turns Fix off
                // because _enableFixCheckbox is false.
                _enableFixCheckbox = false;
                _enableWMIFix = false;
                _enableBFEFix = false;
                _enableRpcSsFix = false;
                _enableFirewallFix = false;
                RaisePropertyChanged(() => EnableFixCheckbox);
                RaisePropertyChanged(() => EnableWMIFix);
                RaisePropertyChanged(() => EnableBFEFix);
                RaisePropertyChanged(() => EnableRpcSsFix);
                RaisePropertyChanged(() => EnableFirewallFix);
                FixCommand.RaiseCanExecuteChanged();
                await _dialogService.ShowError("We were unable to run Repair System. This version of the Draberia Support Tool only supports our Premium and Teams products and is not intended for use with Endpoint Protection or Endpoint Detection and Response. \n\nPlease contact Draberia Business Support for further assistance.", "Draberia Support Tool Error", "OK", () =>
                {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.ERROR_DIALOG);
                });

                return;
            }

            // Same reset as the branch above, except that this dialog's OK callback also sends
            // Locked = false.
            if (NativeMbCleanApi.isTamperProtectionActive())
            {
                _enableFixCheckbox = false;
                _enableWMIFix = false;
                _enableBFEFix = false;
                _enableRpcSsFix = false;
                _enableFirewallFix = false;
                RaisePropertyChanged(() => EnableFixCheckbox);
                RaisePropertyChanged(() => EnableWMIFix);
                RaisePropertyChanged(() => EnableBFEFix);
                RaisePropertyChanged(() => EnableRpcSsFix);
                RaisePropertyChanged(() => EnableFirewallFix);
                FixCommand.RaiseCanExecuteChanged();
                await _dialogService.ShowError("Unable to Clean or Repair, Tamper Protection is Enabled. Please disable Tamper Protection, or contact Draberia Support for further assistance.", "Draberia Support Tool Error", "OK", () =>
                {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.ERROR_DIALOG);
                    Messenger.Default.Send(new LockUIMessage { Locked = false });
                });

                return;
            }


            // The checkbox values are copied into SystemRepairOptions at this moment, so later
            // changes to the boxes do not reach the repair page.
            _telemetryService.SendUserActionStream("Repair System", "Advanced Page", OBJECT_TYPE.BUTTON);
            _navigationService.NavigateTo(AdvancedPage.SystemRepairProgress, new SystemRepairOptions { FixWMI = _enableWMIFix, FixBFE = _enableBFEFix, FixRpcSs = _enableRpcSsFix, FixFirewall = _enableFirewallFix });
        }
        #endregion
        /// <summary>
        /// The parameter selects a follow-up action: the strings PostReboot and Cleanup run
        /// AdvancedCleanup on a worker thread. A null or non-string parameter returns at once, and
        /// any other string, including an empty one, is only logged.
        /// </summary>
        public override async void OnNavigatedTo(object parameter = null)
        {
            EnableTelemetry = ConfigData.SendTelemetry;

            string operation = parameter as string;
            if (operation == null)
                return;
            FileLogger.Instance.LogInfo(String.Format("Operation: {0}",operation));
            if (operation == "PostReboot")
            {
                // This branch locks the UI, disables Clean, shows busy text and sets
                // NetworkMonitor.disableMsg before the worker starts. It reverses all of these
                // except the lock after the worker returns. Locked = false comes only from
                // OnReinstallEnded, if the cleanup raises that event.
                Messenger.Default.Send(new LockUIMessage { Locked = true });

                _enableCleanCommand = false;
                CleanCommand.RaiseCanExecuteChanged();
                IsBusy = true;
                BusyText = "Postreboot cleanup, please wait...";
                NetworkMonitor.disableMsg = true;

                await Task.Factory.StartNew(() =>
                {
                    // DisposableList disposes the cleanup object when the block exits.
                    // tcsTask.Wait blocks this worker thread, not the UI thread, and the handlers
                    // are detached only after it returns, so they stay attached for the whole run.
                    using (DisposableList disposableList = new DisposableList())
                    {
                        AdvancedCleanup cleanup = disposableList.Add(new AdvancedCleanup(_dataService, _dialogService, _progressService, _telemetryService));
                        cleanup.ReinstallStarted += OnReinstallStarted;
                        cleanup.ReinstallEnded += OnReinstallEnded;
                        cleanup.PostrebootTask();
                        cleanup.tcsTask.Wait();
                        cleanup.ReinstallStarted -= OnReinstallStarted;
                        cleanup.ReinstallEnded -= OnReinstallEnded;
                        FileLogger.Instance.LogInfo("Exit from PostrebootTask.");
                    }
                });

                IsBusy = false;

                _enableCleanCommand = true;
                CleanCommand.RaiseCanExecuteChanged();
                NetworkMonitor.disableMsg = false;
            }
            else if (operation == "Cleanup")
            {
                // Runs a non-silent Clean with no busy or lock handling of its own.
                // OnCleanupStarted and OnCleanupEnded supply both, including re-enabling Clean.
                await Task.Factory.StartNew(() =>
                {
                    RepairContext ctx = new RepairContext()
                    {
                        Operation = RepairOperation.Clean,
                        Silent = false,
                    };
                    using (DisposableList disposableList = new DisposableList())
                    {
                        AdvancedCleanup cleanup = disposableList.Add(new AdvancedCleanup(_dataService, _dialogService, _progressService, _telemetryService));
                        cleanup.CleanupStarted += OnCleanupStarted;
                        cleanup.CleanupEnded += OnCleanupEnded;
                        cleanup.StartCleanup(ctx);
                        cleanup.tcsTask.Wait();
                        cleanup.CleanupStarted -= OnCleanupStarted;
                        cleanup.CleanupEnded -= OnCleanupEnded;
                        cleanup.tcsTask.Wait();
                    }
                });
            }
        }

        /// <summary>
        /// Runs on the worker thread started by ExecuteCleanCommand, so UI-bound changes go through
        /// the dispatcher. The checks run in a fixed order: product scan, blocking product, tamper
        /// protection, empty product list, confirmation, then elevation. Each early exit shows a
        /// dialog or restores the UI, then returns.
        /// </summary>
        private async void SoftwareCleanup()
        {
            if (!_dataService.GetInstalledProductsCompleted())
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.IsBusy = true;
                    this.BusyText = "Looking for installed Draberia products...";
                });
                // Unlike ExecuteFixCommand this waits synchronously, which blocks only the worker
                // thread this method runs on.
                _dataService.WaitGetInstalledProducts();
            }

            bool canDoCleanUp = false;
            bool endpointAgent = false;

            _dataService.GetInstalledProducts((list) =>
            {
                // True when the scan found at least one product. An empty list leads to the
                // no-software message further down.
                canDoCleanUp = list.Count != 0;
                endpointAgent = list.Any(a => a.ProductId == 1024 && !string.IsNullOrEmpty(a.Version));
            });
           
            _dataService.GetInstalledProducts((list) =>
            {
                endpointAgent = list.Any(a => a.ProductId == 1024 && !string.IsNullOrEmpty(a.Version));
            });

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                IsBusy = false;
            });

            // The blocking-product and tamper dialogs unlock the UI from their OK callbacks;
            // neither branch writes _enableCleanCommand.
            if (endpointAgent)
            {
                await _dialogService.ShowError("This version of the Draberia Support Tool only supports our Premium and Teams products and is not intended for use with Endpoint Protection or Endpoint Detection and Response. \n\nPlease contact Draberia Business Support for further assistance.", "Draberia Support Tool Error", "OK", () =>
                {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.ERROR_DIALOG);
                    Messenger.Default.Send(new LockUIMessage { Locked = false });
                });
                return;
            }

            if (NativeMbCleanApi.isTamperProtectionActive())
            {
                await _dialogService.ShowError("Unable to Clean or Repair, Tamper Protection is Enabled. Please disable Tamper Protection, or contact Draberia Support for further assistance.", "Draberia Support Tool Error", "OK", () =>
                {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.ERROR_DIALOG);
                    Messenger.Default.Send(new LockUIMessage { Locked = false });
                });
                return;
            }

            // Here, the OK callback both re-enables Clean and unlocks the UI, marshalled onto the
            // UI thread.
            if (!canDoCleanUp)
            {
                await _dialogService.ShowMessage("No Draberia software found on your machine.", "Draberia Cleanup", "Ok", () =>
                {
                    _telemetryService.SendUserActionStream("Ok", "Advance page", OBJECT_TYPE.ERROR_DIALOG);
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this._enableCleanCommand = true;
                        this.CleanCommand.RaiseCanExecuteChanged();
                        Messenger.Default.Send(new LockUIMessage { Locked = false });
                    });
                });
                return;
            }

            bool wantToDoCleanUp = false;
            string msg = "Are you sure you want to remove all Draberia products? You may need to reboot during the process. ";
            msg += "Afterwards, you will be prompted to reinstall the latest version of Draberia for Windows.";
            // wantToDoCleanUp is set inside the callback and read after the await, so the answer
            // is taken once ShowMessage completes. A true confirmed value records Yes; anything
            // else leaves cleanup cancelled.
            await _dialogService.ShowMessage(msg, "Draberia Cleanup", "Yes", "No", "Yes",
                (confirmed) =>
                {
                    if (confirmed)
                    {
                        _telemetryService.SendUserActionStream("Yes", "Advance page", OBJECT_TYPE.CONFIRM_DIALOG);
                        wantToDoCleanUp = true;
                    }
                    else
                    {
                        _telemetryService.SendUserActionStream("No", "Advance page", OBJECT_TYPE.CONFIRM_DIALOG);
                    }
                });

            if (!wantToDoCleanUp)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this._enableCleanCommand = true;
                    this.CleanCommand.RaiseCanExecuteChanged();
                    Messenger.Default.Send(new LockUIMessage { Locked = false });
                });

                return;
            }

            // Only when elevation reports Allowed does cleanup run in this process; on any other
            // status Clean is enabled again and the UI unlocked.
            var elevateState = new SelfElevationMgr().ElevateSelf("-upgrade");
            // Example: if ElevateSelf("-upgrade") returns any status other than Allowed, nothing
            // is cleaned here and the else branch restores the button and the lock.
            if (elevateState == SelfElevationMgr.Status.Allowed)
            {
                using (DisposableList disposableList = new DisposableList())
                {
                    RepairContext ctx = new RepairContext()
                    {
                        Operation = RepairOperation.Clean,
                        Silent = false,
                    };
                    // Cleanup and reinstall handlers are attached before StartCleanup, so the busy
                    // text can follow the run into a reinstall. tcsTask.Wait then blocks this
                    // worker until the cleanup completes, and only after that are the handlers
                    // detached.
                    AdvancedCleanup cleanup = disposableList.Add(new AdvancedCleanup(_dataService, _dialogService, _progressService, _telemetryService));
                    cleanup.CleanupStarted += OnCleanupStarted;
                    cleanup.CleanupEnded += OnCleanupEnded;
                    cleanup.ReinstallStarted += OnReinstallStarted;
                    cleanup.ReinstallEnded += OnReinstallEnded;
                    ConfigData.CleanBackup = false;
                    ConfigData.GroupId = "";
                    cleanup.StartCleanup(ctx);
                    cleanup.tcsTask.Wait();
                    cleanup.ReinstallStarted -= OnReinstallStarted;
                    cleanup.ReinstallEnded -= OnReinstallEnded;
                    cleanup.CleanupStarted -= OnCleanupStarted;
                    cleanup.CleanupEnded -= OnCleanupEnded;
                    FileLogger.Instance.LogInfo("Exit from StartCleanTask.");
                }
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this._enableCleanCommand = true;
                    this.CleanCommand.RaiseCanExecuteChanged();
                    Messenger.Default.Send(new LockUIMessage { Locked = false });
                });
            }
        }
        /// <summary>
        /// Cleanup and reinstall events arrive on the worker thread running AdvancedCleanup, so
        /// each handler marshals its changes onto the UI thread.
        /// </summary>
        private void OnCleanupStarted(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.IsBusy = true;
                this.BusyText = "Cleanup, please wait...";
            });
        }

        /// <summary>
        /// Both end handlers restore the same state: busy cleared, Clean enabled and the UI
        /// unlocked. Either end event alone is enough to release the page.
        /// </summary>
        private void OnCleanupEnded(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.IsBusy = false;
                _enableCleanCommand = true;
                this.CleanCommand.RaiseCanExecuteChanged();
                Messenger.Default.Send(new LockUIMessage { Locked = false });
            });
        }

        private void OnReinstallStarted(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.IsBusy = true;
                this.BusyText = "Reinstalling, please wait....";
            });
        }

        private void OnReinstallEnded(object sender, EventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.IsBusy = false;
                _enableCleanCommand = true;
                this.CleanCommand.RaiseCanExecuteChanged();
                Messenger.Default.Send(new LockUIMessage { Locked = false });
            });
        }
    }
}
