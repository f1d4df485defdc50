/*
 * Value converter that shows a bound element only when the current page value equals the page
 * given as the parameter, so one bound property can switch between page views. Each comparison
 * needs both values to be of the same page enum type.
 */
namespace seltevan.Converters
{
    using Helpers;
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    /// <summary>
    /// These attributes list five source types for tooling, while Convert also handles
    /// ExistingTicketsPage.
    /// </summary>
    [ValueConversion(typeof(MainWindowPage), typeof(Visibility))]
    [ValueConversion(typeof(MainViewPage), typeof(Visibility))]
    [ValueConversion(typeof(GetStartedPage), typeof(Visibility))]
    [ValueConversion(typeof(AdvancedPage), typeof(Visibility))]
    [ValueConversion(typeof(RepairPage), typeof(Visibility))]
    public class NavigationVisibilityConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Checks each supported page enum in turn; the first pair of matching types decides the
        /// result. For example, RepairPage.Start against RepairPage.Start gives Visible, while
        /// RepairPage.Start against RepairPage.Progress gives Collapsed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && parameter != null)
            {
                var mainWindowPageType = typeof(MainWindowPage);
                var mainViewPageType = typeof(MainViewPage);
                var getStartedPageType = typeof(GetStartedPage);
                var existingTicketsPageType = typeof(ExistingTicketsPage);
                var advancedPageType = typeof(AdvancedPage);
                var repairPageType = typeof(RepairPage);

                // Collapsed rather than Hidden, so a page that is not shown takes no layout space.
                if (value.GetType() == mainWindowPageType && parameter.GetType() == mainWindowPageType)
                    return ((MainWindowPage)value == (MainWindowPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == repairPageType && parameter.GetType() == repairPageType)
                    return ((RepairPage)value == (RepairPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == mainViewPageType && parameter.GetType() == mainViewPageType)
                    return ((MainViewPage)value == (MainViewPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == getStartedPageType && parameter.GetType() == getStartedPageType)
                    return ((GetStartedPage)value == (GetStartedPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == existingTicketsPageType && parameter.GetType() == existingTicketsPageType)
                    return ((ExistingTicketsPage)value == (ExistingTicketsPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == advancedPageType && parameter.GetType() == advancedPageType)
                    return ((AdvancedPage)value == (AdvancedPage)parameter) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Null inputs, mismatched enum types or unsupported types all collapse the element
            // instead of throwing.
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Bindings must be one-way, because writing a value back through this converter throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
