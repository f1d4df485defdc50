/*
 * Holds the view model that the child window currently shows and swaps it when messenger traffic
 * arrives. The constructor subscribes to ShowDialogArgs and ShowProgressBarArgs. Each handler
 * resolves a view model from the service locator, copies the message text (and, for progress, the
 * maximum) into it, and assigns it to CurrentContent. Only the dialog handler changes Title.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;

namespace seltevan.ViewModel
{
    public class ChildViewModel : ViewModelBase
    {
        public ChildViewModel()
        {
            Messenger.Default.Register<ShowDialogArgs>(this, (msg) =>
                {
                    Title = msg.Title;
                    var newDialogVM = CommonServiceLocator.ServiceLocator.Current.GetInstance<QueryUserViewModel>();
                    newDialogVM.QueryMessage = msg.Message;
                    // Content and title are set before ShowDialogMessage goes out, so whatever
                    // opens the window finds them already in place.
                    CurrentContent = newDialogVM;
                    Messenger.Default.Send(new ShowDialogMessage());
                });

            // Unlike the dialog handler, this does not send ShowDialogMessage, so the
            // progress bar only shows if the child window is already open.
            Messenger.Default.Register<ShowProgressBarArgs>(this, (msg) =>
                {
                    var progressBarVM = CommonServiceLocator.ServiceLocator.Current.GetInstance<ProgressBarViewModel>();
                    progressBarVM.DownloadMessage = msg.Message;
                    progressBarVM.Maximumn = msg.MaxRange;
                    CurrentContent = progressBarVM;
                });
        }

        ViewModelBase m_currentContent;
        public ViewModelBase CurrentContent
        {
            get
            {
                return m_currentContent;
            }
            set
            {
                // There is no equality check, so assigning the same view model again still raises
                // CurrentContent.
                m_currentContent = value;
                RaisePropertyChanged("CurrentContent");
            }
        }

        public const string TitlePropertyName = "Title";
        private string _title = string.Empty;
        public string Title
        {
            get { return _title; }
            set { Set(TitlePropertyName, ref _title, value); }
        }
    }
}
