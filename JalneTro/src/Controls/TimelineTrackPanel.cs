/*
 * Lays out clip controls horizontally by time: each child's ClipViewModel start and end are
 * converted to a left offset and a width using the zoom, and are clipped at ContentEnd. The
 * panel's desired width is the farthest right edge of any visible clip. A change to the zoom or
 * content end triggers a new measure.
 */
using Avalonia;
using Avalonia.Controls;
using JalneTro.ViewModels;
using System;

namespace JalneTro.Controls
{
    public class TimelineTrackPanel : Panel
    {
        public static readonly StyledProperty<double> PixelsPerSecondProperty =
            AvaloniaProperty.Register<TimelineTrackPanel, double>(nameof(PixelsPerSecond), 80.0);

        public static readonly StyledProperty<TimeSpan> ContentEndProperty =
            AvaloniaProperty.Register<TimelineTrackPanel, TimeSpan>(nameof(ContentEnd), TimeSpan.MaxValue);

        public double PixelsPerSecond
        {
            get => GetValue(PixelsPerSecondProperty);
            set => SetValue(PixelsPerSecondProperty, value);
        }

        public TimeSpan ContentEnd
        {
            get => GetValue(ContentEndProperty);
            set => SetValue(ContentEndProperty, value);
        }

        static TimelineTrackPanel()
        {
            AffectsMeasure<TimelineTrackPanel>(PixelsPerSecondProperty, ContentEndProperty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0;

            foreach (Control child in Children)
            {
                (double left, double drawW) = GetClipBounds(child);

                // Every child is measured, including those with zero width, but only children with
                // a positive width count toward the panel width.
                child.Measure(new Size(drawW, availableSize.Height));

                if (drawW > 0)
                {
                    width = Math.Max(width, left + drawW);
                }
            }

            return new Size(width, availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (Control child in Children)
            {
                (double left, double drawW) = GetClipBounds(child);
                child.Arrange(new Rect(left, 0, drawW, finalSize.Height));
            }
            return finalSize;
        }

        private (double left, double width) GetClipBounds(Control child)
        {
            // Children without a ClipViewModel, a zoom of zero or less, and clips that end at or
            // before their start all get zero width at x=0.
            if(!(child.DataContext is ClipViewModel vm))
            {
                return (0, 0);
            }

            if (PixelsPerSecond <= 0)
            {
                return (0, 0);
            }

            // Negative starts are clamped to 0, and ends are cut at ContentEnd.
            double startSec = Math.Max(0, vm.Start.TotalSeconds);
            double endSec = Math.Min(vm.End.TotalSeconds, ContentEnd.TotalSeconds);

            if (endSec <= startSec)
            {
                return (0, 0);
            }

            const double MinWidthPx = 25;

            // Short clips are widened to 25 px, but never past ContentEnd. At 80 px/s, a clip from
            // 2.0 to 2.1 s gets left 160 and width max(25, 8) = 25; the same clip at 9.9 to 10 s
            // with ContentEnd of 10 s is capped at 0.1 × 80 = 8 px.
            double drawW = Math.Max(MinWidthPx,
                            (endSec - startSec) * PixelsPerSecond);

            // Avoid drawing outside of the viewport
            return (
                startSec * PixelsPerSecond,
                Math.Min(drawW,
                        (ContentEnd.TotalSeconds - startSec) * PixelsPerSecond));
        }
    }
}
