/*
 * Bindable state for the download progress view: a maximum that defaults to 100, a current value
 * starting at 0 and a message, each raising change notification through Set. Its cancel command
 * asks the native API to stop the download and then reports itself as no longer executable.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DrabeRia.Libs;

namespace seltevan.ViewModel.Dialogs
{
    internal class ProgressDialogViewModel : ViewModelBase
    {
        #region
        private RelayCommand<object> _cancelCommand;
        private bool _canRunCancelCommand = true;
        #endregion

        #region
        public const string MaximumnPropertyName = "Maximumn";
        private int _maximumn = 100;

        public const string CurrentProgressPropertyName = "CurrentProgress";
        private double _currentProgress = default(double);

        public const string DownloadMessagePropertyName = "DownloadMessage";
        private string _downloadMessage = string.Empty;
        #endregion

        #region Commands
        public ProgressDialogViewModel()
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
                this.Set(MaximumnPropertyName, ref _maximumn, value);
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
                this.Set(CurrentProgressPropertyName, ref _currentProgress, value);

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
                this.Set(DownloadMessagePropertyName, ref _downloadMessage, value);
            }
        }

        public RelayCommand<object> CancelCommand
        {
            get
            {
                // Created on first access and cached, so every binding shares one command and its
                // enabled state.
                return _cancelCommand
                    ?? (_cancelCommand = new RelayCommand<object>(ExecuteCancelCommand, CanExecuteCancelCommand));
            }
        }

        private void ExecuteCancelCommand(object parameter)
        {
            NativeMbCleanApi.CancelDownload();
            // Never set back to true, so after a single cancel, CanExecute returns false for the
            // rest of this instance's life.
            _canRunCancelCommand = false;
        }

        private bool CanExecuteCancelCommand(object parameter)
        {
            return _canRunCancelCommand;
        }
        #endregion
    }
}
