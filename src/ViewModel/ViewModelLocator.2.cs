using GalaSoft.MvvmLight.Ioc;

using CommonServiceLocator;
using seltevan.Helper;
using seltevan.Model;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // The provider must be set before any GetInstance call, including the one made by Main
            // below.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<ITelemetryService, TelemetryService>();
            SimpleIoc.Default.Register<IMessageService, DialogService>();            
            SimpleIoc.Default.Register<IDataService, DataService>();
            SimpleIoc.Default.Register<ISearchTicket, SearchTicketService>();

            SimpleIoc.Default.Register<ChildViewModel>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<ProgressBarViewModel>();
            SimpleIoc.Default.Register<QueryUserViewModel>();

            // Main resolves MainViewModel, so MainViewModel must be registered above this line.
            var navService = new ViewModelFirstNavigationService(Main);

            //registering Eula as navigable view model                                   
            SimpleIoc.Default.Register<EulaViewModel>();
            // Each page is registered and then added with a factory. The factory defers resolution
            // until navigation, and SimpleIoc returns the same default instance every time.
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<EulaViewModel>());

            SimpleIoc.Default.Register<HomeViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<HomeViewModel>());
            
            SimpleIoc.Default.Register<QueryViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<QueryViewModel>());

            SimpleIoc.Default.Register<SubmitViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<SubmitViewModel>());

            SimpleIoc.Default.Register<EndViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<EndViewModel>());

            SimpleIoc.Default.Register<AdvanceViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<AdvanceViewModel>());

            SimpleIoc.Default.Register<FaqViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<FaqViewModel>());

            SimpleIoc.Default.Register<UploadLogViewModel>();
            navService.AddNavigableElement(() => SimpleIoc.Default.GetInstance<UploadLogViewModel>());

            //Registering navigation service so that everything has access to it
            SimpleIoc.Default.Register<ViewModelFirstNavigationService>(() => navService);
        }

        /// <summary>
        /// Gets the Main property binding in the viewmodel locator.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Gets the Child property binding in the viewmodel locator.
        /// </summary>
        public ChildViewModel Child
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ChildViewModel>();
            }
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
            // This drops all registrations and instances. Later GetInstance calls fail until the
            // constructor runs again.
            SimpleIoc.Default.Reset();
        }
    }
}
