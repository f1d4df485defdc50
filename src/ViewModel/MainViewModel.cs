/*
 * Backs the main window's navigation bar: five commands each open one top-level page, and all five
 * are disabled while navigation is locked. The lock state and the choice between the repair and
 * getting-started buttons both arrive as MVVM Light Messenger messages, so other view models
 * change this view without holding a reference to it. On arrival it asks the data service to
 * initialize, and if that fails it shows an error and shuts the application down.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using seltevan.Model;
using System.Windows;
using seltevan.Helpers;
using GalaSoft.MvvmLight.Messaging;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// See http://www.mvvmlight.net
    /// </para>
    /// </summary>
    public class MainViewModel : NavigableViewModel
    {
        private IMultiLevelNavigationService _navigationService;
        private IDataService                 _dataService;
        private IDialogService               _dialogService;
        /// <summary>
        /// Read by every command's CanExecute lambda; only HandleLockUIMessage changes it.
        /// </summary>
        private bool                         _lockNavigation;

        public const string RepairPageButtonVisibilityPropertyName = "RepairPageButtonVisibility";
        /// <summary>
        /// Repair starts collapsed, and the getting-started field keeps the default Visibility
        /// value, Visible, so the getting-started button shows until a RepairPageMessage says
        /// otherwise.
        /// </summary>
        private Visibility _repairPageButtonVisibility = Visibility.Collapsed;

        public const string GettingStartedButtonVisibilityPropertyName = "GettingStartedButtonVisibility";
        private Visibility _gettingStartedButtonVisibility;

        public const string ExistingTicketsVisibilityPropertyName = "ExistingTicketsVisibility";
        private Visibility _existingTicketsVisibility;

        public MainViewModel(IDataService dataService, IDialogService dialogService, IMultiLevelNavigationService navigationService)
        {

            _navigationService = navigationService;
            _dataService = dataService;
            _dialogService = dialogService;
            ShowRepairCommand          = new RelayCommand(ExecuteShowRepairCommand, () => {
                return !_lockNavigation;
            });
            ShowAdvancedCommand        = new RelayCommand(ExecuteShowAdvancedCommand, () => {
                return !_lockNavigation;
            });
            ShowExistingTicketsCommand = new RelayCommand(ExecuteShowExistingTicketsCommand, () => {
                return !_lockNavigation;
            });
            ShowGetStartedCommand      = new RelayCommand(ExecuteShowGetStartedCommand, () => {
                return !_lockNavigation;
            });
            ShowAboutPageCommand       = new RelayCommand(ExecuteShowAboutPageCommand, () => {
                return !_lockNavigation;
            });

            // Registers this instance as recipient for the two message types handled below.
            Messenger.Default.Register<LockUIMessage>(this, HandleLockUIMessage);
            Messenger.Default.Register<RepairPageMessage>(this, HandleRepairPageMessage);

            // Written to the field directly, so the constructor raises no change notification.
            _existingTicketsVisibility = Visibility.Collapsed;
        }

        public Visibility RepairPageButtonVisibility
        {
            get { return _repairPageButtonVisibility; }
            set { Set(() => RepairPageButtonVisibility, ref _repairPageButtonVisibility, value); }
        }

        public Visibility GettingStartedButtonVisibility
        {
            get { return _gettingStartedButtonVisibility; }
            set { Set(() => GettingStartedButtonVisibility, ref _gettingStartedButtonVisibility, value); }
        }

        public Visibility ExistingTicketsVisibility
        {
            get { return _existingTicketsVisibility; }
            set { Set(() => ExistingTicketsVisibility, ref _existingTicketsVisibility, value); }
        }

        public RelayCommand ShowRepairCommand { get; private set; }

        private void ExecuteShowRepairCommand()
        {
            _navigationService.NavigateTo(MainViewPage.Repair);
        }

        public RelayCommand ShowGetStartedCommand { get; private set; }

        private void ExecuteShowGetStartedCommand()
        {
            _navigationService.NavigateTo(MainViewPage.GetStarted);
        }

        public RelayCommand ShowAdvancedCommand { get; private set; }

        /// <summary>
        /// Two-level navigation: the Advanced section, then its Actions sub-page.
        /// </summary>
        private void ExecuteShowAdvancedCommand()
        {
            _navigationService.NavigateTo(MainViewPage.Advanced);
            _navigationService.NavigateTo(AdvancedPage.Actions);
        }

        public RelayCommand ShowExistingTicketsCommand { get; private set; }

        private void ExecuteShowExistingTicketsCommand()
        {
            _navigationService.NavigateTo(MainViewPage.ExistingTickets);
        }

        public RelayCommand ShowAboutPageCommand { get; private set; }

        private void ExecuteShowAboutPageCommand()
        {
            _navigationService.NavigateTo(MainViewPage.About);
        }

        /// <summary>
        /// Each command must re-query CanExecute, or bound buttons keep their old enabled state
        /// after the lock changes.
        /// </summary>
        private void HandleLockUIMessage(LockUIMessage message)
        {
            _lockNavigation = message.Locked;
            ShowRepairCommand.RaiseCanExecuteChanged();
            ShowGetStartedCommand.RaiseCanExecuteChanged();
            ShowAdvancedCommand.RaiseCanExecuteChanged();
            ShowExistingTicketsCommand.RaiseCanExecuteChanged();
            ShowAboutPageCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Shows either the repair button or the getting-started button, never both.
        /// </summary>
        private void HandleRepairPageMessage(RepairPageMessage message)
        {
            if (message.Show)
            {
                RepairPageButtonVisibility = Visibility.Visible;
                GettingStartedButtonVisibility = Visibility.Collapsed;
            }
            else
            {
                RepairPageButtonVisibility = Visibility.Collapsed;
                GettingStartedButtonVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The version lookup runs only on Windows 8 or later, and its result is not used here.
        /// </summary>
        public override async void OnNavigatedTo(object parameter = null)
        {

            if ( new TargetPlatform(null).GetSystemVersion() >= TargetPlatform.WINDOWS_VERSION.WINDOWS_8 )
                _dataService.GetLatestMB3Versions();
          
            // Any result other than INIT_RESULT_OK is fatal. Exit confirmation is switched off
            // before the error dialog, and the application shuts down once the dialog returns.
            var initResult = await _dataService.InitClean();
            if (initResult != INIT_RESULT.INIT_RESULT_OK)
            {
                Messenger.Default.Send<ExitConfirmationMessage>(new ExitConfirmationMessage() { SkipConfirmation = true }); //disable confirmation
                await _dialogService.ShowError("We were unable to check for installed Draberia software. Please close Draberia Support Tool and try again or contact Draberia Support for further assistance.", "Draberia Support Tool Error", "OK", () => { });
                Application.Current.Shutdown();
                return;
            }
        }
    }
}
