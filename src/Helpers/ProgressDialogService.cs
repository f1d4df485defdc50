using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using seltevan.ViewModel.Dialogs;

using CommonServiceLocator;

namespace seltevan.Helpers
{
    /// <summary>
    /// Helper class to show seamless / progress dialog UI
    /// </summary>
    public class ProgressDialogService : IProgressService
    {
        /// <summary>
        /// Show progress bar to indicate certain number of long running process
        /// </summary>
        /// <param name="message">text to display in dialog</param>
        /// <param name="MaxRange">max value of progress bar</param>
        public void ShowProgressBar(string message, int MaxRange)
        {
            // Messages are sent on the UI thread because the receiving view touches WPF controls.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Messenger.Default.Send<ShowProgressBarArgs>(new ShowProgressBarArgs(MaxRange, message));
            });
        }
        
        /// <summary>
        /// Step up Progress Bar's current value. Used in together with ShowProgressBar.
        /// </summary>
        public void UpdateProgressBar()
        {
            // The view model is resolved on the calling thread, and only the increment runs on the
            // UI thread.
            var progressDialog = ServiceLocator.Current.GetInstance<ProgressDialogViewModel>();
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                
                // Each call adds exactly one step; the bar reaches its maximum only after MaxRange
                // calls.
                progressDialog.CurrentProgress += 1D;
            });
        }

        /// <summary>
        /// Show a message and abort button with running background task.
        /// </summary>
        /// <param name="message">text to display in dialog</param>
        /// <param name="title">dialog window title</param>
        /// <param name="afterHideCallback">Delegate callback to invoke after ProgressDialog controlling window determine hidden(true) or not(false)</param>
        /// <returns>async task</returns>
        public Task ShowProgressDialog(string message, string title, Action<bool> afterHideCallback)
        {
            // Runs on a worker thread because waiting on tcs.Task.Result below blocks until the
            // user answers; doing that on the UI thread would freeze the dialog it waits for.
            Task dialog = Task.Factory.StartNew(() =>
            {
                //Prompt dialog view model singleton
                var promptDialog = ServiceLocator.Current.GetInstance<PromptDialogViewModel>();

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    Messenger.Default.Send(new ShowDialogArgs(title, message));
                });
                // Blocks until the dialog's view model completes its task source with the user's
                // choice.
                bool result = promptDialog.tcs.Task.Result;
                // The callback runs on the worker thread, not the UI thread, and the returned task
                // finishes only after it returns.
                if (afterHideCallback != null)
                    afterHideCallback(result);
            });
            return dialog;
        }

        /// <summary>
        /// Hide progress dialog controlling window.
        /// </summary>
        public void CloseProgressDialog()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Messenger.Default.Send<CloseDialogMessage>(new CloseDialogMessage());
            });
        }
    }
}
