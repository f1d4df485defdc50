/*
 * Shows the outcome screen at the end of a repair run. OnNavigatedTo receives a ReinstallStatus as
 * its navigation parameter and maps it to the Successful flag, a header and a message, which a
 * view can bind to through MvvmLight's Set change notifications. MoreHelpCommand first sends a
 * RepairPageMessage with Show set to false, then opens a help page in the default browser.
 */
using System;
using System.Diagnostics;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using seltevan.Helpers;
using seltevan.Model;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    public class RepairFinishedViewModel : NavigableViewModel
    {
        private IMultiLevelNavigationService _navigationService;
        #region Properties

        public const string SuccessfulPropertyName = "Successful";
        /// <summary>
        /// Starts false, so the view shows the unsuccessful state until OnNavigatedTo picks a
        /// status that sets it.
        /// </summary>
        private bool _successful = false;
        public bool Successful
        {
            get
            {
                return _successful;
            }
            set
            {
                // Set raises PropertyChanged only when the new value differs from the stored one.
                Set(() => Successful, ref _successful, value);
            }
        }

        public const string HeaderPropertyName = "Header";
        private string _header = String.Empty;
        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                Set(() => Header, ref _header, value);
            }
        }

        public const string MessagePropertyName = "Message";
        private string _message = String.Empty;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                Set(() => Message, ref _message, value);
            }
        }

        public RelayCommand MoreHelpCommand { get; private set; }
        private void ExecuteMoreHelpCommand()
        {
            // The message is sent before the browser launch, so it goes out even when starting the
            // process fails.
            Messenger.Default.Send(new RepairPageMessage { Show = false });
            // Any exception from Process.Start is swallowed, so a failed launch leaves the command
            // silent instead of crashing the app.
            try
            {
                Process.Start(new ProcessStartInfo("https://portal.vendor.example/en/login"));
            }
            catch (Exception)
            {
            }
        }
        #endregion // Properties

        #region Constructors
        public RepairFinishedViewModel(IMultiLevelNavigationService navigationService)
        {
            _navigationService = navigationService;
            MoreHelpCommand = new RelayCommand(ExecuteMoreHelpCommand);
        }
        #endregion // Constructors

        public override void OnNavigatedTo(object parameter)
        {
            // A null parameter or one of another type becomes default(ReinstallStatus), the enum's
            // zero value. If that value matches none of the cases below, the properties keep what
            // they held before.
            var status = parameter is ReinstallStatus ? (ReinstallStatus)parameter : default(ReinstallStatus);
            switch (status)
            {
                case ReinstallStatus.Success:
                    Successful = true;
                    Header = "Repair Process Complete";
                    Message = "Draberia for Windows should run properly now.\r\nIf you still have issues, click below for more help.";
                    break;
                // Canceled and DownloadAbort still report "Complete"; only the message says that
                // installs were canceled.
                case ReinstallStatus.Canceled:
                case ReinstallStatus.DownloadAbort:
                    Successful = false;
                    Header = "Repair Process Complete";
                    Message = "One or more product install(s) were canceled.\r\nIf you still have issues click below for more help.";
                    break;
                // Download and network failures are the only statuses that report "Incomplete".
                case ReinstallStatus.DownloadFailure:
                case ReinstallStatus.NetworkFailure:
                    Successful = false;
                    Header = "Repair Process Incomplete";
                    Message = "Draberia for Windows failed to download and install. Click below for more help.";
                    break;
                // Any other status leaves Successful, Header and Message as they were, either from
                // an earlier visit or from their initial values.
                default:
                    break;
            }
        }
    }
}
