/*
 * Backs the license page. The constructor loads the license RTF that sits beside the running
 * executable into DocContent, and the checkbox binds to IsEulaChecked. That property mirrors its
 * value into ConfigData.AcceptLicense. NextCommand is enabled only while the property is true, and
 * running it navigates to HomeViewModel.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using seltevan.Helper;
using System.IO;
using System.Diagnostics;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    public class EulaViewModel : NavigableViewModel
    {
        public string DocContent { get; set; }

        public EulaViewModel()
        {
            var appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // The path is the executable's directory plus a fixed file name. If reading fails, the
            // error message is logged, DocContent stays null and construction still succeeds.
            string eulaFile = appDir + "\\Draberia EULA.rtf";

            try
            {
                DocContent = File.ReadAllText(eulaFile);
            }
            catch(Exception ex)
            {
                FileLogger.Instance.LogError(ex.Message);
            }
        }

        public override void OnNavigatedTo(object parameter = null)
        {
           
        }

        public override void OnNavigatingTo(object parameter = null)
        {
            
        }

        private bool _isEulaChecked = false;
        public const string EULAAgreePropertyName = "EULA_Agree";

        public bool IsEulaChecked
        {
            get
            {
                return _isEulaChecked;
            }

            set
            {
                // Unchanged values return early, so the config write and the notification happen
                // only on a real change.
                if (_isEulaChecked == value)
                {
                    return;
                }

                var oldValue = _isEulaChecked;
                _isEulaChecked = value;
                ConfigData.AcceptLicense = _isEulaChecked;
                // Raised under EULAAgreePropertyName with broadcast set. In MVVM Light this also
                // sends a PropertyChangedMessage carrying the old and new values through the
                // messenger.
                this.RaisePropertyChanged(EULAAgreePropertyName, oldValue, value, true);
            }
        }
        private RelayCommand<object> _nextCommand;
        public RelayCommand<object> NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand<object>(ExecuteNextCommand,
                    CanExecuteNextCommand));
            }
        }

        void ExecuteNextCommand(object parameter)
        {
            CommonServiceLocator.ServiceLocator.Current.
                GetInstance<ViewModelFirstNavigationService>().
                NavigateTo<HomeViewModel>();
        }

        bool CanExecuteNextCommand(object parameter)
        {
            // The CommandWpf RelayCommand is re-queried by WPF's CommandManager, so Next follows
            // the checkbox without an explicit CanExecuteChanged raise.
            return IsEulaChecked;
        }
    }
}
