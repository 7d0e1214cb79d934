/*
 * Converts between a numeric scale factor and percentage text for WPF bindings. Convert multiplies
 * the factor by 100, rounds it to one decimal and appends a percent sign. ConvertBack strips a
 * trailing percent sign and divides by 100.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace evrilix.Reporting.Wpf
{
    internal class FactorToPercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed double, or unboxing throws InvalidCastException; for
            // example, 0.756 becomes 75.6 and is shown as "75.6%".
            var factor = (double)value * 100;
            // String.Format here uses the thread's current culture, not the culture parameter.
            return String.Format("{0}%", Math.Round(factor, 1));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valueString = value.ToString();

            // Drops the last character when it is "%". Text that cannot be
            // parsed falls back to a factor of 1.
            if (valueString.EndsWith("%"))
                valueString = valueString.Substring(0, valueString.Length - 1);

            var result = 0.0;
            try
            {
                result = System.Convert.ToDouble(valueString);
            }
            catch (FormatException)
            {
                // Unparsable text yields 1, which is a 100% zoom, not an error.
                return 1;
            }

            // For example, "150%" parses to 150 and returns 1.5.
            return result / 100;
        }
    }
}
