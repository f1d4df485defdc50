/*
 * Runs the main window. It hosts a Frame, relays messenger messages to a child window, and
 * controls how the window closes. Pages shown in the Frame get the Frame's data context each time
 * content loads or that context changes. A user close asks for confirmation, while the
 * "ExitApplication" message closes without asking. Once closing is not cancelled, it sends close
 * telemetry, unregisters the four message types registered in the constructor, and closes the
 * active windows this window owns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using DrabeRia.Libs;
using seltevan.Helper;
using seltevan.ViewModel;

namespace seltevan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When true, closing prompts the user. ExitMessage clears it only for the length of its
        /// own Close call.
        /// </summary>
        private bool mNeedsConfirm;
        private seltevan.Views.DialogMessage  mDialogMessage;
        private seltevan.Views.ChildWindowView m_childWindowView;
        
        public MainWindow()
        {
            mNeedsConfirm = true;

            InitializeComponent();
            // Only the strings "ExitApplication" and "Focus" do anything. Any other string message
            // is ignored.
            Messenger.Default.Register<string>(this, ExitMessage);

            // handler: when the frame has loaded its content, pass on the data context
            this.Frame.LoadCompleted += (s, e) => UpdateFrameDataContext();

            // handler: main window view model is assigned or changed
            this.Frame.DataContextChanged += (s, e) => UpdateFrameDataContext();
            
            mDialogMessage = new seltevan.Views.DialogMessage();
            mDialogMessage.SetParentWindow(this);

            // the child window view is not created until the mainwindow is loaded.
            this.Loaded += (s, e) => m_childWindowView = new seltevan.Views.ChildWindowView(this);
            // register the message handler from the mainwindow to show the child window view
            Messenger.Default.Register<Helper.ShowChildWindowMessage>(this, (msg) => m_childWindowView.ShowDialog());
            Messenger.Default.Register<Helper.HideChildWindowMessage>(this, (msg) => m_childWindowView.Hide());
            Messenger.Default.Register<Helper.CloseChildWindowMessageMessage>(this, (msg) => m_childWindowView.Close());

            (DataContext as MainViewModel).ShowFirstView();
        }

        private void ExitMessage(string msg)
        {
            if (msg == "ExitApplication")
            {
                mNeedsConfirm = false;
                // Close raises Closing synchronously, so MainClosing sees the flag as false and
                // skips the prompt. The flag is reset afterwards so later closes ask again.
                this.Close();
                mNeedsConfirm = true;
            }
            else if (msg == "Focus")
            {
                this.Focus();
            }
        }

        private void UpdateFrameDataContext()
        {
            // Frame content can be null or something other than a Page. Only a Page receives the
            // data context.
            Page page = this.Frame.Content as Page;
            if (page != null)
                page.DataContext = this.Frame.DataContext;
        }


        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try 
            { 
                // DragMove throws when the left button is no longer pressed. That exception is
                // swallowed so a quick click does nothing.
                this.DragMove(); 
            }
            catch (Exception) {}
        }

        private void MainClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var telemetry = ServiceLocator.Current.GetInstance<ITelemetryService>();

            if (mNeedsConfirm)
            {
                // No is the default button, so pressing Enter keeps the window open.
                MessageBoxResult result = MessageBox.Show(this,
                                                             "Are you sure you want to close Draberia Support Tool?", 
                                                             Title, 
                                                             MessageBoxButton.YesNo, 
                                                             MessageBoxImage.Question, 
                                                             MessageBoxResult.No);
                // Any result other than Yes cancels the close. Each answer is sent as a
                // user-action telemetry event.
                if (result != MessageBoxResult.Yes)
                {
                    telemetry.SendUserActionStream("No", "Main Windows", OBJECT_TYPE.BUTTON);
                    e.Cancel = true;
                }
                else
                {
                    telemetry.SendUserActionStream("Yes", "Main Windows", OBJECT_TYPE.BUTTON);
                }
            }

            // gracefully shutdown of the application.
            if (!e.Cancel)
            {
                var task = telemetry.SendClientStream(TRIGGER_TYPE.CLOSE_APPLICATION, "Main Windows");
                // Blocks the UI thread for at most 2000 ms. Closing goes on whether or not the
                // telemetry send finished.
                task.Wait(2000);
                
                // the messenger must be un-registered before closing the main windows. 
                Messenger.Default.Unregister<string>(this);
                Messenger.Default.Unregister<Helper.ShowChildWindowMessage>(this);
                Messenger.Default.Unregister<Helper.HideChildWindowMessage>(this);
                Messenger.Default.Unregister<Helper.CloseChildWindowMessageMessage>(this);

                // close all child windows   
                foreach (Window item in App.Current.Windows)
                {
                    // Only owned windows that are currently active are closed here.
                    if (item.Owner == this && item.IsActive)
                    {
                        item.Close();
                    }
                }
            }
        }
    }
}
