/*
 * Declares the asynchronous dialogs that view models use for messages and errors. Overloads can
 * set button text and take a callback that runs after the dialog hides. The two-button overload is
 * the only one that returns a result, a bool given both to its task and to its callback.
 */
using System;
using System.Threading.Tasks;

namespace seltevan.Helper
{
    public interface IMessageService
    {
        Task ShowMessage(string message, string title);

        Task ShowError(string message, string title, string buttonText, Action afterHideCallback);

        Task ShowError(Exception error, string title, string buttonText, Action afterHideCallback);

        Task ShowMessage(string message, string title, string buttonText, Action afterHideCallback);

        Task<bool> ShowMessage(string message, string title, string buttonConfirmText, string buttonCancelText, string buttonFocus, Action<bool> afterHideCallback);

        Task ShowMessageBox(string message, string title);
    }
}
