/*
 * Checks that a text box holds a trimmed key of exactly five dash-separated parts, turning its
 * border orange-red on failure and restoring a fixed colour on success.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace JalneTro.Helpers;

internal class InputHelper
{
    public static bool ValidateKey(TextBox input)
    {
        var key = input.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(key) || key.Split('-').Length != 5)
        {
            input.BorderBrush = Brushes.OrangeRed;

            return false;
        }

        input.BorderBrush = Brush.Parse("#FFABADB3");
        return true;
    }
}
