/*
 * Turns a bound number into a percent label: doubles are rounded to whole numbers, ints are shown
 * as they are, and anything else becomes "0%"; converting back leaves the source unchanged.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace JalneTro.Helpers;

internal class PercentageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double)
        {
            var doubleValue = (double)value;
            // The value is not multiplied by 100, so 42.6 displays as "43%".
            return $"{doubleValue:0}%";
        }
        else if (value is int)
        {
            var intValue = (int)value;
            return $"{intValue}%";
        }
        else
        {
            return "0%";
        }
        
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
