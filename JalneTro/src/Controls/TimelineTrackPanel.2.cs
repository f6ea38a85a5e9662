/*
 * Places child views side by side on a timeline: a child whose DataContext is a ClipViewModel sits
 * at Start times PixelsPerSecond with width Duration times PixelsPerSecond. The panel asks for the
 * width reached by the farthest clip end, and a change to PixelsPerSecond re-runs measure and
 * arrange.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalneTro.ViewModels;

namespace JalneTro.Controls
{
    public class TimelineTrackPanel : Panel
    {
        public static readonly StyledProperty<double> PixelsPerSecondProperty =
            AvaloniaProperty.Register<TimelineTrackPanel, double>(nameof(PixelsPerSecond), 80.0);

        static TimelineTrackPanel()
        {
            AffectsMeasure<TimelineTrackPanel>(PixelsPerSecondProperty);
            AffectsArrange<TimelineTrackPanel>(PixelsPerSecondProperty);
        }

        public double PixelsPerSecond
        {
            get => GetValue(PixelsPerSecondProperty);
            set => SetValue(PixelsPerSecondProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (Control child in Children)
            {
                // Width is left unlimited because positions come from clip times, not from each
                // child's desired size.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            }

            double maxRight = 0;
            foreach (Control child in Children)
            {
                if (child.DataContext is ClipViewModel clip && PixelsPerSecond > 0)
                {
                    double right = (clip.Start + clip.Duration).TotalSeconds * PixelsPerSecond;
                    if (right > maxRight)
                        maxRight = right;
                }
            }

            // Example: clips ending at 3 s and 7.5 s at 80 px/s give a width of 600; an empty
            // panel asks for width 0.
            return new Size(maxRight, availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (Control child in Children)
            {
                double xPos = 0.0;
                // Children without a clip, and every child when the scale is not positive, are
                // placed at x 0 with 25 pixels of width.
                double w = 25.0;

                if (child.DataContext is ClipViewModel clip && PixelsPerSecond > 0)
                {
                    xPos = clip.Start.TotalSeconds * PixelsPerSecond;
                    w = clip.Duration.TotalSeconds * PixelsPerSecond;
                    // The 25-pixel minimum keeps short clips visible: 0.1 s at 80 px/s would
                    // otherwise be only 8 pixels wide.
                    if (w < 25.0) w = 25.0;
                }

                child.Arrange(new Rect(xPos, 0, w, finalSize.Height));
            }

            return finalSize;
        }
    }
}
