/*
 * Backs the final page, which shows a heading, a message and a link taken from the navigation
 * parameter, and offers an exit button. OnNavigatedTo copies an EndingMessage into the backing
 * fields. Until one arrives, the title keeps its built-in upload text and the other strings stay
 * empty. ExitCommand records the click. OnExit then sends the page's client telemetry, waits for
 * it briefly and broadcasts the "ExitApplication" string.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helper;
using seltevan.Model;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    class EndViewModel : NavigableViewModel
    {
        public const string MessagePropertyName = "Message";
        public const string LinkPropertyName = "Link";
        public const string LinkTextPropertyName = "LinkText";
        private readonly ITelemetryService _telemetryService;
        private RelayCommand _exitCommand;
        private string _message = string.Empty;
        private string _title = "Logs have been uploaded succesfully!";
        private string _link = string.Empty;
        private string _linkText = string.Empty;
        public EndViewModel(ITelemetryService telemetryService)
        {
            _message = "";
            _telemetryService = telemetryService;
        }

        public override void OnNavigatedTo(object parameter = null)
        {
            // Any other parameter type, or none, leaves the current values untouched.
            EndingMessage endingMessage = parameter as EndingMessage;

            if (endingMessage != null)
            {
                // These assignments skip the property setters, so no PropertyChanged is raised for
                // the four values set here.
                _title = endingMessage.Heading;
                _message = endingMessage.Message;
                _link = endingMessage.Link;
                _linkText = endingMessage.LinkText;
            }
        }

        public override void OnNavigatingTo(object parameter = null)
        {
            
        }

        public string Message
        {
            get { return _message; }
            set
            {
                Set(MessagePropertyName, ref _message, value);
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                RaisePropertyChanged(()=>Title);
            }
        }

        public string Link
        {
            get { return _link; }

            set
            {
                Set(LinkPropertyName, ref _link, value);
            }
        }

        public string LinkText
        {
            get { return _linkText; }

            set
            {
                Set(LinkTextPropertyName, ref _linkText, value);
            }
        }

        public RelayCommand ExitCommand
        {
            get
            {
                // Created on first access and cached, so every binding gets the same command
                // instance.
                return _exitCommand ?? (_exitCommand = new RelayCommand(() =>
                {
                    _telemetryService.SendUserActionStream("Exit", "End View page", OBJECT_TYPE.Button);
                    OnExit();
                }));
            }
        }

        private void OnExit()
        {
           // Waits up to 2000 ms and ignores the bool that Wait returns, so a slow send does not
           // hold back the exit message below. A faulted send makes Wait throw, and the message is
           // then not sent.
           _telemetryService.SendClientStream(TRIGGER_TYPE.NONE, "End View page").Wait(2000);
            Messenger.Default.Send("ExitApplication");
        }
    }
}
