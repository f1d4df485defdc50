/*
 * Holds the state bound by a download progress bar: the maximum, the current value and a status
 * text. It also offers a command that cancels the download through
 * NativeMbCleanApi.CancelDownload.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    class ProgressBarViewModel : ViewModelBase
    {
        public const string MaximumnPropertyName = "Maximumn";
        public const string CurrentProgressPropertyName = "CurrentProgress";
        public const string DownloadMessagePropertyName = "DownloadMessage";
        
        private double _currentProgress;

        private RelayCommand<object> _cancelCommand;
        /// <summary>
        /// Starts true so cancel is available; ExecuteCancelCommand sets it false and nothing in
        /// this class sets it back, so cancel runs once per instance.
        /// </summary>
        private bool _canRunCancelCommand = true;
        /// <summary>
        /// Defaults to 100, so CurrentProgress reads as a percentage until a different maximum is
        /// set.
        /// </summary>
        private int _maximumn = 100;

        private string _downloadMessage = String.Empty;



        public ProgressBarViewModel() 
        {
        }

        public int Maximumn
        {
            get
            {
                return _maximumn;
            }
            set
            {
                // Set assigns the value and raises PropertyChanged only when it differs from the
                // stored one.
                Set(MaximumnPropertyName, ref _maximumn, value);
            }
        }

        public double CurrentProgress
        {
            get
            {
                return _currentProgress;
            }
            set 
            {
                Set(CurrentProgressPropertyName, ref _currentProgress, value);
            }
        }

        public string DownloadMessage 
        {
            get
            {
                return _downloadMessage;
            }
            set
            {
                Set(DownloadMessagePropertyName, ref _downloadMessage, value);
            }
        }
        
        

        public RelayCommand<object> CancelCommand
        {
            get
            {
                return _cancelCommand
                    ?? (_cancelCommand = new RelayCommand<object>(ExecuteCancelCommand, CanExecuteCancelCommand));
            }
        }
        private void ExecuteCancelCommand(object parameter)
        {
            NativeMbCleanApi.CancelDownload();
            _canRunCancelCommand = false;
        }
        private bool CanExecuteCancelCommand(object parameter)
        {
            return _canRunCancelCommand;
        }

    }
}
