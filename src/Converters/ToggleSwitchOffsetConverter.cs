namespace seltevan.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Special value converter for ToggleSwitch to calcuate the offset of the switch.
    /// The value to convert is the total width of the switch control;
    /// The parameter is whether the offset should be reversed, or to the left.
    /// </summary>
    public class ToggleSwitchOffsetConverter : IValueConverter
    {
        public bool IsReversed { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed double, otherwise the cast throws.
            var actualWidth = (double)value;
            // Half the width minus 10, for example 60 gives 20. IsReversed flips the sign, giving
            // -20. A width of 20 or less gives 0.
            return (actualWidth > 20D) ? (IsReversed ? -(actualWidth / 2D - 10D) : actualWidth / 2D - 10) : 0D;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
