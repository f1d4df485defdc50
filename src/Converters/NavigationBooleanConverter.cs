/*
 * Value converter that yields true when a bound navigation enum value equals the enum value passed
 * as the converter parameter, so a binding can mark the current page.
 */
namespace seltevan.Converters
{
    using Helpers;
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Markup;

    /// <summary>
    /// These attributes declare the source types for tooling; Convert checks the same three enum
    /// types at run time.
    /// </summary>
    [ValueConversion(typeof(MainWindowPage), typeof(bool))]
    [ValueConversion(typeof(MainViewPage), typeof(bool))]
    [ValueConversion(typeof(GetStartedPage), typeof(bool))]
    public class NavigationBooleanConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Value and parameter must be the same one of the three enum types; null, mixed or other
        /// types give false. For example, GetStartedPage.NewTicket against GetStartedPage.NewTicket
        /// gives true, but against MainViewPage.Repair gives false even if the underlying numbers
        /// match.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && parameter != null)
            {
                var mainWindowPageType = typeof(MainWindowPage);
                var mainViewPageType = typeof(MainViewPage);
                var getStartedPageType = typeof(GetStartedPage);

                // Exact type checks ensure the casts below cannot throw.
                if (value.GetType() == mainWindowPageType && parameter.GetType() == mainWindowPageType)
                    return ((MainWindowPage)value == (MainWindowPage)parameter);

                if (value.GetType() == mainViewPageType && parameter.GetType() == mainViewPageType)
                    return ((MainViewPage)value == (MainViewPage)parameter);

                if (value.GetType() == getStartedPageType && parameter.GetType() == getStartedPageType)
                    return ((GetStartedPage)value == (GetStartedPage)parameter);
            }
            return false;
        }

        /// <summary>
        /// Only one-way bindings work with this converter, because writing a value back through it
        /// throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returning itself lets XAML use the converter inline as a markup extension without
        /// declaring a resource.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
