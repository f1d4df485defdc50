/*
 * Contract for showing a progress bar with a maximum range and updating it, and for opening and
 * closing a separate progress dialog.
 */
using System;
using System.Threading.Tasks;

namespace seltevan.Helpers
{
    public interface IProgressService
    {
        void ShowProgressBar(string message, int MaxRange);
        void UpdateProgressBar();
        Task ShowProgressDialog(string message, string title, Action<bool> afterHideCallback);
        void CloseProgressDialog();
    }
}
