/*
 * Main window of the application. On construction it sets the process-wide TLS protocols and
 * creates a dialog message helper parented to this window. On load it subscribes to messenger
 * messages that show, hide or close one shared dialog window, then asks the view model for the
 * first page. On closing it may ask the user to confirm and records the choice in telemetry. If
 * the close goes ahead, it sends a close event and closes any owned windows that are still active.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using DrabeRia.Libs;
using seltevan.Helpers;
using seltevan.ViewModel;
using seltevan.ViewModel.Dialogs;
using seltevan.Views.Dialogs;
using System.ComponentModel;
using System.Net;
using System.Windows;


using System.Windows.Interop;

namespace seltevan.Views {
    public partial class MainWindow : Window {

        private DialogMessage _dialogMessage;
        private DialogWindow _dialogWindow;
        
        public MainWindow() {
            
            try {
            
	            // This is set before any other window setup, so later connections made through
	            // ServicePointManager in this process use only these protocols.
	            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;                
	            InitializeComponent();

                _dialogMessage = new DialogMessage();
                _dialogMessage.SetParentWindow(this);
            }
            catch (ClientApplicationException ex) {
                FileLogger.Instance.LogError(ex.Message);
            }

        }
        
        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _dialogWindow = new DialogWindow(this);
            Messenger.Default.Register<ShowDialogMessage>(this, (msg) =>
            {
				_dialogWindow.ShowDialog();
            });

            Messenger.Default.Register<HideDialogMessage>(this, (msg) =>
            {
                _dialogWindow.Hide();
            });

            Messenger.Default.Register<CloseDialogMessage>(this, (msg) =>
            {
                _dialogWindow.Close();

                // Unregistering and then registering again drops the cached prompt view model, so
                // the next resolve builds a fresh one for the new dialog.
                SimpleIoc.Default.Unregister<PromptDialogViewModel>();
                SimpleIoc.Default.Register<PromptDialogViewModel>();
                // A closed WPF window cannot be shown again, so a new dialog window is made ready
                // for the next ShowDialogMessage.
                _dialogWindow = new DialogWindow(this);
            });

            // The cast throws if DataContext is not a MainWindowViewModel.
            var viewModel = (MainWindowViewModel)this.DataContext;
            viewModel.ShowFirstPage();
        }
        
        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
            var telemetry = CommonServiceLocator.ServiceLocator.Current.GetInstance<DrabeRia.Libs.ITelemetryService>();
            // Confirmation is skipped when the view model does not require it or when gather-logs
            // mode is on.
            if (((MainWindowViewModel)this.DataContext).ConfirmExit && CommandLineParser.IsGatherLogsOn() == false)
            {
                 // In this case only an error box is shown; the close is not cancelled.
                 if (Mitigations.HasTriggeredExitDueToUnsafeModules == true)
                 {
                    MessageBox.Show(this, "Error initializing the application. Please download a new version.", Title, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.None);
                    telemetry.SendUserActionStream("Ok", "Main Window", OBJECT_TYPE.BUTTON);

                 }
                 else if(MessageBox.Show(this, "Are you sure you want to close Draberia Support Tool?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) != MessageBoxResult.Yes) {
                     // The default button is No, so any answer other than Yes cancels the close.
                     telemetry.SendUserActionStream("No", "Main Window", OBJECT_TYPE.BUTTON);
                     e.Cancel = true;
                 }
                 else
                 {
                     telemetry.SendUserActionStream("Yes", "Main Window", OBJECT_TYPE.BUTTON);
                 }
            }
            // This also runs when no confirmation was asked, since Cancel is still false then.
            if (e.Cancel == false)
            {
                // Waits at most 2000 ms for the close telemetry, so a slow send cannot block
                // shutdown indefinitely.
                telemetry.SendClientStream(TRIGGER_TYPE.CLOSESUPPORT, "Main Window").Wait(2000);

                foreach (Window window in App.Current.Windows)
                {
                    // Owned windows that are not active are left alone here.
                    if (window.Owner == this && window.IsActive) {
                        window.Close();
                    }
                }
            }
        }
    }
}
