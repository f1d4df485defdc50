/*
 * Handles the landing page's two choices, a repair path and a log-upload path, and each one first
 * logs the user action to telemetry. The repair command waits for the installed-product scan and
 * reads the product list through a callback. It then ends in one of four ways: an error when an
 * endpointAgent product is present, an error when tamper protection is active, navigation to the
 * repair product page, or a message followed by the finished page. The upload command goes to the
 * existing-tickets page on Windows 8 or later outside safe mode; otherwise it locks the UI and
 * opens log collection in save-only mode.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using seltevan.Model;
using GalaSoft.MvvmLight.Threading;
using DrabeRia.Libs;
using System.Windows.Forms;

namespace seltevan.ViewModel
{
    public class LandingPageViewModel : NavigableViewModel
    {
        private IMultiLevelNavigationService _navigationService;
        private ITelemetryService            _telemetryService;
        private IDataService                 _dataService;
        private IDialogService               _dialogService;

        public const string IsBusyPropertyName = "IsBusy";
        private bool _isBusy = false;

        public const string BusyTextPropertyName = "BusyText";
        private string _busyText = string.Empty;

        public LandingPageViewModel(IMultiLevelNavigationService navigationService, IDataService dataService, IDialogService dialogService, ITelemetryService telemetryService)
        {
            _navigationService = navigationService;
            _dataService = dataService;
            _dialogService = dialogService;
            _telemetryService = telemetryService;

            GoToRepairCommand = new RelayCommand(ExecuteGoToRepairCommand);
            GoToUploadLogsCommand = new RelayCommand(ExecuteGoToUploadLogsCommand);
        }

        public bool IsBusy
        {
            get { return _isBusy; }

            set { Set(() => IsBusy, ref _isBusy, value); }
        }

        public string BusyText
        {
            get { return _busyText; }

            set { Set(() => BusyText, ref _busyText, value); }
        }

        public RelayCommand GoToRepairCommand { get; private set; }

        private async void ExecuteGoToRepairCommand()
        {
            _telemetryService.SendUserActionStream("No Ticket", "Landing page", OBJECT_TYPE.NONE);

            // Waits off the UI thread until the installed-product scan finishes, so the callback
            // below sees a complete list; the busy text is shown only when a wait is actually needed.
            if (!_dataService.GetInstalledProductsCompleted())
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => { IsBusy = true; BusyText = "Looking for installed Draberia products..."; });
                await System.Threading.Tasks.Task.Run(() => _dataService.WaitGetInstalledProducts());
            }

            // Both flags start false, so if the callback leaves them unset the method ends in the
            // no-software branch. canDoRepair is true for any non-empty list; endpointAgent needs
            // an entry with ProductId 1024 and a non-empty Version.
            bool canDoRepair = false;
            bool endpointAgent = false;
            _dataService.GetInstalledProducts((list) => { 
                canDoRepair = list.Count != 0;
                endpointAgent = list.Any(a => a.ProductId == 1024 && !string.IsNullOrEmpty(a.Version));
            });
            // Cleared on every path, whether or not the wait above set it, and before any dialog
            // is shown.
            DispatcherHelper.CheckBeginInvokeOnUI(() => { IsBusy = false; });

            // The endpointAgent check comes first, so that error wins even when tamper protection
            // is also active; the tamper check runs only when no such product was found.
            if (endpointAgent)
            {
                await _dialogService.ShowError("This version of the Draberia Support Tool only supports our Premium and Teams products and is not intended for use with Endpoint Protection or Endpoint Detection and Response. \n\nPlease contact Draberia Business Support for further assistance.", "Draberia Support Tool Error", "OK", () => { _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.BUTTON); });
            }
            else if (NativeMbCleanApi.isTamperProtectionActive())
            {
                await _dialogService.ShowError("Unable to Clean or Repair, Tamper Protection is Enabled. Please disable Tamper Protection, or contact Draberia Support for further assistance.", "Draberia Support Tool Error", "OK", () => { _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.BUTTON); });
            }
            else if (canDoRepair && !endpointAgent)
            {
                _navigationService.NavigateTo(MainViewPage.Repair, RepairPage.Product);
            }
            else
            {
                // After the message is dismissed, RepairPageMessage with Show false makes the main
                // view swap the repair button for the getting-started button, and the run ends on
                // the finished page with FailToCreate.
                await _dialogService.ShowMessage("No Draberia software found on your machine.", "Draberia Repair", "Ok", () => { _telemetryService.SendUserActionStream("Ok", "Repair page", OBJECT_TYPE.BUTTON); });
                DispatcherHelper.CheckBeginInvokeOnUI(() => {
                    Messenger.Default.Send<RepairPageMessage>(new RepairPageMessage() { Show = false });
                    _navigationService.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions() {ExistingTicket = false, TicketStatus = TicketStatusEnum.FailToCreate});
                });
            }
           
        } 

        public RelayCommand GoToUploadLogsCommand { get; private set; }

        private void ExecuteGoToUploadLogsCommand()
        {
            _telemetryService.SendUserActionStream("Upload Logs", "Landing page", OBJECT_TYPE.NONE);

            // SystemInformation.BootMode is FailSafe in safe mode, so this branch needs both
            // Windows 8 or later and a non-safe-mode boot; anything else falls through to local
            // log collection.
            if (new TargetPlatform(null).GetSystemVersion() >= TargetPlatform.WINDOWS_VERSION.WINDOWS_8 && SystemInformation.BootMode != BootMode.FailSafe)
            {
                _navigationService.NavigateTo(MainViewPage.ExistingTickets);
                return;
            }
           
            // The lock disables the main view's navigation commands. On success it stays on here,
            // and EndCollection on the log collection page sends the unlock; only the catch below
            // unlocks directly.
            Messenger.Default.Send<LockUIMessage>(new LockUIMessage() { Locked = true });
            try
            {
                _navigationService.NavigateTo(MainViewPage.Advanced);
                // Two-level navigation: the Advanced section first, then its log-collection
                // sub-page with options that save instead of upload and name Actions as the page
                // to return to.
                _navigationService.NavigateTo(AdvancedPage.LogCollection, new LogCollectionOptions() {NextPage = AdvancedPage.Actions, UploadLogs = false});
            }
            catch (AggregateException ae)
            {
                foreach (var e in ae.InnerExceptions)
                {
                    FileLogger.Instance.LogError(ae.Message + " " + e.Message);
                }
                Messenger.Default.Send<LockUIMessage>(new LockUIMessage() { Locked = false });
            }

        }
      
        public override void OnNavigatedTo(object parameter = null)
        {
        }
    }
}
