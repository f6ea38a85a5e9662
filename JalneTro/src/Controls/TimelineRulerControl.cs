/*
 * Draws a time ruler: one tick per whole second along the bottom edge, with a taller tick and an
 * mm:ss label at every step-th second. The label step grows as the zoom shrinks, so that labels
 * stay at least 60 pixels apart. The control repaints whenever the duration, zoom or playhead
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Globalization;

namespace JalneTro.Controls
{
    public class TimelineRulerControl : Control
    {
        public static readonly StyledProperty<TimeSpan> TotalDurationProperty =
            AvaloniaProperty.Register<TimelineRulerControl, TimeSpan>(nameof(TotalDuration));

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
            AffectsRender<TimelineRulerControl>(
                TotalDurationProperty,
                PixelsPerSecondProperty,
                PlayheadProperty);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            double totalSeconds = TotalDuration.TotalSeconds;
            // Nothing is drawn without a positive duration and zoom; this also keeps
            // GetLabelStepSeconds from dividing by zero.
            if (totalSeconds <= 0 || PixelsPerSecond <= 0)
            {
                return;
            }

            double width = Bounds.Width;
            double height = Bounds.Height;
            IImmutableSolidColorBrush textBrush = Brushes.Gray;

            var typeface = new Typeface("Inter", FontStyle.Normal, FontWeight.Normal);
            int step = GetLabelStepSeconds(PixelsPerSecond);
            // Rounded up so that a partial last second still gets a tick; for example, 12.3 s
            // gives ticks 0 through 13.
            int maxSeconds = (int)Math.Ceiling(totalSeconds);

            Pen majorPen = new Pen(new SolidColorBrush(Color.FromArgb(200, 200, 200, 200)), 1);
            Pen minorPen = new Pen(new SolidColorBrush(Color.FromArgb(80, 200, 200, 200)), 1);

            double majorStrokeLength = height * 0.25;
            double minorStrokeLength = height * 0.15;

            for (int sec = 0; sec <= maxSeconds; sec++)
            {
                double pos = sec * PixelsPerSecond;
                // Ticks past the control's width are skipped rather than drawn clipped; the loop
                // still walks every second of the duration.
                if (pos < 0 || pos > width)
                {
                    continue;
                }

                // For example, with a step of 5, seconds 0, 5 and 10 get major ticks and labels,
                // and the rest get short faint ticks.
                bool major = sec % step == 0;
                double stroke = major ? majorStrokeLength : minorStrokeLength;
                Pen pen = major ? majorPen : minorPen;

                // The half-pixel offset centers the one-pixel line on a pixel column, so it
                // renders sharp instead of blurred across two columns.
                var start = new Point(pos + 0.5, height);
                var end = new Point(pos + 0.5, height - stroke);
                context.DrawLine(pen, start, end);

                if (major)
                {
                    TimeSpan ts = TimeSpan.FromSeconds(sec);
                    var ft = new FormattedText(
                        ts.ToString("mm\\:ss"),
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        11,
                        textBrush);

                    double textWidth = ft.Width;
                    double textHeight = ft.Height;
                    // Labels are centered on their tick, then pushed to stay 2 pixels inside each
                    // edge, so the 00:00 label at x=0 starts at x=2.
                    double textX = pos - textWidth / 2.0;
                    if (textX < 2)
                    {
                        textX = 2;
                    }
                    if (textX + textWidth > width - 2)
                    {
                        textX = width - 2 - textWidth;
                    }
                    // The label sits 2 pixels above the top of its tick.
                    double textY = height - stroke - textHeight - 2;
                    var textPos = new Point(textX, textY);
                    context.DrawText(ft, textPos);
                }
            }
        }

        /// <summary>
        /// Returns the smallest step in the table that keeps labels at least 60 pixels apart. At 80
        /// px/s, minSeconds is 0.75, giving 1; at 20 px/s, it is 3, giving 5; at 1 px/s, it is 60,
        /// giving 60.
        /// </summary>
        private static int GetLabelStepSeconds(double pixelsPerSecond)
        {
            double minSpacingPixels = 60.0;
            double minSeconds = minSpacingPixels / pixelsPerSecond;

            int[] steps = { 1, 2, 5, 10, 15, 30, 60, 120, 300 };
            foreach (int s in steps)
            {
                if (s >= minSeconds)
                {
                    return s;
                }
            }

            // Reached only below 0.2 px/s, where even a 300 s step is closer than 60 pixels;
            // labels are then placed every 300 s regardless.
            return steps[steps.Length - 1];
        }
    }
}
