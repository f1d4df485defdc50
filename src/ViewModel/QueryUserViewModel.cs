/*
 * Backs a yes/no question: the view binds QueryMessage and the two commands, and the caller awaits
 * tcs.Task to learn the answer, true for Yes and false for No. No also sends a CloseDialogMessage
 * through the default messenger so the dialog can close.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;

namespace seltevan.ViewModel
{
    class QueryUserViewModel : ViewModelBase
    {
        public const string QueryMessagePropertyName = "QueryMessage";

        private RelayCommand _yesCommand;
        private RelayCommand _noCommand;


        public TaskCompletionSource<bool> tcs { get; set; } 

        public QueryUserViewModel()
        {
            // A fresh TaskCompletionSource is made per instance, and it can be completed only
            // once, so each instance answers a single question.
            tcs = new TaskCompletionSource<bool>();
        }

        private string _queryMessage = string.Empty;
        public string QueryMessage
        {
            get
            {
                return _queryMessage;
            }

            set
            {
                Set(QueryMessagePropertyName, ref _queryMessage, value);
            }
        }

        public RelayCommand YesCommand
        {
            get
            {
                return _yesCommand
                    ?? (_yesCommand = new RelayCommand(
                    () =>
                    {
                        tcs.SetResult(true);
                    }));
            }
        }

        public RelayCommand NoCommand
        {
            get
            {
                return _noCommand
                    ?? (_noCommand = new RelayCommand(
                    () =>
                    {
                        tcs.SetResult(false);
                        Messenger.Default.Send<CloseDialogMessage>(new CloseDialogMessage());
                    }));
            }
        }

    }
}
