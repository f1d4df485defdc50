/*
 * Drives the main window. The constructor builds the window title from the running assembly's file
 * version, starts network monitoring, asks the data service to query installed products and latest
 * versions, and reports a start event to telemetry. ShowFirstView is called separately to choose
 * the opening page from command-line flags, a one-shot stored page name and whether the license
 * was accepted. Network status changes arrive through a callback that shows a dialog and records
 * the user's acknowledgement.
 */
using GalaSoft.MvvmLight;
using DrabeRia.Libs;
using seltevan.Helper;
using seltevan.Model;
using System.Diagnostics;
using System.Reflection;

using static DrabeRia.Libs.NetworkMonitor;

namespace seltevan.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        public const string TitlePropertyName = "Title";
        private readonly IMessageService dialogService;
        private readonly ITelemetryService _telemetryService;

        /// <summary>
        /// Holds only the prefix; the constructor appends the assembly's file version to it.
        /// </summary>
        private string _title = "Draberia Support Tool Version ";

        public MainViewModel(IMessageService dialogService, IDataService dataService, ITelemetryService telemetryService)
        {
            var curAssembly = Assembly.GetExecutingAssembly();
            var info = FileVersionInfo.GetVersionInfo(curAssembly.Location);

            _title += info.FileVersion;
            this.dialogService = dialogService;

            // NetworkChangeNotification is registered here as the handler for availability
            // changes.
            NetworkMonitor.StartMonitor(NetworkChangeNotification);
            dataService.QueryInstalledProducts();
            dataService.GetLatestMB3Versions();
            _telemetryService = telemetryService;

            _telemetryService.SendClientStream(TRIGGER_TYPE.STARTED, "Main Windows");

            // Hands the telemetry service to the shared file logger instance.
            FileLogger.Instance.SetTelemetryLogger(telemetryService);
        }

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                if (_title == value)
                {
                    return;
                }

                string oldValue = _title;
                _title = value;
                
                RaisePropertyChanged(TitlePropertyName, oldValue, value, true);
            }
        }

        public void ShowFirstView()
        {
            string operation = "";

            // Post-reboot without admin mode yields PostReboot, and upgrade with admin mode yields
            // Cleanup. Any other flag combination leaves the operation empty. The operation is
            // passed on only when the Advance page is opened.
            if (CommandLineParser.IsPostRebootOn() && !CommandLineParser.IsAdminModeOn())
            {
                operation = "PostReboot";
            }
            else if (CommandLineParser.IsUpgradeOn() && CommandLineParser.IsAdminModeOn())
            {
                operation = "Cleanup";
            }
            
            string currentView = "";
            try
            {
                // A ClientApplicationException while reading the stored page is swallowed, leaving
                // currentView empty so the normal start path runs.
                currentView = ConfigData.FirstPage;
            }
            catch (ClientApplicationException)
            {
            }
            
            // Clearing the stored page makes it one-shot: the next start goes through the license
            // check unless a page is stored again.
            ConfigData.FirstPage = "";
            if (currentView == "AdvanceViewModel")
            {
                CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().NavigateTo<AdvanceViewModel>(operation);
                return;
            }

            // With the license accepted the home page opens; otherwise the license page is shown
            // first.
            bool isEulaAccepted = ConfigData.AcceptLicense;

            if (isEulaAccepted)
            {
                CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().NavigateTo<HomeViewModel>();
            }
            else
            {
                CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().NavigateTo<EulaViewModel>();
            }
        }

        /// <summary>
        /// This is async void because it serves as the monitor callback. Each call awaits the
        /// dialog, and the dialog's button callback sends a telemetry event tagged as connection
        /// down or up.
        /// </summary>
        private async void NetworkChangeNotification(bool IsAvailable)
        {
            if(IsAvailable == false) //There is no internet connection
            {
                await dialogService.ShowError("There is no internet connection.", "Network Status", "Ok", () =>
                {                    
                    _telemetryService.SendUserActionStream("Ok", "Main Windows", OBJECT_TYPE.NETWORK_CONNECTION_DOWN);
                });                
            }
            else
            {
                await dialogService.ShowMessage("The internet connection has been restored.", "Network Status", "Ok", () =>
                {                    
                    _telemetryService.SendUserActionStream("Ok", "Main Windows", OBJECT_TYPE.NETWORK_CONNECTION_UP);           
                });
            } 
        }  
    }
}
