/*
 * Hosts a single dialog window whose content switches between a prompt and a progress view in
 * response to messenger messages. A ShowDialogArgs sets the title, takes a PromptDialogViewModel
 * from the service locator, gives it the message, makes it current and sends ShowDialogMessage. A
 * ShowProgressBarArgs swaps in a ProgressDialogViewModel with its text and maximum, leaving the
 * title as it is and sending no message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;

namespace seltevan.ViewModel.Dialogs
{
    public class DialogWindowViewModel : ViewModelBase
    {
        public const string TitlePropertyName = "Title";

        private ViewModelBase m_currentContent;

        #region Properties
        public ViewModelBase CurrentContent
        {
            get { return m_currentContent; }
            set { Set(() => CurrentContent, ref m_currentContent, value); }
        }

        private string _title = string.Empty;
        public string Title
        {
            get { return this._title; }
            set { Set(() => Title, ref _title, value); }
        }

        #endregion

        public DialogWindowViewModel()
        {
            // Both handlers are registered with this instance as recipient and are never
            // unregistered in this class.
            Messenger.Default.Register<seltevan.Helpers.ShowDialogArgs>(this, msg =>
            {
                this.Title = msg.Title;

                var vm = CommonServiceLocator.ServiceLocator.Current.GetInstance<PromptDialogViewModel>();
                vm.QueryMessage = msg.Message;
                CurrentContent = vm;
                Messenger.Default.Send(new Helpers.ShowDialogMessage());
            });

            Messenger.Default.Register<seltevan.Helpers.ShowProgressBarArgs>(this, msg =>
            {
                var vm = CommonServiceLocator.ServiceLocator.Current.GetInstance<ProgressDialogViewModel>();
                vm.DownloadMessage = msg.Message;
                vm.Maximumn = msg.MaxRange;
                CurrentContent = vm;
            });
        }
    }
}
