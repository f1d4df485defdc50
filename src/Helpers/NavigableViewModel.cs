using GalaSoft.MvvmLight;

namespace seltevan.Helpers
{
    /// <summary>
    /// Base for view models reached through the navigation service; a subclass overrides the
    /// notifications it needs.
    /// </summary>
    public abstract class NavigableViewModel : ViewModelBase
    {
        /// <summary>
        /// Called when this viewmodel becomes current ViewModel.
        /// </summary>
        /// <param name="parameter">object </param>
        public virtual void OnNavigatedTo(object parameter = null) { }
        /// <summary>
        /// Called when the navigation leaves this viewmodel's section.
        /// </summary>
        /// <param name="parameter">object </param>
        public virtual void OnNavigatingFrom(object parameter = null) { }
    }
}
