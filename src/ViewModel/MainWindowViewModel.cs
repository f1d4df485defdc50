/*
 * Supplies the main window's title and exit-confirmation flag, and picks the page shown at
 * startup. ShowFirstPage combines command-line switches with a one-shot FirstPage setting from
 * configuration to drive the navigation service.
 */
namespace seltevan.ViewModel
{
    using seltevan.Helpers;
    using seltevan.Model;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;
    using DrabeRia.Libs;
    using System.Diagnostics;
    using System.Reflection;


    public class MainWindowViewModel : ViewModelBase
    {
        IMultiLevelNavigationService _navigationService;
        IDataService _dataService;

        #region Title bind property
        public const string TitlePropertyName = "Title";
        /// <summary>
        /// The constructor appends the assembly's file version to this prefix; a null FileVersion
        /// appends nothing.
        /// </summary>
        string _title = "Draberia Support Tool Version ";
        #endregion

        #region ConfirmExit Property (exit dialog message)
        public const string ConfirmExitPropertyName = "ConfirmExit";
        bool _confirmExit = true;
        #endregion

        /// <summary>
        /// Initializes a new instance of the MainWindowViewModel class.
        /// </summary>
        public MainWindowViewModel(IDataService dataService, IMultiLevelNavigationService navigationService)
        {
            _dataService = dataService;
            _navigationService = navigationService;

            Messenger.Default.Register<ExitConfirmationMessage>(this, HandleExitConfirmationMessage);

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            _title += versionInfo.FileVersion;
        }

        #region Bind Properties
        public string Title => _title;

        public bool ConfirmExit
        {
            get { return _confirmExit; }
            set
            {
                Set(() => ConfirmExit, ref _confirmExit, value);
            }
        }
        #endregion

        #region MessengerMessage Handle methods
        /// <summary>
        /// Inverts the message flag, so a message with SkipConfirmation set turns the exit prompt
        /// off.
        /// </summary>
        private void HandleExitConfirmationMessage(ExitConfirmationMessage message)
        {
            ConfirmExit = !message.SkipConfirmation;
        }
        #endregion methods

        /// <summary>
        /// Chooses the operation string for the Advanced or Repair progress page. PostReboot needs
        /// the post-reboot switch without admin mode, Cleanup needs upgrade with admin mode, and
        /// otherwise the string stays empty.
        /// </summary>
        public void ShowFirstPage()
        {
            string operation = "";
            if (CommandLineParser.IsPostRebootOn() && !CommandLineParser.IsAdminModeOn())
            {
                operation = "PostReboot";
            }
            else if (CommandLineParser.IsUpgradeOn() && CommandLineParser.IsAdminModeOn())
            {
                operation = "Cleanup";
            }

            string firstPage = "";
            // A ClientApplicationException while reading FirstPage leaves the empty default. The
            // setting is then cleared either way, so a saved first page applies to one start only.
            try
            {
                firstPage = ConfigData.FirstPage;
            }
            catch (ClientApplicationException)
            {
            }
            ConfigData.FirstPage = "";

            // A saved first page wins over the switches, then come gather-logs, repair and the
            // license check. The main view is always navigated to before a nested page.
            if(firstPage == "AdvancedViewModel")
            {
                _navigationService.NavigateTo(MainWindowPage.MainView);
                _navigationService.NavigateTo(MainViewPage.Advanced, operation);
            }
            else if (firstPage == "RepairProgressViewModel")
            {
                _navigationService.NavigateTo(MainWindowPage.MainView);

                _navigationService.NavigateTo(RepairPage.Progress, operation);

            }
            else if(firstPage == "NewTicket")
            {
                _navigationService.NavigateTo(MainWindowPage.MainView);
                _navigationService.NavigateTo(GetStartedPage.Finished);

            }
            else if (CommandLineParser.IsGatherLogsOn())
            {
                Messenger.Default.Send(new LockUIMessage { Locked = true });
                
                _navigationService.NavigateTo(MainWindowPage.MainView);               
                _navigationService.NavigateTo(MainViewPage.Advanced);
                _navigationService.NavigateTo(AdvancedPage.LogCollection, new LogCollectionOptions { NextPage = AdvancedPage.Actions, UploadLogs = false, Silent = true });
            }
            else if (CommandLineParser.IsRepairOn())
            {
                _navigationService.NavigateTo(MainWindowPage.MainView);
                
                _navigationService.NavigateTo(MainViewPage.Repair);
                _navigationService.NavigateTo(RepairPage.Start, true);

            }
            else if (ConfigData.AcceptLicense)
            {
                _navigationService.NavigateTo(MainWindowPage.MainView);
            }
            else
            {
                // Shown until AcceptLicense is true, which EulaViewModel's checkbox writes.
                _navigationService.NavigateTo(MainWindowPage.Eula);
            }
        }
    }
}
