/*
 * Builds the application's dependency container and exposes view models to XAML bindings. The
 * static constructor runs once, before the first locator is used. It points ServiceLocator at
 * SimpleIoc.Default and registers design-time or run-time service implementations. It also
 * registers one shared NavigationService under both its own type and IMultiLevelNavigationService,
 * then the view model types. Each property resolves its type from the container, and SimpleIoc
 * caches the default instance, so repeated reads return the same object. Each locator instance
 * also starts network monitoring and answers connectivity changes with a dialog.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using DrabeRia.Libs;
using seltevan.Helpers;
using seltevan.Model;
using seltevan.ViewModel.Dialogs;
using static DrabeRia.Libs.NetworkMonitor;
using System;

namespace seltevan.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.mvvmlight.net
    /// </para>
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Registration order among types doesn't matter here, because SimpleIoc resolves
        /// constructor dependencies when an instance is first requested, not when it is registered.
        /// </summary>
        static ViewModelLocator()
        {
            // Must come before any ServiceLocator.Current call; the properties and the network
            // handler below all go through it.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // Created eagerly and captured by both factory registrations below, so the
            // concrete-type and interface lookups return this same object.
            NavigationService nav = new NavigationService();

            // The designer branch registers no IDialogService or IProgressService; only the
            // run-time branch does.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view services and models
                SimpleIoc.Default.Register<IDataService, DesignTime.DesignDataService>();
                SimpleIoc.Default.Register<ILogCollectionService, DesignTime.DesignLogCollectionService>();
                SimpleIoc.Default.Register<ISearchTicket, DesignTime.DesignSearchTicketService>();
                SimpleIoc.Default.Register<ISystemRepairService, DesignTime.DesignSystemRepairService>();
                SimpleIoc.Default.Register<ITelemetryService, DesignTime.DesignTelemetryService>();
            }
            else
            {
                SimpleIoc.Default.Register<IDataService, DataService>();
                SimpleIoc.Default.Register<ILogCollectionService, LogCollectionService>();
                SimpleIoc.Default.Register<ISearchTicket, SearchTicketService>();
                SimpleIoc.Default.Register<IDialogService, DialogService>();
                SimpleIoc.Default.Register<IProgressService, ProgressDialogService>();
                SimpleIoc.Default.Register<ITelemetryService, TelemetryService>();
                SimpleIoc.Default.Register<ISystemRepairService, SystemRepairService>();
            }

            // Registered under the concrete NavigationService type, which the Navigation property
            // resolves.
            SimpleIoc.Default.Register(() => nav);
            // View models that take IMultiLevelNavigationService in their constructors, such as
            // TicketFinishedViewModel, receive this same nav instance.
            SimpleIoc.Default.Register<IMultiLevelNavigationService>(() => nav);
            // Registered without a factory: SimpleIoc builds each one on first request and injects
            // registered services into its constructor.
            SimpleIoc.Default.Register<MainWindowViewModel>();
            SimpleIoc.Default.Register<MainViewModel>();            
            SimpleIoc.Default.Register<EulaViewModel>();            
            SimpleIoc.Default.Register<SearchTicketViewModel>();            
            SimpleIoc.Default.Register<GetHelpViewModel>();
            SimpleIoc.Default.Register<LandingPageViewModel>();
            SimpleIoc.Default.Register<LogCollectionViewModel>();
            SimpleIoc.Default.Register<NewTicketViewModel>();            
            SimpleIoc.Default.Register<TicketFinishedViewModel>();            
            SimpleIoc.Default.Register<AdvancedViewModel>();            
            SimpleIoc.Default.Register<AboutViewModel>();            
            SimpleIoc.Default.Register<RepairReasonViewModel>();            
            SimpleIoc.Default.Register<RepairReasonMoreViewModel>();            
            SimpleIoc.Default.Register<RepairProgressViewModel>();
            SimpleIoc.Default.Register<RepairFinishedViewModel>();
            SimpleIoc.Default.Register<SystemRepairProgressViewModel>();            
            SimpleIoc.Default.Register<DialogWindowViewModel>();
            SimpleIoc.Default.Register<ProgressDialogViewModel>();
            SimpleIoc.Default.Register<PromptDialogViewModel>();
            SimpleIoc.Default.Register<RepairProductViewModel>();
        }

        public ViewModelLocator()
        {
            // Called on every construction of a locator, passing this instance's
            // OnNetworkChangeNotification as the callback.
            NetworkMonitor.StartMonitor(OnNetworkChangeNotification);
        }

        public NavigationService Navigation
        {
            get
            {
                // Returns the nav object created in the static constructor.
                return ServiceLocator.Current.GetInstance<NavigationService>();
            }
        }

        public MainWindowViewModel MainWindow
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainWindowViewModel>();
            }
        }

        public EulaViewModel Eula
        {
            get
            {
                return ServiceLocator.Current.GetInstance<EulaViewModel>();
            }
        }

        /// <summary>
        /// Despite the property name, this resolves the search-ticket view model.
        /// </summary>
        public SearchTicketViewModel ExistingTicket
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SearchTicketViewModel>();
            }
        }

        public GetHelpViewModel GetHelp
        {
            get
            {
                return ServiceLocator.Current.GetInstance<GetHelpViewModel>();
            }
        }

        public LogCollectionViewModel LogCollection
        {
            get
            {
                return ServiceLocator.Current.GetInstance<LogCollectionViewModel>();
            }
        }

        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public NewTicketViewModel NewTicket
        {
            get
            {
                return ServiceLocator.Current.GetInstance<NewTicketViewModel>();
            }
        }

        public TicketFinishedViewModel TicketFinished
        {
            get
            {
                return ServiceLocator.Current.GetInstance<TicketFinishedViewModel>();
            }
        }

        public AdvancedViewModel Advanced
        {
            get
            {
                return ServiceLocator.Current.GetInstance<AdvancedViewModel>();
            }
        }

        public AboutViewModel About
        {
            get
            {
                return ServiceLocator.Current.GetInstance<AboutViewModel>();
            }
        }

        public LandingPageViewModel LandingPage
        {
            get
            {
                return ServiceLocator.Current.GetInstance<LandingPageViewModel>();
            }
        }

        public RepairProductViewModel RepairProduct
        {
            get
            {
                return ServiceLocator.Current.GetInstance<RepairProductViewModel>();
            }
        }

        public RepairReasonViewModel RepairReason
        {
            get
            {
                return ServiceLocator.Current.GetInstance<RepairReasonViewModel>();
            }
        }

        public RepairReasonMoreViewModel RepairReasonMore
        {
            get
            {
                return ServiceLocator.Current.GetInstance<RepairReasonMoreViewModel>();
            }
        }

        /// <summary>
        /// Resolves the same type as RepairReasonMore, so both bindings share one
        /// RepairReasonMoreViewModel instance.
        /// </summary>
        public RepairReasonMoreViewModel RepairStart
        {
            get
            {
                return ServiceLocator.Current.GetInstance<RepairReasonMoreViewModel>();
            }
        }

        public RepairProgressViewModel RepairProgress
        {
            get
            {
                return ServiceLocator.Current.GetInstance<RepairProgressViewModel>();
            }
        }

        public RepairFinishedViewModel RepairFinished
        {
            get
            {
                return ServiceLocator.Current.GetInstance<RepairFinishedViewModel>();
            }
        }

        public SystemRepairProgressViewModel SystemRepairProgress
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SystemRepairProgressViewModel>();
            }
        }

        /// <summary>
        /// ProgressDialogViewModel and PromptDialogViewModel are registered too but have no
        /// property here, so bindings can't reach them through this locator.
        /// </summary>
        public DialogWindowViewModel Dialog
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DialogWindowViewModel>();
            }
        }
        public static void Cleanup()
        {
        }

        /// <summary>
        /// Resolves IDialogService on each call rather than at construction, so it depends on the
        /// run-time registration. False shows an error dialog and true shows a restored-connection
        /// message, each with an empty callback.
        /// </summary>
        private async void OnNetworkChangeNotification(bool IsAvailable)
        {
            IDialogService dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
            if (!IsAvailable)
            {
                // Awaited inside an async void method, so the monitor's call returns without
                // waiting for the dialog to close.
                await dialogService.ShowError("There is no internet connection.", "Network Status", "Ok", () => { });
            }
            else
            {
                await dialogService.ShowMessage("The internet connection has been restored.", "Network Status", "Ok", () => { });
            }
        }
    }
}
