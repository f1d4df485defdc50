/*
 * Runs the first repair step. The user presses one of six reason buttons, and the matching text is
 * written into the RepairContext received in OnNavigatedTo. That same context is then passed on to
 * the ReasonMore page. Reason texts come from RepairReasonParser once, in the constructor. Button
 * n uses parsed entry n when the list is long enough, and otherwise a fixed English text. Every
 * handler writes into _context, so navigation must have supplied a RepairContext before any button
 * runs.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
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
    public class RepairReasonViewModel : NavigableViewModel
    {
        #region Fields 

        private RepairContext _context;

        private IMultiLevelNavigationService _navigationService;

        private DrabeRia.Libs.ITelemetryService _telemetryService;

        private IDataService _dataService;

        private IDialogService _dialogService;

        /// <summary>
        /// The list is filled once in the constructor, and each button reads it by a fixed position
        /// from 0 to 5.
        /// </summary>
        public List<RepairReasonString> _repairReasonStrings = new List<RepairReasonString>();

        #endregion

        #region Constructor, Destructor

        /// <summary>
        ///     Initializes a new instance of the RepairReasonViewModel class.
        /// </summary>
        public RepairReasonViewModel(IMultiLevelNavigationService navigationService, IDataService dataService, IDialogService dialogService, DrabeRia.Libs.ITelemetryService telemetryService)
        {
            _navigationService = navigationService;
            _dataService = dataService;
            _dialogService = dialogService;
            _telemetryService = telemetryService;

            // parse the repair reason
            var parser = new RepairReasonParser();
            // Parsing runs once per view model instance. If it yields fewer than six entries, the
            // buttons past the end of the list use their built-in text.
            parser.ParseRepairReasons();
            _repairReasonStrings.AddRange(parser.RepairReasonStrings);

            RepairMBNotOpeningCommand = new RelayCommand(ExecuteRepairMBNotOpeningCommand);
            RepairRtpNotOnCommand = new RelayCommand(ExecuteRepairRtpNotOnCommand);
            RepairInstallErrorCommand = new RelayCommand(ExecuteRepairInstallErrorCommand);
            RepairMBNotListedCommand = new RelayCommand(ExecuteRepairMBNotListedCommand);
            RepairMBCrashCommand = new RelayCommand(ExecuteRepairMBCrashCommand);
            RepairReasonOtherCommand = new RelayCommand(ExecuteRepairReasonOtherCommand);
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
        #endregion

        #region RepairMBNotOpeningCommand

        public RelayCommand RepairMBNotOpeningCommand { get; private set; }

        private void ExecuteRepairMBNotOpeningCommand()
        {
            // A parsed entry's two strings are joined by one space and added onto the current
            // RepairReasons, while the fallback text replaces it. For example, with three parsed
            // entries the first three buttons use parsed text and the last three fall back.
            if (_repairReasonStrings.Count > 0)
                _context.RepairReasons += _repairReasonStrings[0].ReasonString1 + " " + _repairReasonStrings[0].ReasonString2;
            else
                _context.RepairReasons = "Draberia won't open";

            // The same context object moves on, so the product choices made before this page
            // travel along with the reason.
            _navigationService.NavigateTo(RepairPage.ReasonMore, _context);
        }
        #endregion

        #region RepairRtpNotOnCommand

        public RelayCommand RepairRtpNotOnCommand { get; private set; }

        private void ExecuteRepairRtpNotOnCommand()
        {
            // Index 1 needs at least two parsed entries, and the same count rule applies to each
            // later button.
            if (_repairReasonStrings.Count > 1)
                _context.RepairReasons += _repairReasonStrings[1].ReasonString1 + " " + _repairReasonStrings[1].ReasonString2;
            else
                _context.RepairReasons = "Realtime protection won't turn on";

            _navigationService.NavigateTo(RepairPage.ReasonMore, _context);
        }
        #endregion

        #region RepairInstallErrorCommand

        public RelayCommand RepairInstallErrorCommand { get; private set; }

        private void ExecuteRepairInstallErrorCommand()
        {
            // Index 2 needs at least three parsed entries.
            if (_repairReasonStrings.Count > 2)
                _context.RepairReasons += _repairReasonStrings[2].ReasonString1 + " " + _repairReasonStrings[2].ReasonString2;
            else
                _context.RepairReasons = "There was an error during upgrade/install";

            _navigationService.NavigateTo(RepairPage.ReasonMore, _context);
        }
        #endregion

        #region RepairMBNotListedCommand

        public RelayCommand RepairMBNotListedCommand { get; private set; }

        private void ExecuteRepairMBNotListedCommand()
        {
            // Index 3 needs at least four parsed entries.
            if (_repairReasonStrings.Count > 3)
                _context.RepairReasons += _repairReasonStrings[3].ReasonString1 + " " + _repairReasonStrings[3].ReasonString2;
            else
                _context.RepairReasons = "Draberia isn't showing up";

            _navigationService.NavigateTo(RepairPage.ReasonMore, _context);
        }
        #endregion

        #region RepairMBCrashCommand

        public RelayCommand RepairMBCrashCommand { get; private set; }

        private void ExecuteRepairMBCrashCommand()
        {
            // Index 4 needs at least five parsed entries.
            if (_repairReasonStrings.Count > 4)
                _context.RepairReasons += _repairReasonStrings[4].ReasonString1 + " " + _repairReasonStrings[4].ReasonString2;
            else
                _context.RepairReasons = "Draberia keeps crashing";

            _navigationService.NavigateTo(RepairPage.ReasonMore, _context);
        }
        #endregion

        #region RepairReasonOtherCommand

        public RelayCommand RepairReasonOtherCommand { get; private set; }

        private void ExecuteRepairReasonOtherCommand()
        {
            // Index 5 needs all six entries, and the fallback labels this choice "Other".
            if (_repairReasonStrings.Count > 5)
                _context.RepairReasons += _repairReasonStrings[5].ReasonString1 + " " + _repairReasonStrings[5].ReasonString2;
            else
                _context.RepairReasons = "Other";

            _navigationService.NavigateTo(RepairPage.ReasonMore, _context);
        }
        #endregion

        // Navigation Service Callback
        public override void OnNavigatedTo(object parameter = null)
        {
            // The as cast gives null for any parameter that is not a RepairContext, including the
            // default null. The reason handlers all write into whatever is stored here.
            _context = parameter as RepairContext;
        }
    }
}
