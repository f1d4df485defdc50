/*
 * Runs the second repair step. After the user has picked a reason and may have typed a
 * description, it checks the installed products and either hands the RepairContext to the progress
 * page or stops with a dialog or by exiting. The repair button handler and StartRepair each wait
 * for the data service's installed-product lookup. Both read two flags from the lookup's list:
 * whether anything is installed, and whether an entry with ProductId 1024 and a version is
 * present. An active tamper protection stops either path. StartRepair runs on a pool thread,
 * either after the button or for an unattended start, so it pushes busy state and navigation
 * through DispatcherHelper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using DrabeRia.Libs;
using seltevan.Helpers;
using seltevan.Model;

namespace seltevan.ViewModel
{
    /// <summary>
    ///     This class contains properties that the main View can data bind to.
    ///     <para>
    ///         Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    ///     </para>
    /// </summary>
    public class RepairReasonMoreViewModel : NavigableViewModel
    {
        #region Fields

        private IMultiLevelNavigationService _navigationService;

        private ITelemetryService _telemetryService;

        private IDataService _dataService;

        private IDialogService _dialogService;

        /// <summary>
        /// Set in OnNavigatedTo from a RepairContext parameter, or for both products by the silent
        /// start.
        /// </summary>
        private RepairContext _repairContext;

        #endregion

        #region Constructor, Destructor

        /// <summary>
        ///     Initializes a new instance of the RepairReasonMoreViewModel class.
        /// </summary>
        public RepairReasonMoreViewModel(IMultiLevelNavigationService navigationService, IDataService dataService,
            IDialogService dialogService, ITelemetryService telemetryService)
        {
            _navigationService = navigationService;
            _dataService = dataService;
            _dialogService = dialogService;
            _telemetryService = telemetryService;

            // The repair button's CanExecute reads _enableRepairCommand, so changing that field
            // only affects the button after RaiseCanExecuteChanged is called.
            RepairCommand = new RelayCommand(ExecuteRepairCommand, () => _enableRepairCommand);
            BackCommand = new RelayCommand(ExecuteBackCommand);
        }

        #endregion
        #region View Properties 

        public const string IsBusyPropertyName = "IsBusy";

        private bool _isBusy;

        /// <summary>
        /// Sets and gets the IsBusy property.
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

        public const string BusyTextPropertyName = "BusyText";

        private string _busyText = string.Empty;

        /// <summary>
        /// Sets and gets the BusyText property.
        /// </summary>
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

        public const string DescriptionPropertyName = "Description";

        private string _description = string.Empty;

        /// <summary>
        /// Sets and gets the Description property.
        /// </summary>
        public string Description {
            get
            {
                return _description;
            }
            set
            {
                // Input is trimmed before it is stored, so "  slow  " is kept as "slow" and
                // whitespace-only input becomes empty. The change notification fires only when the
                // trimmed value differs from the current one.
                value = value.Trim();
                if (string.IsNullOrEmpty(value))
                    value = "";
                
                Set(() => Description, ref _description, value);
            }
        }
        #endregion

        #region RepairCommand

        private bool _enableRepairCommand = true;

        public RelayCommand RepairCommand { get; private set; }

        /// <summary>
        /// This is async void because it serves as the RelayCommand handler. It makes the endpoint,
        /// tamper and not-found decisions itself before StartRepair runs, and StartRepair then
        /// repeats the same checks.
        /// </summary>
        private async void ExecuteRepairCommand()
        {
            // check for installed draberia program
            if (!_dataService.GetInstalledProductsCompleted()) {
                // first check if GetInstalledProducts() is completed
                // if it's not complete, wait for the task
                DispatcherHelper.CheckBeginInvokeOnUI(() => {
                    // The busy overlay appears only while the lookup is still running, and it is
                    // cleared once the flags have been read below.
                    IsBusy = true;
                    BusyText = "Looking for installed Draberia products...";
                });

                // wait until get installed products complete, off the UI thread
                await Task.Run(() => _dataService.WaitGetInstalledProducts());
            }

            bool canDoRepair = false;
            bool endpointAgent = false;

             // The callback sets both flags that the branches below read. An empty list leaves
             // canDoRepair false, and endpointAgent becomes true only for an entry with ProductId
             // 1024u and a non-empty Version.
             _dataService.GetInstalledProducts((list) =>
            {
                canDoRepair = list.Count != 0;
                endpointAgent = list.Any(a => a.ProductId == 1024u && (!string.IsNullOrEmpty(a.Version)));
                  
            });

            // stop animation
            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                IsBusy = false;
            });

            // The endpoint case is checked before everything else. After the error dialog, the
            // repair page is hidden and the Finished page opens with a FailToCreate status,
            // without the tamper protection check.
            if (endpointAgent) { 
                  await _dialogService.ShowError("This version of the Draberia Support Tool only supports our Premium and Teams products and is not intended for use with Endpoint Protection or Endpoint Detection and Response. \n\nPlease contact Draberia Business Support for further assistance.",
            "Draberia Support Tool Error", "OK",
           () => {
                      _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.DIALOG_BUTTON);
                  });

                  DispatcherHelper.CheckBeginInvokeOnUI(() =>
                  {
                      // The repair page is hidden by a message before navigating. The no-software
                      // branch below ends with the same two steps.
                      Messenger.Default.Send<RepairPageMessage>(new RepairPageMessage { Show = false });
                      _navigationService.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions
                      {
                          ExistingTicket = false,
                          TicketStatus = TicketStatusEnum.FailToCreate
                      });
                  });
            }
            else
            {
                // check for tamper protection
                if (NativeMbCleanApi.isTamperProtectionActive())
                {
                    await _dialogService.ShowError("Unable to Clean or Repair, Tamper Protection is Enabled. Please disable Tamper Protection, or contact Draberia Support for further assistance.",
                    "Draberia Support Tool Error", "OK",
                    () => {
                        _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.DIALOG_BUTTON);
                    });
                    // Returning here leaves _enableRepairCommand untouched, so the button stays
                    // usable for another try once tamper protection is off.
                    return;
                }

                // endpointAgent is already false in this branch, so canDoRepair alone decides
                // between starting the repair and showing the not-found message.
                if (canDoRepair && !endpointAgent) {
                    _telemetryService.SendUserActionStream("Repair", "Repair page", OBJECT_TYPE.BUTTON);

                    // The reason and the description each go out as their own telemetry event.
                    // With reason "Other" and description "slow", the second event's text is
                    // "Repair Description - Other: slow". With no reason it is just "Repair
                    // Description - slow".
                    if (!string.IsNullOrEmpty(_repairContext.RepairReasons))
                    {
                        // log the repair reason
                        _telemetryService.SendUserActionStream("Repair Reason - " + _repairContext.RepairReasons, "Repair page", OBJECT_TYPE.BUTTON);
                    }

                    string description = Description.Trim();
                    if (!string.IsNullOrEmpty(description))
                    {
                        // log the repair description
                        string desc = "Repair Description - ";
                        if (!string.IsNullOrEmpty(_repairContext.RepairReasons)) {
                            desc += _repairContext.RepairReasons + ": ";
                        }

                        desc += description;
                        _telemetryService.SendUserActionStream(desc, "Repair Description", OBJECT_TYPE.BUTTON);
                    }

                    // Repair button is pressed
                    _enableRepairCommand = false;
                    // The flag was cleared on the line above. Raising CanExecuteChanged greys out
                    // the button so a second press cannot start another repair while this one is
                    // underway.
                    RepairCommand.RaiseCanExecuteChanged();

                    // start the repair process
                    await Task.Factory.StartNew(() => {
                        // StartRepair is async void, so the awaited task completes as soon as
                        // StartRepair returns to its caller at its first await or at its end.
                        StartRepair(false);
                    });
                }
                else
                {
                    // The dialog callback turns the button back on through the UI thread. The
                    // navigation to the Finished page follows once the awaited dialog call has
                    // completed.
                    await _dialogService.ShowMessage("No Draberia software found on your machine.",
                                        "Draberia Repair",
                                        "Ok",
                            () => {
                                _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.DIALOG_BUTTON);
                                
                                // re-enable repair button
                                DispatcherHelper.CheckBeginInvokeOnUI(() => {
                                    _enableRepairCommand = true;
                                    RepairCommand.RaiseCanExecuteChanged();
                                });
                            });

                    // Navigate to Get Started page
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        Messenger.Default.Send<RepairPageMessage>(new RepairPageMessage { Show = false });
                        _navigationService.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions
                        {
                            ExistingTicket = false,
                            TicketStatus = TicketStatusEnum.FailToCreate
                        });
                    });
                }
            }
            
        }
        #endregion

        #region BackCommand

        public RelayCommand BackCommand { get; private set; }

        /// <summary>
        /// Only the two product choices are copied into the fresh context, so the Silent, Operation
        /// and RepairReasons values gathered on this page are not carried back.
        /// </summary>
        private void ExecuteBackCommand()
        {
            // Going back returns to the reason picker with the chosen products and no reason yet.
            _navigationService.NavigateTo(RepairPage.Reason, new RepairContext { RepairSolsalix = _repairContext.RepairSolsalix, RepairPrivacy = _repairContext.RepairPrivacy });
        }
        #endregion

        // Navigation Service Callback
        public override void OnNavigatedTo(object parameter = null)
        {
            // when requested, automatically start Repair process
            if (parameter is bool && ((bool)parameter)) {
                // The button is disabled first, so the user cannot start a second repair while the
                // unattended one is on its way.
                _enableRepairCommand = false;
                RepairCommand.RaiseCanExecuteChanged();
                // No reason page came first, so the unattended repair covers both products.
                _repairContext = new RepairContext { RepairSolsalix = true, RepairPrivacy = true };

                // This task is not awaited, so OnNavigatedTo returns at once. A bool parameter is
                // not a RepairContext, so the check below leaves the context built here in place.
                Task.Factory.StartNew(() => {
                    StartRepair(true);
                });
            }

            //Data From Repair Reason View
            if (parameter is RepairContext repairContext)
                _repairContext = repairContext;
        }

        #region Private method
        /// <summary>
        /// Both callers start this on a pool thread, which is why it blocks on the lookup directly
        /// and routes every UI change through DispatcherHelper. When silent is true, the endpoint
        /// and nothing-installed cases shut the application down instead of showing a dialog. The
        /// tamper protection dialog is shown in either mode.
        /// </summary>
        private async void StartRepair(bool silent=false)
        {
            // check for installed draberia program
            if (!_dataService.GetInstalledProductsCompleted())
            {
                // first check if GetInstalledProducts() is completed
                // if it's not complete, wait for the task
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    IsBusy = true;
                    BusyText = "Looking for installed Draberia products...";
                });
                // This blocking wait happens on the background thread, so the busy overlay queued
                // above can still be drawn.
                _dataService.WaitGetInstalledProducts();
            }

            bool canDoRepair = false;
            bool endpointAgent = false;
            // The flags are derived exactly as in ExecuteRepairCommand: any entry allows a repair,
            // and the 1024u entry with a version marks the endpoint case.
            _dataService.GetInstalledProducts((list) =>
            {
                canDoRepair = list.Count != 0;
                endpointAgent = list.Any(a => a.ProductId == 1024u && (!string.IsNullOrEmpty(a.Version)));
            });


            // stop animation
            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                IsBusy = false;
            });

            if (endpointAgent)
            {
                if (silent)
                {
                    // exit the app
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // SkipConfirmation is set so that leaving the app does not stop to ask the
                        // user before Shutdown runs.
                        Messenger.Default.Send<ExitConfirmationMessage>(new ExitConfirmationMessage { SkipConfirmation = true });
                        System.Windows.Application.Current.Shutdown();
                    });
                }
                else
                {

                    await _dialogService.ShowError("This is the consumer version of the Draberia Support Tool and is not supported for use with Draberia for Business products. Please contact Malware Business Support for further assistance.",
                    "Draberia Support Tool Error", "OK",
                   () => {
                       _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.DIALOG_BUTTON);

                   });
                }
            }
            else
            { 

                // check for tamper protection
                if (NativeMbCleanApi.isTamperProtectionActive())
                {
                    // The method then returns without navigating and leaves the current page in
                    // place, even for an unattended start.
                    await _dialogService.ShowError("Unable to Clean or Repair, Tamper Protection is Enabled. Please disable Tamper Protection, or contact Draberia Support for further assistance.",
                    "Draberia Support Tool Error", "OK",
                    () => {
                        _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.DIALOG_BUTTON);
                    });
                    return;
                }

                if (canDoRepair && !endpointAgent) {
                          // start repair process in progress page
                    DispatcherHelper.CheckBeginInvokeOnUI(() => {
                        // Silent and Operation are written onto the same context object on the UI
                        // thread just before that object is handed to the progress page.
                        _repairContext.Silent = silent;
                        _repairContext.Operation = RepairOperation.Repair;
                        _navigationService.NavigateTo(RepairPage.Progress, _repairContext);
                    });
                }
                else
                {
                    if (silent)
                    {
                        // exit the app
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            Messenger.Default.Send<ExitConfirmationMessage>(new ExitConfirmationMessage { SkipConfirmation = true });
                            System.Windows.Application.Current.Shutdown();
                        });
                    }
                    else
                    {
                        // This path is the interactive one only. The dialog callback re-enables
                        // the repair button, much as in ExecuteRepairCommand.
                        await _dialogService.ShowMessage("No Draberia software found on your machine.",
                                "Draberia Repair",
                                "Ok",
                    () => {
                        _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.DIALOG_BUTTON);

                            // re-enable repair button
                            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                            _enableRepairCommand = true;
                            RepairCommand.RaiseCanExecuteChanged();
                        });
                    });
                    }

                    // Navigate to Get Started page
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // This navigation is queued in both the silent and the interactive
                        // not-found case. In the silent case it follows the queued shutdown
                        // request.
                        Messenger.Default.Send<RepairPageMessage>(new RepairPageMessage { Show = false });
                        _navigationService.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions
                        {
                            ExistingTicket = false,
                            TicketStatus = TicketStatusEnum.FailToCreate
                        });
                    });
                }
            }

        }
        #endregion
    }
}
