namespace seltevan.ViewModel
{
    using seltevan.Helpers;
    using seltevan.Model;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using DrabeRia.Libs;
    using System.Windows;

    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm/getstarted
    /// </para>
    /// </summary>
    public class EulaViewModel : NavigableViewModel
    {
        #region Data Members
        IMultiLevelNavigationService _navigationService;
        IDataService _dataService;
        bool _isEulaChecked;
        #endregion

        /// <summary>
        /// Initializes a new instance of the EulaViewModel class.
        /// </summary>
        public EulaViewModel(IDataService dataService, IMultiLevelNavigationService navigationService)
        {
            _dataService = dataService;
            _navigationService = navigationService;
            // Next starts out disabled. It depends on IsEulaChecked, but the setter raises no
            // CanExecuteChanged, so its state refreshes only if the command is re-queried.
            NextCommand = new RelayCommand(ExecuteNextCommand, CanExecuteNextCommand, false);
            DocContent = _dataService.GetEulaRTF();
        }

        #region Doc Content Bind Property
        public string DocContent { get; private set; }
        #endregion

        #region EulaChecked Bind Property
        public bool IsEulaChecked
        {
            get
            {
                return _isEulaChecked;
            }

            set
            {
                Set(() => IsEulaChecked, ref _isEulaChecked, value);
                // Ticking or clearing the box stores the acceptance at once, before Next is
                // pressed, so clearing it takes back an earlier acceptance.
                ConfigData.AcceptLicense = _isEulaChecked;
            }
        }
        #endregion

        #region Next Command
        public RelayCommand NextCommand { get; private set; }
        private void ExecuteNextCommand()
        {
            _navigationService.NavigateTo(MainWindowPage.MainView);
        }

        private bool CanExecuteNextCommand()
        {
            return IsEulaChecked;
        }
        #endregion
    }
}
