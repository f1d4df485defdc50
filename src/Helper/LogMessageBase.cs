/*
 * Base for the pages shown at the end of a flow: each subclass fills the shared EndingMessage and
 * then calls NavigateToEndingPage.
 */
using seltevan.Model;
using seltevan.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;

namespace seltevan.Helper
{
    public abstract class LogMessageBase
    {
        protected EndingMessage Msg;

        public abstract void UploadSuccessMessage();

        public abstract void UploadFailureMessage();

        public abstract void CancelMessage();

        public abstract void GrabFileFailureMessage();

        public LogMessageBase()
        {
            Msg = new EndingMessage();
        }

        protected void NavigateToEndingPage()
        {
            // The navigation runs on the UI dispatcher, so callers on a worker thread can use it.
            // It passes the same Msg instance that the subclass just filled.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var navService = ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>();
                navService.NavigateTo<EndViewModel>(Msg);
            });
        }

    }
}
