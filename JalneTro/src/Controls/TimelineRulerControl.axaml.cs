/*
 * Draws a time ruler along the control's bottom edge, with one tick for each whole second spaced
 * PixelsPerSecond pixels apart. Ticks on the label step are taller and brighter and carry an mm:ss
 * label, and the step is chosen so labels sit at least 60 pixels apart. AffectsRender makes any
 * change to the three registered properties trigger a redraw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace JalneTro.Controls
{
    public class TimelineRulerControl : Control
    {
        public static readonly StyledProperty<TimeSpan> TotalDurationProperty =
            AvaloniaProperty.Register<TimelineRulerControl, TimeSpan>(nameof(TotalDuration));

        /// <summary>
        /// Defaults to 80 pixels per second; a zero or negative value makes Render draw nothing.
        /// </summary>
        public static readonly StyledProperty<double> PixelsPerSecondProperty =
            AvaloniaProperty.Register<TimelineRulerControl, double>(nameof(PixelsPerSecond), 80.0);

        public static readonly StyledProperty<TimeSpan> PlayheadProperty =
            AvaloniaProperty.Register<TimelineRulerControl, TimeSpan>(nameof(Playhead));

        public TimeSpan TotalDuration
        {
            get => GetValue(TotalDurationProperty);
            set => SetValue(TotalDurationProperty, value);
        }

        public double PixelsPerSecond
        {
            get => GetValue(PixelsPerSecondProperty);
            set => SetValue(PixelsPerSecondProperty, value);
        }

        public TimeSpan Playhead
        {
            get => GetValue(PlayheadProperty);
            set => SetValue(PlayheadProperty, value);
        }

        static TimelineRulerControl()
        {
            AffectsRender<TimelineRulerControl>(TotalDurationProperty, PixelsPerSecondProperty, PlayheadProperty);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            double duration = TotalDuration.TotalSeconds;
            // This early return also keeps GetLabelStepSeconds from dividing by zero.
            if (duration <= 0 || PixelsPerSecond <= 0)
                return;

            double width = Bounds.Width;
            double height = Bounds.Height;

            var textBrush = Brushes.Gray;
            var typeface = new Typeface("Inter");

            int labelStep = GetLabelStepSeconds(PixelsPerSecond);
            // Ceiling gives a partial last second its own tick: 12.3 s produces ticks for seconds
            // 0 through 13.
            int totalSec = (int)Math.Ceiling(duration);

            var majorTickPen = new Pen(new SolidColorBrush(Color.FromArgb(200, 200, 200, 200)), 1);
            var minorTickPen = new Pen(new SolidColorBrush(Color.FromArgb(80, 200, 200, 200)), 1);

            double majorHeight = height * 0.25;
            double minorHeight = height * 0.15;

            for (int i = 0; i <= totalSec; i++)
            {
                double x = i * PixelsPerSecond;
                // Ticks past the control's width are skipped, but the loop still visits every
                // second.
                if (x < 0 || x > width) continue;

                // Example: at 20 px/s the step is 5, so seconds 0, 5 and 10 are major and labelled
                // and the rest are minor.
                bool isMajor = (i % labelStep == 0);
                double tickHeight = isMajor ? majorHeight : minorHeight;
                var pen = isMajor ? majorTickPen : minorTickPen;

                // The half-pixel offset keeps the 1-pixel line on a single pixel column instead of
                // straddling two.
                Point p1 = new Point(x + 0.5, height);
                Point p2 = new Point(x + 0.5, height - tickHeight);
                context.DrawLine(pen, p1, p2);

                if (isMajor)
                {
                    TimeSpan ts = TimeSpan.FromSeconds(i);
                    // The mm specifier is the minutes component only, so hours are dropped: 3725 s
                    // shows as "02:05".
                    string label = ts.ToString(@"mm\:ss");

                    var formatted = new FormattedText(
                        label,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        11,
                        textBrush);

                    double textWidth = formatted.Width;
                    double textHeight = formatted.Height;
                    double textX = x - (textWidth / 2.0);

                    // Clamps the label 2 pixels inside both edges, so the 0 s label is not cut in
                    // half at the left.
                    if (textX < 2.0) textX = 2.0;
                    if (textX + textWidth > width - 2.0) textX = width - 2.0 - textWidth;

                    Point textPos = new Point(textX, height - tickHeight - textHeight - 2);
                    context.DrawText(formatted, textPos);
                }
            }
        }

        /// <summary>
        /// Returns the smallest listed step that covers 60 pixels. Example: at 10 px/s, 6 seconds
        /// are needed, so the step is 10. Below 0.2 px/s more than 300 seconds are needed, and the
        /// loop falls through to the last entry, 300.
        /// </summary>
        private static int GetLabelStepSeconds(double pixelsPerSecond)
        {
            double minSpacing = 60.0;
            double secsNeeded = minSpacing / pixelsPerSecond;

            int[] steps = { 1, 2, 5, 10, 15, 30, 60, 120, 300 };
            foreach (int step in steps)
            {
                if (step >= secsNeeded)
                    return step;
            }

            return steps[steps.Length - 1];
        }
    }
}
