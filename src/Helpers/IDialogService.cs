/*
 * Contract for showing error and message dialogs from view models, each returning a task and most
 * taking a callback to run once the dialog hides.
 */
namespace seltevan.Helpers
{
    using System;
    using System.Threading.Tasks;

    public interface IDialogService
    {
        Task ShowError(Exception error, string title, string buttonText, Action afterHideCallback);
        Task ShowError(string message, string title, string buttonText, Action afterHideCallback);
        Task ShowMessage(string message, string title);
        Task ShowMessage(string message, string title, string buttonText, Action afterHideCallback);
        /// <summary>
        /// Only this overload yields a bool, from its task and through its callback, for a confirm
        /// or cancel choice.
        /// </summary>
        Task<bool> ShowMessage(string message, string title, string buttonConfirmText, string buttonCancelText, string buttonFocus, Action<bool> afterHideCallback);
        Task ShowMessageBox(string message, string title);
    }
}
