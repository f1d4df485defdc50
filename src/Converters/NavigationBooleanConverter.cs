namespace seltevan.Converters
{
    using Helpers;
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Markup;

    [ValueConversion(typeof(MainWindowPage), typeof(bool))]
    [ValueConversion(typeof(MainViewPage), typeof(bool))]
    [ValueConversion(typeof(GetStartedPage), typeof(bool))]
    public class NavigationBooleanConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && parameter != null)
            {
                var valuetype1 = typeof(MainWindowPage);
                var valuetype2 = typeof(MainViewPage);
                var valuetype3 = typeof(GetStartedPage);

                if (value.GetType() == valuetype1 && parameter.GetType() == valuetype1)
                    return ((MainWindowPage)value == (MainWindowPage)parameter);

                if (value.GetType() == valuetype2 && parameter.GetType() == valuetype2)
                    return ((MainViewPage)value == (MainViewPage)parameter);

                if (value.GetType() == valuetype3 && parameter.GetType() == valuetype3)
                    return ((GetStartedPage)value == (GetStartedPage)parameter);
            }
            return false;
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
