/*
 * Shows message boxes without touching UI types. Each method queues a task that sends a
 * MessageBoxArgs or a MessageBoxNotificationWithAction<bool> through the default MVVM Light
 * messenger, and a registered recipient displays it. An empty title falls back to a default built
 * from the executing assembly's file version. Confirmation dialogs return the answer the recipient
 * passes to the notification's callback.
 */
using System;
using System.Threading.Tasks;
using seltevan.Helpers;

namespace seltevan.ViewModel
{
    public class MessageBoxArgs
    {
        public MessageBoxButtonVM Buttons { get; set; }
        public MessageBoxImageVM Icon { get; set; }
        public MessageBoxResultVM DefaultResult { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Pairs dialog arguments with a callback that the recipient invokes through Execute to report
    /// the user's answer.
    /// </summary>
    public class MessageBoxNotificationWithAction<T>
    {
        private readonly Action<T> _callback;

        public MessageBoxArgs Notification { get; set; }

        public MessageBoxNotificationWithAction(MessageBoxArgs notification, Action<T> callback)
        {
            Notification = notification;

            // Rejects a null callback at construction, so Execute can call _callback without a
            // check.
            CheckCallback(callback);

            _callback = callback;
        }

        public virtual void Execute(T argument)
        {
            _callback(argument);
        }

        private static void CheckCallback(Delegate callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("Callback must not be null");
            }
        }
    }

    public class DialogService : Helper.IMessageService, IDialogService
    {
        private readonly string _defaultTitle = "Draberia Support Tool Version ";

        public DialogService()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            // The default title is the fixed prefix followed by the file version read from the
            // assembly file on disk.
            _defaultTitle += fileInfo.FileVersion;
        }
        /// <summary>
        /// One static messenger shared by all instances; recipients registered for a message type
        /// receive every send of that type.
        /// </summary>
        private static GalaSoft.MvvmLight.Messaging.IMessenger Messenger = GalaSoft.MvvmLight.Messaging.Messenger.Default;
        public Task ShowError(Exception error, string title, string buttonText, Action afterHideCallback)
        {
            // Forwards error.Message, so a null error throws before any task is queued.
            return ShowError(error.Message, title, buttonText, afterHideCallback);
        }

        public Task ShowMessage(string message, string title)
        {
            return Task.Factory.StartNew(() =>
            {
                MessengerSend(message, title, MessageBoxButtonVM.OK, MessageBoxImageVM.Information);
            });
        }

        public Task ShowError(string message, string title, string buttonText, Action afterHideCallback)
        {
            return Task.Factory.StartNew(() =>
            {
                MessengerSend(message, title, MessageBoxButtonVM.OK, MessageBoxImageVM.Error);
                // A null callback is allowed here, as in the ShowMessage overloads below.
                if (afterHideCallback != null)
                {
                    afterHideCallback();
                }
            });
        }

        public Task ShowMessage(string message, string title, string buttonText, Action afterHideCallback)
        {
            return Task.Factory.StartNew(() =>
            {
                MessengerSend(message, title, MessageBoxButtonVM.OK, MessageBoxImageVM.Information);
                afterHideCallback?.Invoke();
            });
        }
        public Task<bool> ShowMessage(string message, string title, string buttonConfirmText, string buttonCancelText, string defaultButton, Action<bool> afterHideCallback)
        {
            // The button pair is checked before the task starts, so an invalid pair throws
            // ArgumentException straight to the caller.
            if ((buttonConfirmText == "OK" && buttonCancelText == "Cancel") ||
                (buttonConfirmText == "Yes" && buttonCancelText == "No"))
            { 
                return Task.Factory.StartNew(() =>
                {
                    // Convert string value to enum 
                    MessageBoxButtonVM buttonMessage = MessageBoxButtonVM.YesNo;
                    // Example: ("OK", "Cancel", "Cancel") gives OKCancel with Cancel as the
                    // default. ("Yes", "No", "Maybe") gives YesNo with None as the default.
                    if (buttonConfirmText == "OK")
                        buttonMessage = MessageBoxButtonVM.OKCancel;

                    MessageBoxResultVM defaultResult = MessageBoxResultVM.None;
                    if (defaultButton == "OK")
                        defaultResult = MessageBoxResultVM.OK;
                    else if (defaultButton == "Cancel")
                        defaultResult = MessageBoxResultVM.Cancel;
                    else if (defaultButton == "Yes")
                        defaultResult = MessageBoxResultVM.Yes;
                    else if (defaultButton == "No")
                        defaultResult = MessageBoxResultVM.No;

                    // Send message dialog       
                    bool response = false;

                    // Messenger.Send calls recipients synchronously. response holds the answer
                    // only if a recipient invokes the callback before Send returns; with no
                    // recipient it stays false.
                    Messenger.Send(new MessageBoxNotificationWithAction<bool>(new MessageBoxArgs
                    {
                        Buttons = buttonMessage,
                        Icon = MessageBoxImageVM.Question,
                        Title = string.IsNullOrEmpty(title) ? _defaultTitle : title,
                        Message = message,
                        DefaultResult = defaultResult
                    }, (result) => { response =  result; }));

                    // Runs on the task's thread rather than on the UI thread, and receives the
                    // same value the task returns.
                    afterHideCallback?.Invoke(response);

                    return response;
                });
            }

            throw new ArgumentException("buttonConfirmText and buttonCancelText must either be OK/Cancel or Yes/No.");
        }

        public Task ShowMessageBox(string message, string title)
        {
            return Task.Factory.StartNew(() =>
            {
                MessengerSend(message, title, MessageBoxButtonVM.OK, MessageBoxImageVM.Information);
            });
        }

        /// <summary>
        /// Sends a plain MessageBoxArgs, so the recipient gets no callback and nothing is returned
        /// to the caller.
        /// </summary>
        private void MessengerSend(string msg, string title = "", MessageBoxButtonVM btn = MessageBoxButtonVM.OK, MessageBoxImageVM icon = MessageBoxImageVM.Information)
        {
            Messenger.Send<MessageBoxArgs>(new MessageBoxArgs() {
                Buttons = btn,
                Icon = icon,
                Title = string.IsNullOrEmpty(title) ? _defaultTitle : title,
                Message = msg
            });
        }
    }
}
