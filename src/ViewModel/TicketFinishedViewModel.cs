/*
 * Backs the page shown after a ticket flow ends. On arrival it unlocks the UI, copies the status
 * and the existing-ticket flag from a TicketFinishedOptions parameter, sets fixed header and
 * message text and sends an exit-confirmation message. On leaving it chooses the next page from
 * the stored flag, so OnNavigatedTo must run before OnNavigatingFrom for that choice to reflect
 * the options. The single command starts a process for a fixed web address.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using DrabeRia.Libs;
using System.Diagnostics;

namespace seltevan.ViewModel
{
    /// <summary>
    /// This class contains properties that the TicketFinished page can data bind to.
    /// <para>
    /// See http://www.mvvmlight.net
    /// </para>
    /// </summary>
    public class TicketFinishedViewModel : NavigableViewModel
    {
        /// <summary>
        /// Copied from the navigation options and read only when leaving the page; stays false if
        /// the page is entered without options.
        /// </summary>
        private bool _existingTicket = false;
        private IMultiLevelNavigationService _navigationService;

        public const string TicketStatusPropertyName = "TicketStatus";
        /// <summary>
        /// Reported as FailToCreate until options arrive in OnNavigatedTo.
        /// </summary>
        private TicketStatusEnum _ticketStatus = TicketStatusEnum.FailToCreate;

        public const string HeaderPropertyName = "Header";
        private string _header = null;

        public const string MessagePropertyName = "Message";
        private string _message = null;

        public const string NewTicketVisiblePropertyName = "NewTicketVisible";
        private bool _newTicketVisible = true;

        /// <summary>
        /// Initializes a new instance of the TicketFinishedViewModel class.
        /// </summary>
        public TicketFinishedViewModel(IMultiLevelNavigationService navigationService)
        {
            _navigationService = navigationService;

            // No can-execute predicate is given, so the command is always enabled; the false
            // argument is MvvmLight's keep-target-alive flag, so the command holds its method
            // target weakly.
            CreateTicketCommand = new RelayCommand(ExecuteCreateTicketCommand, false);

            // Design-time text only; at run time Header and Message stay null until OnNavigatedTo
            // receives options.
            if (IsInDesignModeStatic)
            {
                // Code runs in Blend --> create design time data.
                _header = "Logs have been upload successfully";
                _message = "Draberia support will review the logs you have submitted and reach out with further details regarding your ticket.";
            }
        }

        /// <summary>
        /// Sets and gets the TicketStatus property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public TicketStatusEnum TicketStatus
        {
            get { return _ticketStatus; }

            // Set raises PropertyChanged only when the new value differs from the stored one.
            set { Set(() => TicketStatus, ref _ticketStatus, value); }
        }

        /// <summary>
        /// Sets and gets the Header property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public string Header
        {
            get { return _header; }

            set { Set(() => Header, ref _header, value); }
        }

        /// <summary>
        /// Sets and gets the Message property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public string Message
        {
            get { return _message; }

            set { Set(() => Message, ref _message, value); }
        }

        /// <summary>
        /// Unlike the other properties, this one is also written through its backing field, which
        /// raises no notification by itself.
        /// </summary>
        public bool NewTicketVisible
        {
            get { return _newTicketVisible; }
            set { Set(() => NewTicketVisible, ref _newTicketVisible, value); }
        }

        #region Commands

        public RelayCommand CreateTicketCommand { get; private set; }

        /// <summary>
        /// Runs when the bound control invokes CreateTicketCommand; it starts a process for a fixed
        /// web address.
        /// </summary>
        private void ExecuteCreateTicketCommand()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://account.example/en/login"));
            }
            catch (System.Exception)
            {

            }
        }

        #endregion

        public override void OnNavigatedTo(object parameter)
        {
            // Sent first and whatever the parameter is, so the UI is unlocked even when no options
            // arrive.
            Messenger.Default.Send<LockUIMessage>(
                new LockUIMessage()
                {
                    Locked = false
                });

            // Any other parameter type, or null, keeps the status, header, message and flag from
            // the previous visit.
            if(parameter != null && parameter is TicketFinishedOptions)
            {
                TicketFinishedOptions option = (TicketFinishedOptions)parameter;
                TicketStatus = option.TicketStatus;
                _existingTicket = option.ExistingTicket;

                // The backing field is written directly, so no notification fires here; the
                // explicit RaisePropertyChanged at the end of this block reports the final true
                // value once.
                _newTicketVisible = false;

                Header = "How to Get More Help";
                Message = "Use the link below to Log into MyAccount and create a Ticket for more help. Check your inbox for a confirmation email. Please reply to that email if you have any further questions or concerns. A Draberia Support agent will reach out to you.";
                _newTicketVisible = true;

                // Arrival sends SkipConfirmation false; leaving this page sends true.
                Messenger.Default.Send<ExitConfirmationMessage>(
                                            new ExitConfirmationMessage()
                                            {
                                                SkipConfirmation = false
                                            });

                // With no can-execute predicate this only makes bound controls requery, and the
                // command stays enabled.
                CreateTicketCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(() => NewTicketVisible);
            }
        }

        public override void OnNavigatingFrom(object parameter)
        {
            // Reads the flag stored on arrival: true goes to the ticket search page, false logs
            // and navigates to GetStartedPage.Finished with ExistingTicket false and FailToCreate
            // status.
            if(_existingTicket)
                    _navigationService.NavigateTo(ExistingTicketsPage.Search);
            else
            {
                FileLogger.Instance.LogError("No Longer go to GetHelp page, having User log into MyAccount for more help.");
                _navigationService.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions { ExistingTicket = false, TicketStatus = TicketStatusEnum.FailToCreate});
            }
                

            // Sent after either navigation call, so confirmation is skipped again once the page is
            // left.
            Messenger.Default.Send<ExitConfirmationMessage>(
                                        new ExitConfirmationMessage()
                                        {
                                            SkipConfirmation = true
                                        });
        }
    }
}
