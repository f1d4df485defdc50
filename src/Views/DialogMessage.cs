/*
 * Shows WPF message boxes when view models send messages through the default MvvmLight messenger.
 * Plain MessageBoxArgs are shown and their result is discarded.
 * MessageBoxNotificationWithAction<bool> messages get the result passed to their callback.
 * ShowDialog maps the view-model button, icon and default-result enums to their WPF counterparts
 * and reports whether the user accepted.
 */
using GalaSoft.MvvmLight.Messaging;
using seltevan.ViewModel;
using System.Windows;

namespace seltevan.Views
{
    class DialogMessage
    {
        Window _parent;
        public DialogMessage()
        {
            // Registering this instance as recipient ties both subscriptions to this object.
            Messenger.Default.Register<MessageBoxArgs>(this, (arg) => ShowDialog(arg));

            Messenger.Default.Register<MessageBoxNotificationWithAction<bool>>(this, (arg) =>
                {
                    // The callback receives true for OK or Yes and false for any other answer.
                    var result = ShowDialog(arg.Notification);
                    arg.Execute(result);
                });
        }

        bool ShowDialog(MessageBoxArgs arg)
        {
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.None;
            MessageBoxResult defaultResult = MessageBoxResult.None;

            // Enum values without a case here keep the defaults set above: OK buttons, no icon and
            // no default result.
            switch (arg.Buttons)
            {
                case MessageBoxButtonVM.OK:
                    buttons = MessageBoxButton.OK;
                    break;
                case MessageBoxButtonVM.OKCancel:
                    buttons = MessageBoxButton.OKCancel;
                    break;
                case MessageBoxButtonVM.YesNo:
                    buttons = MessageBoxButton.YesNo;
                    break;
            }

            switch (arg.Icon)
            {
                case MessageBoxImageVM.Error:
                    icon = MessageBoxImage.Error;
                    break;
                case MessageBoxImageVM.Information:
                    icon = MessageBoxImage.Information;
                    break;
                case MessageBoxImageVM.None:
                    icon = MessageBoxImage.None;
                    break;
                case MessageBoxImageVM.Question:
                    icon = MessageBoxImage.Question;
                    break;
            }

            switch (arg.DefaultResult)
            {
                case MessageBoxResultVM.OK:
                    defaultResult = MessageBoxResult.OK;
                    break;
                case MessageBoxResultVM.Cancel:
                    defaultResult = MessageBoxResult.Cancel;
                    break;
                case MessageBoxResultVM.Yes:
                    defaultResult = MessageBoxResult.Yes;
                    break;
                case MessageBoxResultVM.No:
                    defaultResult = MessageBoxResult.No;
                    break;
            }

            bool accepted = false;
            // SetParentWindow must be called before any message arrives. Invoke is synchronous, so
            // accepted is set before it is returned.
            _parent.Dispatcher.Invoke(new System.Action(() =>
            {
                MessageBoxResult answer = MessageBox.Show(_parent, arg.Message, arg.Title, buttons, icon, defaultResult);
                // Only OK or Yes counts as accepted; Cancel, No or any other answer gives false.
                accepted = (answer == MessageBoxResult.OK || answer == MessageBoxResult.Yes);
            }));

            return accepted;
        }

        public void SetParentWindow(Window parent)
        {
            // The window supplies both the owner of each message box and the dispatcher that runs
            // it.
            _parent = parent;
        }
        
    }
}
