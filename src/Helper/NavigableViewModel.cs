using GalaSoft.MvvmLight;

namespace seltevan.Helper
{
    /// <summary>
    /// Base for view models reached through the navigation service; each subclass must handle both
    /// the becoming-current and second-to-last notifications.
    /// </summary>
    public abstract class NavigableViewModel : ViewModelBase
    {
        /// <summary>
        /// Required to implement. This interface will be called when this viewmodel becomes current ViewModel.
        /// </summary>
        /// <param name="parameter">object </param>
        public abstract void OnNavigatedTo(object parameter = null);
        /// <summary>
        /// Required to implement. This interface will be called when this viewmodel is second to last ViewModel.
        /// </summary>
        /// <param name="parameter">object </param>
        public abstract void OnNavigatingTo(object parameter = null);
    }
}
