/*
 * Yes/no prompt view model that reports the user's answer through a TaskCompletionSource. Each
 * instance starts with a fresh source; Yes completes it with true and No with false, and only No
 * also sends CloseDialogMessage.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;

namespace seltevan.ViewModel.Dialogs
{
    internal class PromptDialogViewModel : ViewModelBase
    {
        #region      
        /// <summary>
        /// The public setter lets a caller swap in a new source; each command completes whichever
        /// source is current when it is pressed.
        /// </summary>
        public TaskCompletionSource<bool> tcs { get; set; }
        #endregion

        #region
        public const string QueryMessagePropertyName = "QueryMessage";
        private string _queryMessage = string.Empty;
        #endregion

        #region Commands
        private RelayCommand _yesCommand;
        private RelayCommand _noCommand;

        public PromptDialogViewModel()
        {
            this.tcs = new TaskCompletionSource<bool>();
        }

        public string QueryMessage
        {
            get
            {
                return _queryMessage;
            }

            set
            {
                this.Set(QueryMessagePropertyName, ref _queryMessage, value);
            }
        }

        /// <summary>
        /// TrySetResult keeps the first answer, so each instance answers only once and a later
        /// press changes nothing.
        /// </summary>
        public RelayCommand YesCommand
        {
            get
            {
                return _yesCommand
                    ?? (_yesCommand = new RelayCommand(() =>
                                          {
                                              tcs.TrySetResult(true);
                                          }));
            }

        }

        public RelayCommand NoCommand
        {
            get
            {
                return _noCommand
                   ?? (_noCommand = new RelayCommand(() =>
                                         {
                                             tcs.TrySetResult(false);
                                             // The answer is set before the close message is sent,
                                             // so anything awaiting tcs already has false when the
                                             // close goes out.
                                             Messenger.Default.Send(new CloseDialogMessage());
                                         }));
            }
        }
        #endregion
    }
}
