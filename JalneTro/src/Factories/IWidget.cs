/*
 * Widget contract: a minimum size, updates that return a control for a new rectangle or property,
 * and binding a control to a slider.
 */
using JalneTro.Models;
using Avalonia;
using Avalonia.Controls;

namespace JalneTro.Factories
{
    public interface IWidget
    {
        double MinWidth { get; set; }
        double MinHeight { get; set; }

        Control UpdateRect(int id, Control ctrl, Rect rect, bool isResized);
        Control UpdateProperty(int id, Control ctrl, Property prop);
        void SetSliderBinding(Control ctrl, Slider slider);
    }
}
