/*
 * Backs the welcome page: it exposes a fixed title and message for binding and two commands that
 * leave the page. Get Started picks the next page from the operating system's major version and
 * then logs the click, while Advance Options logs first and then navigates. Both commands look up
 * the navigation service through the service locator at click time rather than holding it. The
 * only injected dependency they share is the telemetry service.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DrabeRia.Libs;
using seltevan.Helper;

namespace seltevan.ViewModel
{    
	public class HomeViewModel : NavigableViewModel
    {
        public const string TitlePropertyName = "Title";
        public const string MessagePropertyName = "Message";

        private readonly ITelemetryService _telemetryService;

        private string _title = null;
        private string _message = null;

        /// <summary>
        /// The message is built from three appended sentences in the fields, not through the
        /// Message setter, so no change notification fires during construction.
        /// </summary>
        public HomeViewModel(ITelemetryService telemetryService)
        {
            _title = "Welcome to the Draberia Support Tool!";
            _message = "The Draberia Support Tool will help troubleshoot or fix issues you're having with your Draberia software. ";
            _message += "If the issue is not resolved, you will have the option to get in contact with Draberia Support to receive direct assistance. ";
            _message += "To begin, click the Get Started button.";

            _telemetryService = telemetryService;
        }

        public override void OnNavigatedTo(object parameter = null)
        {
        }

        public override void OnNavigatingTo(object parameter = null)
        {

        }

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                // Equal strings return early, so setting the same text raises no PropertyChanged;
                // the final true argument also broadcasts the old and new values through the MVVM
                // Light messenger.
                if (_title == value)
                {
                    return;
                }

                string oldValue = _title;
                _title = value;

                RaisePropertyChanged(TitlePropertyName, oldValue, value, true);
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                if (_message == value)
                {
                    return;
                }

                string oldValue = _message;
                _message = value;
     
                RaisePropertyChanged(MessagePropertyName, oldValue, value, true);
            }
        }

        private RelayCommand _getStartedCommand;

        public RelayCommand GetStartedCommand
        {
            get
            {
                // The command is created on first read and cached, so every binding gets the same
                // instance.
                return _getStartedCommand
                    ?? (_getStartedCommand = new RelayCommand(
                    () =>
                    {
						System.Version osVersion = System.Environment.OSVersion.Version;

						// Major version 5 goes to the FAQ page and any other version goes to the
						// query page; telemetry is sent after navigation in both cases.
						if (osVersion.Major == 5) //This is XP
						{
							CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().NavigateTo<FaqViewModel>();
						}
						else
						{
							CommonServiceLocator.ServiceLocator.Current.GetInstance <ViewModelFirstNavigationService> ().NavigateTo<QueryViewModel>();
						}
                        _telemetryService.SendUserActionStream("Get Started", "Home page", OBJECT_TYPE.BUTTON);
                    }));
            }
        }

        private RelayCommand _advanceCommand;

        public RelayCommand AdvanceCommand
        {
            get
            {
                return _advanceCommand
                    ?? (_advanceCommand = new RelayCommand(
                    () =>
                    {
                        // Here telemetry is sent before navigating, the reverse of the Get Started
                        // order.
                        _telemetryService.SendUserActionStream("Advance Options", "Home page", OBJECT_TYPE.BUTTON);
                        CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().NavigateTo<AdvanceViewModel>();
                    }));
            }
        }
    }
}
