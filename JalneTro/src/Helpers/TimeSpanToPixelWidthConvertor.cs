using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace JalneTro.Helpers;

/// <summary>
/// Turns a TimeSpan into a width at PixelsPerSecond: a GridLength in pixels for a column
/// definition, a double otherwise. For example, 2.5 s at 80 px/s gives 200.
/// </summary>
internal class TimeSpanToPixelWidthConvertor : IValueConverter
{
    /// <summary>
    /// The timeline's default scale (as TimelineTrackPanel's).
    /// </summary>
    public double PixelsPerSecond { get; set; } = 80;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a TimeSpan, and negative times, take no width.
        var pixels = value is TimeSpan time ? Math.Max(0, time.TotalSeconds * PixelsPerSecond) : 0;
        return targetType == typeof(GridLength) ? new GridLength(pixels) : pixels;
    }

    /// <summary>
    /// One-way only; edits are never written back to the source.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
