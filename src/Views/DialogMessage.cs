using GalaSoft.MvvmLight.Messaging;
using seltevan.ViewModel;
using System.Windows;

namespace seltevan.Views
{
    /// <summary>
    /// Shows message-box requests sent through the default Messenger, over the parent window.
    /// </summary>
    class DialogMessage
    {
        Window _Parent;
        public DialogMessage()
        {
            Messenger.Default.Register<MessageBoxArgs>(this, (arg) => ShowDialog(arg));

            // The callback receives true only when the user chose OK or Yes.
            Messenger.Default.Register<MessageBoxNotificationWithAction<bool>>(this, (arg) =>
                {
                    var result = ShowDialog(arg.Notification);
                    arg.Execute(result);
                });
        }

        bool ShowDialog(MessageBoxArgs arg)
        {
            MessageBoxButton btn = MessageBoxButton.OK;
            MessageBoxImage ico = MessageBoxImage.None;
            MessageBoxResult result = MessageBoxResult.None;

            // Values not listed keep the defaults: OK button, no icon, no default result.
            switch (arg.Buttons)
            {
                case MessageBoxButtonVM.OK:
                    btn = MessageBoxButton.OK;
                    break;
                case MessageBoxButtonVM.OKCancel:
                    btn = MessageBoxButton.OKCancel;
                    break;
                case MessageBoxButtonVM.YesNo:
                    btn = MessageBoxButton.YesNo;
                    break;
            }

            switch (arg.Icon)
            {
                case MessageBoxImageVM.Error:
                    ico = MessageBoxImage.Error;
                    break;
                case MessageBoxImageVM.Information:
                    ico = MessageBoxImage.Information;
                    break;
                case MessageBoxImageVM.None:
                    ico = MessageBoxImage.None;
                    break;
                case MessageBoxImageVM.Question:
                    ico = MessageBoxImage.Question;
                    break;
            }

            switch (arg.DefaultResult)
            {
                case MessageBoxResultVM.OK:
                    result = MessageBoxResult.OK;
                    break;
                case MessageBoxResultVM.Cancel:
                    result = MessageBoxResult.Cancel;
                    break;
                case MessageBoxResultVM.Yes:
                    result = MessageBoxResult.Yes;
                    break;
                case MessageBoxResultVM.No:
                    result = MessageBoxResult.No;
                    break;
            }

            bool Result = false;
            // SetParentWindow must be called before any message arrives. Invoke is synchronous, so
            // Result is set before it is returned.
            _Parent.Dispatcher.Invoke(new System.Action(() =>
            {
                MessageBoxResult rst = MessageBox.Show(_Parent, arg.Message, arg.Title, btn, ico, result);
                Result = (rst == MessageBoxResult.OK || rst == MessageBoxResult.Yes);
            }));

            return Result;
        }

        public void SetParentWindow(Window parent)
        {
            _Parent = parent;
        }
        
    }
}
