/*
 * Turns a bound number into a percentage label for display; converting back does nothing.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Globalization;

namespace JalneTro.Helpers
{
    class PercentageConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is double d)
            {
                // The "0" format rounds a double to a whole number, so 42.6 shows as "43%". Any
                // value that is not a double or an int, null included, shows "0%".
                return $"{d:0}%";
            }

            if (value is int i)
            {
                return $"{i}%";
            }

            return "0%";
        }
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }
}
