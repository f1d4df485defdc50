namespace seltevan.Converters
{
    using Helpers;
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    [ValueConversion(typeof(MainWindowPage), typeof(Visibility))]
    [ValueConversion(typeof(MainViewPage), typeof(Visibility))]
    [ValueConversion(typeof(GetStartedPage), typeof(Visibility))]
    [ValueConversion(typeof(AdvancedPage), typeof(Visibility))]
    [ValueConversion(typeof(RepairPage), typeof(Visibility))]
    public class NavigationVisibilityConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && parameter != null)
            {
                var valuetype1 = typeof(MainWindowPage);
                var valuetype2 = typeof(MainViewPage);
                var valuetype3 = typeof(GetStartedPage);
                var valuetype4 = typeof(ExistingTicketsPage);
                var valuetype5 = typeof(AdvancedPage);
                var valuetype6 = typeof(RepairPage);

                if (value.GetType() == valuetype1 && parameter.GetType() == valuetype1)
                    return ((MainWindowPage)value == (MainWindowPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == valuetype6 && parameter.GetType() == valuetype6)
                    return ((RepairPage)value == (RepairPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == valuetype2 && parameter.GetType() == valuetype2)
                    return ((MainViewPage)value == (MainViewPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == valuetype3 && parameter.GetType() == valuetype3)
                    return ((GetStartedPage)value == (GetStartedPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == valuetype4 && parameter.GetType() == valuetype4)
                    return ((ExistingTicketsPage)value == (ExistingTicketsPage)parameter) ? Visibility.Visible : Visibility.Collapsed;

                if (value.GetType() == valuetype5 && parameter.GetType() == valuetype5)
                    return ((AdvancedPage)value == (AdvancedPage)parameter) ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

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
