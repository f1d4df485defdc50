/*
 * Navigation in several levels: a top window page, sections inside the main view, and the steps
 * within each section, each level keyed by its own enum.
 */
namespace seltevan.Helpers
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The navigation converters compare these enum values against a parameter to show or highlight
    /// the page that matches.
    /// </summary>
    public interface IMultiLevelNavigationService
    {
        /// <summary>
        /// The view model for the page most recently navigated to.
        /// </summary>
        NavigableViewModel CurrentViewModel { get; }
        MainWindowPage CurrentTopPageKey { get; }
        MainViewPage CurrentMainPageKey { get; }
        GetStartedPage CurrentGetStartedPageKey { get; }
        ExistingTicketsPage CurrentExistingTicketsPageKey { get; }
        AdvancedPage CurrentAdvancedPageKey { get; }
        RepairPage CurrentRepairPageKey { get; }

        /// <summary>
        /// pageKey is typed as object, so one method accepts a key from any of the page enums
        /// below.
        /// </summary>
        void NavigateTo(object pageKey);
        void NavigateTo(object pageKey, object parameter);
    }

    public enum MainWindowPage
    {
        Eula,
        MainView,
    }

    public enum MainViewPage
    {
        GetStarted,
        Repair,
        Advanced,
        ExistingTickets,
        About
    }

    public enum GetStartedPage
    {
        Land,
        GetHelp,
        NewTicket,
        LogCollection,
        Finished
    }

    public enum ExistingTicketsPage
    {
        Search,
        LogCollection,
        Finished
    }

    public enum AdvancedPage
    {
        Actions,
        LogCollection,
        SystemRepairProgress
    }

    public enum RepairPage
    {
        Product,
        Reason,
        ReasonMore,
        Start,
        Progress,
        Finished
    }
}
