/*
 * Declares progress feedback: a dialog that is shown asynchronously and closed by a separate call,
 * and a progress bar that is set up with a message and maximum range, then advanced by
 * argument-less UpdateProgressBar calls.
 */
using System;
using System.Threading.Tasks;

namespace seltevan.Helper
{
    public interface IProgressService
    {
        Task ShowProgressDialog(string message, string title, Action<bool> afterHideCallback);
        void CloseProgressDialog();
        void ShowProgressBar(String message, int MaxRange);
        void UpdateProgressBar();
    }
}
