/*
 * Backs the page for finding an existing support ticket by email and case number, then moving on
 * to log collection for the chosen ticket. Field validation runs through the IDataErrorInfo
 * indexer, which trims the input and sets two flags that SearchCommand's can-execute check reads.
 * A search calls the ticket service with a callback that refills TicketList, stores the inputs in
 * ConfigData when a list arrives, and shows an error dialog for failure or network statuses. Next
 * stores the selected ticket's id, locks the UI through the messenger and navigates to log
 * collection; every command sends a telemetry event before acting.
 */
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using seltevan.Model;
using DrabeRia.JSON;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    public class SearchTicketViewModel : NavigableViewModel, IDataErrorInfo
    {
        public const string EmailPropertyName = "Email";
        public const string TicketIdPropertyName = "TicketId";
        public const string SelectedTicketPropertyName = "SelectedTicket";
        public const string IsBusyPropertyName = "IsBusy";
        public const string BusyTextPropertyName = "BusyText";

        private readonly IDialogService _dialogService;
        private readonly IMultiLevelNavigationService _navigationService;
        private readonly ISearchTicket _searchTicketService;
        private readonly ITelemetryService _telemetryService;
        /// <summary>
        /// The search callback clears and refills this same collection instead of replacing it, so
        /// the binding sees item changes.
        /// </summary>
        public ObservableCollection<TicketInfo> TicketList { get; set; }
        private string _email = string.Empty;
        private string _ticketId = string.Empty;
        /// <summary>
        /// bEmailOk is set true in the constructor while bCaseNumberOk starts false, so searching
        /// stays disabled until the case number has passed validation.
        /// </summary>
        private bool bEmailOk;
        private bool bCaseNumberOk;
        private TicketInfo _selectedTicket;
        private bool _isBusy;
        private string _busyText;

        public SearchTicketViewModel(IDialogService dialogService, ISearchTicket searchTicketService, ITelemetryService telemetryService, IMultiLevelNavigationService navigationService)
        {
            // Prefills the fields from ConfigData, which the search callback updates whenever a
            // ticket list comes back, so the last used values reappear.
            _ticketId = ConfigData.TicketId;
            _email = ConfigData.EmailAddress;

            TicketList = new ObservableCollection<TicketInfo>();
            bEmailOk = true;

            _dialogService = dialogService;
            _searchTicketService = searchTicketService;
            _telemetryService = telemetryService;
            _navigationService = navigationService;
        }

        public override void OnNavigatedTo(object parameter = null)
        {
        }

        public override void OnNavigatingFrom(object parameter = null)
        {
        }

        public string Email
        {
            get
            {
                return _email;
            }

            set
            {
                value = new string(value.Where(c => c <= 127).ToArray()); // Filter out non-plain text

                if (_email == value)
                {
                    return;
                }

                string oldValue = _email;
                _email = value;

                RaisePropertyChanged(EmailPropertyName, oldValue, value, true);
            }
        }

        public string TicketId
        {
            get
            {
                return _ticketId;
            }

            set
            {
                // Uses the same filter as Email; the digits-only check in the indexer then runs on
                // the filtered text.
                value = new string(value.Where(c => c <= 127).ToArray()); // Filter out non-plain text

                if (_ticketId == value)
                {
                    return;
                }

                string oldValue = _ticketId;
                _ticketId = value;

                RaisePropertyChanged(TicketIdPropertyName, oldValue, value, true);
            }
        }

        public TicketInfo SelectedTicket
        {
            get
            {
                return _selectedTicket;
            }

            set
            {
                if (_selectedTicket == value)
                {
                    return;
                }

                TicketInfo oldValue = _selectedTicket;
                _selectedTicket = value;
              
                RaisePropertyChanged(SelectedTicketPropertyName, oldValue, value, true);               
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                Set(IsBusyPropertyName, ref _isBusy, value);
            }
        }

        public string BusyText
        {
            get
            {
                return _busyText;
            }
            set
            {
                Set(BusyTextPropertyName, ref _busyText, value);
            }
        }

        private RelayCommand<object> _searchCommand;

        public RelayCommand<object> SearchCommand
        {
            get
            {
                return _searchCommand
                    ?? (_searchCommand = new RelayCommand<object>(ExecuteSearchCommand, CanExecuteSearchCommand));
            }
        }

        private void ExecuteSearchCommand(object parameter)
        {
            _telemetryService.SendUserActionStream("Search", "Query ticket page", OBJECT_TYPE.BUTTON);
            // Clears the selection through the field, not the property, so no PropertyChanged is
            // raised; CanExecuteNextCommand reads the field.
            _selectedTicket = null;
            IsBusy = true;
            BusyText = "Looking up existing ticket, please wait";
            // The callback receives the list and a status. IsBusy is reset first, so the busy
            // indicator clears whatever the outcome.
            _searchTicketService.GetTicketList(Email, TicketId, async (ticketList, status) =>
            {
                IsBusy = false;
                TicketList.Clear();
                // A null list leaves TicketList empty and keeps the stored ticket id and email.
                // Only a non-null list, even an empty one, overwrites them.
                if (ticketList != null)
                {
                    ConfigData.TicketId = TicketId;
                    ConfigData.EmailAddress = Email;
                    foreach (TicketInfo ticketInfo in ticketList)
                    {
                        TicketList.Add(ticketInfo);
                    }
                }

                // Only Failure and NetworkDown show a dialog, and any other status ends silently;
                // the dialog callbacks record the user's Ok click.
                switch (status)
                {
                    case TicketSearchStatus.Failure:
                        await _dialogService.ShowError("Couldn't find a ticket using the information provided, please verify the information and try again.", "Invalid information", null, () =>
                        {
                            _telemetryService.SendUserActionStream("Ok", "Query ticket page", OBJECT_TYPE.ERROR);
                        });
                        break;
                    case TicketSearchStatus.NetworkDown:
                        await _dialogService.ShowError("We were unable to find a ticket due to a network problem.\n\nIf the issue persists, click the Previous button and use Advanced Options or contact Draberia Support for further assistance.", "Network Problem", null, () =>
                        {
                            _telemetryService.SendUserActionStream("Ok", "Query ticket page", OBJECT_TYPE.NETWORK_CONNECTION_DOWN);
                        });
                        break;
                    default:
                        break;
                }
            });
        }

        private bool CanExecuteSearchCommand(object parameter)
        {
            // Apart from bEmailOk's initial value, both flags are set only by the validation
            // indexer, so the button enables once the view has validated both fields.
            return bEmailOk && bCaseNumberOk;
        }

        private RelayCommand _nextCommand;

        public RelayCommand NextCommand
        {
            get
            {
                return _nextCommand
                    ?? (_nextCommand = new RelayCommand(() =>
                    {
                        ExecuteNextCommand();
                    }, CanExecuteNextCommand));
            }
        }

        /// <summary>
        /// Reads _selectedTicket.ticket_id, so it relies on a selected ticket; NextCommand runs it
        /// only when CanExecuteNextCommand reports one.
        /// </summary>
        public void ExecuteNextCommand()
        {
            _telemetryService.SendUserActionStream("Next", "Query ticket page", OBJECT_TYPE.BUTTON);
            ConfigData.TicketId = _selectedTicket.ticket_id;
            // Broadcasts a lock request on the default messenger before navigation starts.
            Messenger.Default.Send(new LockUIMessage { Locked = true });
            // The options tell the log collection page to upload and where to go afterwards.
            _navigationService.NavigateTo(ExistingTicketsPage.LogCollection, new LogCollectionOptions { NextPage = ExistingTicketsPage.Finished, UploadLogs = true });

        }

        private bool CanExecuteNextCommand()
        {
            if (_selectedTicket != null)
            {
                return true;
            }
            return false;           
        }

        private RelayCommand _backCommand;

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand
                    ?? (_backCommand = new RelayCommand(
                    () =>
                    {
                        _telemetryService.SendUserActionStream("Previous", "Query ticket page", OBJECT_TYPE.BUTTON);

                        // Navigates to GetStartedPage.Land regardless of how this page was
                        // reached.
                        _navigationService.NavigateTo(GetStartedPage.Land);
                    }));
            }
        }

        private RelayCommand _getHelpCommand;

        public RelayCommand GetHelpCommand
        {
            get
            {
                return _getHelpCommand
                    ?? (_getHelpCommand = new RelayCommand(
                    () =>
                    {
                        _telemetryService.SendUserActionStream("Get Help", "Query ticket page", OBJECT_TYPE.BUTTON);
                        _navigationService.NavigateTo(GetStartedPage.GetHelp);
                    }));
            }
        }

        /// <summary>
        /// IDataErrorInfo indexer: a non-empty string is the error shown for that property, and the
        /// empty string means valid. Reading it also trims the field through its setter and updates
        /// the matching flag, so validation has side effects.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (EmailPropertyName == columnName)
                {
                    Email = Email.Trim();
                    if (!EmailValidation.IsValidEmail(Email))
                    {
                        bEmailOk = false;
                        return "Please enter a valid email";
                    }
                    bEmailOk = true;
                }
                else if (TicketIdPropertyName == columnName)
                {
                    TicketId = TicketId.Trim();
                    if (string.IsNullOrEmpty(TicketId))
                    {
                        bCaseNumberOk = false;
                        return "Case number cannot be empty.";
                    }
              
                    // After trimming, only ASCII digits pass: ' 12345 ' becomes '12345' and
                    // passes, while '12-345' sets the flag false and returns the digits message.
                    if (!Regex.IsMatch(TicketId, "^[0-9]+$"))
                    {
                        bCaseNumberOk = false;
                        return "Please enter digits only";
                    }
                    bCaseNumberOk = true;

                }
                // An empty string means no error, including for any property name other than Email
                // and TicketId.
                return "";
            }
        }

        public string Error
        {
            // There is no object-level error; all messages come from the per-property indexer.
            get { return string.Empty; }
        }
    }
}
