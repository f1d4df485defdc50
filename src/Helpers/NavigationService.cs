/*
 * Routes each page key by its enum type: window keys are shown directly, a section key reopens
 * that section at the sub-page it last held, and a sub-page key is recorded, opens its section and
 * is shown. Each time a page is shown, its view model is looked up from the service locator.
 * Changing section first calls OnNavigatingFrom on the page being left, and navigations made
 * during that call only record keys and call OnNavigatedTo.
 */
namespace seltevan.Helpers
{
    using System;
    using System.Collections.Generic;
    using CommonServiceLocator;
    using GalaSoft.MvvmLight;
    using seltevan.ViewModel;

    /// <summary>
    /// Keeps one current page key for each navigation level and shows the view model of the page
    /// navigated to. Each section keeps its current sub-page while another section is shown.
    /// </summary>
    public class NavigationService : ObservableObject, IMultiLevelNavigationService
    {
        // Lambdas, so a view model type is only loaded when its page is shown.
        private static readonly Dictionary<object, Func<NavigableViewModel>> ViewModels = new Dictionary<object, Func<NavigableViewModel>>
        {
            { MainWindowPage.Eula, () => Get<EulaViewModel>() },
            { MainWindowPage.MainView, () => Get<MainViewModel>() },
            { MainViewPage.About, () => Get<AboutViewModel>() },
            { GetStartedPage.Land, () => Get<LandingPageViewModel>() },
            { GetStartedPage.GetHelp, () => Get<GetHelpViewModel>() },
            { GetStartedPage.NewTicket, () => Get<NewTicketViewModel>() },
            { GetStartedPage.LogCollection, () => Get<LogCollectionViewModel>() },
            { GetStartedPage.Finished, () => Get<TicketFinishedViewModel>() },
            { ExistingTicketsPage.Search, () => Get<SearchTicketViewModel>() },
            { ExistingTicketsPage.LogCollection, () => Get<LogCollectionViewModel>() },
            { ExistingTicketsPage.Finished, () => Get<TicketFinishedViewModel>() },
            { AdvancedPage.Actions, () => Get<AdvancedViewModel>() },
            { AdvancedPage.LogCollection, () => Get<LogCollectionViewModel>() },
            { AdvancedPage.SystemRepairProgress, () => Get<SystemRepairProgressViewModel>() },
            { RepairPage.Product, () => Get<RepairProductViewModel>() },
            { RepairPage.Reason, () => Get<RepairReasonViewModel>() },
            { RepairPage.ReasonMore, () => Get<RepairReasonMoreViewModel>() },
            { RepairPage.Start, () => Get<RepairReasonMoreViewModel>() },
            { RepairPage.Progress, () => Get<RepairProgressViewModel>() },
            { RepairPage.Finished, () => Get<RepairFinishedViewModel>() },
        };

        private NavigableViewModel _currentViewModel;
        private MainWindowPage _currentTopPageKey;
        private MainViewPage _currentMainPageKey;
        /// <summary>
        /// Until a page of its section is shown, each sub-page key holds its enum's default value,
        /// and SubPageOf returns that value as the section's sub-page.
        /// </summary>
        private GetStartedPage _currentGetStartedPageKey;
        private ExistingTicketsPage _currentExistingTicketsPageKey;
        private AdvancedPage _currentAdvancedPageKey;
        private RepairPage _currentRepairPageKey;
        /// <summary>
        /// True only while the left page's OnNavigatingFrom runs; nested sub-page navigations then
        /// record their key without changing CurrentViewModel, and a nested section change fires no
        /// second OnNavigatingFrom.
        /// </summary>
        private bool _leavingSection;

        /// <summary>
        /// Set raises PropertyChanged only when the value differs, so showing the instance that is
        /// already current notifies nobody, although OnNavigatedTo still runs.
        /// </summary>
        public NavigableViewModel CurrentViewModel
        {
            get { return _currentViewModel; }
            private set { Set(() => CurrentViewModel, ref _currentViewModel, value); }
        }

        public MainWindowPage CurrentTopPageKey
        {
            get { return _currentTopPageKey; }
            private set { Set(() => CurrentTopPageKey, ref _currentTopPageKey, value); }
        }

        public MainViewPage CurrentMainPageKey
        {
            get { return _currentMainPageKey; }
            private set { Set(() => CurrentMainPageKey, ref _currentMainPageKey, value); }
        }

        public GetStartedPage CurrentGetStartedPageKey
        {
            get { return _currentGetStartedPageKey; }
            private set { Set(() => CurrentGetStartedPageKey, ref _currentGetStartedPageKey, value); }
        }

        public ExistingTicketsPage CurrentExistingTicketsPageKey
        {
            get { return _currentExistingTicketsPageKey; }
            private set { Set(() => CurrentExistingTicketsPageKey, ref _currentExistingTicketsPageKey, value); }
        }

        public AdvancedPage CurrentAdvancedPageKey
        {
            get { return _currentAdvancedPageKey; }
            private set { Set(() => CurrentAdvancedPageKey, ref _currentAdvancedPageKey, value); }
        }

        public RepairPage CurrentRepairPageKey
        {
            get { return _currentRepairPageKey; }
            private set { Set(() => CurrentRepairPageKey, ref _currentRepairPageKey, value); }
        }

        public void NavigateTo(object pageKey)
        {
            NavigateTo(pageKey, null);
        }

        public void NavigateTo(object pageKey, object parameter)
        {
            // Window-level keys leave every section key untouched and send no OnNavigatingFrom to
            // the page being replaced.
            if (pageKey is MainWindowPage)
            {
                CurrentTopPageKey = (MainWindowPage)pageKey;
                Show(pageKey, parameter);
                return;
            }

            // Example: NavigateTo(MainViewPage.Repair, RepairPage.Progress) opens Repair, sees a
            // RepairPage parameter and recurses as NavigateTo(RepairPage.Progress, null), so that
            // page gets a null parameter; a string parameter instead goes to the remembered repair
            // page.
            if (pageKey is MainViewPage)
            {
                var section = (MainViewPage)pageKey;
                OpenSection(section);
                object subPage = SubPageOf(section);
                // A sub-page key of this section as the parameter opens that sub-page.
                if (parameter != null && subPage != null && parameter.GetType() == subPage.GetType())
                    NavigateTo(parameter, null);
                else
                    Show(subPage ?? section, parameter);
                return;
            }

            // Resolved before any key is written, so null or a key of any other type throws
            // ArgumentException and nothing changes.
            MainViewPage owner = SectionOf(pageKey);
            // Once SectionOf has succeeded, the key is one of the four sub-page enums, so the
            // closing cast to RepairPage cannot fail.
            if (pageKey is GetStartedPage)
                CurrentGetStartedPageKey = (GetStartedPage)pageKey;
            else if (pageKey is ExistingTicketsPage)
                CurrentExistingTicketsPageKey = (ExistingTicketsPage)pageKey;
            else if (pageKey is AdvancedPage)
                CurrentAdvancedPageKey = (AdvancedPage)pageKey;
            else
                CurrentRepairPageKey = (RepairPage)pageKey;

            // Example: on GetStartedPage.NewTicket, NavigateTo(AdvancedPage.Actions) calls
            // OnNavigatingFrom on the NewTicket view model; if that navigates to
            // GetStartedPage.Land, Land becomes the remembered GetStarted page and its
            // OnNavigatedTo runs, and then Actions is shown.
            if (_leavingSection)
            {
                // A page left behind sends its section elsewhere; the section being opened stays.
                ViewModels[pageKey]().OnNavigatedTo(parameter);
                return;
            }
            // OpenSection runs first, so the old page's OnNavigatingFrom completes before the new
            // page's OnNavigatedTo.
            OpenSection(owner);
            Show(pageKey, parameter);
        }

        private void OpenSection(MainViewPage section)
        {
            // Moves inside one section send no notification, and the flag check stops a section
            // change made from within OnNavigatingFrom from notifying again.
            if (section != CurrentMainPageKey && !_leavingSection)
            {
                _leavingSection = true;
                try
                {
                    // The left page is the section's remembered sub-page, or the section key
                    // itself when SubPageOf gives null, as for About.
                    object left = SubPageOf(CurrentMainPageKey) ?? CurrentMainPageKey;
                    ViewModels[left]().OnNavigatingFrom();
                }
                finally
                {
                    // Cleared even if OnNavigatingFrom throws; the exception then leaves
                    // CurrentMainPageKey unchanged, whereas a flag left set would make each later
                    // sub-page navigation skip Show.
                    _leavingSection = false;
                }
            }
            CurrentMainPageKey = section;
        }

        private void Show(object pageKey, object parameter)
        {
            // Throws KeyNotFoundException for a key without an entry; keys are boxed enums whose
            // equality also compares the enum type, so GetStartedPage.Finished and
            // ExistingTicketsPage.Finished are separate entries.
            NavigableViewModel viewModel = ViewModels[pageKey]();
            // Assigned before OnNavigatedTo, so a NavigateTo started from inside OnNavigatedTo
            // replaces it and that later page stays shown.
            CurrentViewModel = viewModel;
            viewModel.OnNavigatedTo(parameter);
        }

        private object SubPageOf(MainViewPage section)
        {
            switch (section)
            {
                case MainViewPage.GetStarted: return CurrentGetStartedPageKey;
                case MainViewPage.ExistingTickets: return CurrentExistingTicketsPageKey;
                case MainViewPage.Advanced: return CurrentAdvancedPageKey;
                case MainViewPage.Repair: return CurrentRepairPageKey;
                default: return null;
            }
        }

        private static MainViewPage SectionOf(object subPage)
        {
            if (subPage is GetStartedPage) return MainViewPage.GetStarted;
            if (subPage is ExistingTicketsPage) return MainViewPage.ExistingTickets;
            if (subPage is AdvancedPage) return MainViewPage.Advanced;
            if (subPage is RepairPage) return MainViewPage.Repair;
            throw new ArgumentException("Unknown page key " + subPage, "pageKey");
        }

        private static T Get<T>() where T : NavigableViewModel
        {
            // Whether repeated calls return one shared instance depends on how the type is
            // registered with the locator.
            return ServiceLocator.Current.GetInstance<T>();
        }
    }
}
