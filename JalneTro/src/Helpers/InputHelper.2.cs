/*
 * Checks that a text box holds a key and colours the box's border to show whether it passed.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace JalneTro.Helpers
{
    class InputHelper
    {
        public static bool ValidateKey(TextBox input)
        {
            string text = input.Text != null ? input.Text.Trim() : string.Empty;
            // Null text counts as empty, and a valid key must split into exactly five groups on
            // '-', as in AAAA-BBBB-CCCC-DDDD-EEEE.
            if (string.IsNullOrEmpty(text) || text.Split('-').Length != 5)
            {
                input.BorderBrush = Brushes.OrangeRed;
                return false;
            }
            input.BorderBrush = Brush.Parse("#FFABADB3");
            return true;
        }
    }
}
