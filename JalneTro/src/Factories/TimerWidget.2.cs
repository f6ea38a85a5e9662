/*
 * Shows elapsed playback time in a rounded panel with an "ELAPSED" caption. In live mode each
 * rendered frame runs UpdateFromPreview, which maps the media frame position through the
 * timeline's SourceToVisualTimeLine and falls back to raw seconds when any part of that chain is
 * null. SetElapsed clamps negatives to zero, stores the value and invalidates, so Render draws it
 * through FormatElapsed. SetElapsed can also be called directly, with subscribeToLiveFrames false.
 * The frame handler is removed on detach.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace JalneTro.Factories
{
    public sealed class TimerWidget : WidgetBase
    {
        private TimeSpan _elapsed;
        public System.Collections.Generic.List<Alvilix.Models.WidgetConfig> Config { get; set; }

        public TimerWidget(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            MinWidth = 150;
            MinHeight = 58;
            MaxWidth = 360;
            MaxHeight = 130;

            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                UpdateFromPreview();
            }
        }

        /// <summary>
        /// Times of an hour or more show as hh:mm:ss, with no upper limit on hours: 3723.4 s gives
        /// "01:02:03" and 25 h gives "25:00:00". Shorter times show mm:ss plus tenths, truncated by
        /// integer division: 83.45 s gives "01:23.4".
        /// </summary>
        public static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            var hours = (int)elapsed.TotalHours;
            return hours > 0
                ? $"{hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
                : $"{elapsed.Minutes:00}:{elapsed.Seconds:00}.{elapsed.Milliseconds / 100}";
        }

        public void SetElapsed(TimeSpan elapsed)
        {
            _elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
            InvalidateVisual();
        }

        private void OnFrameRendered(object sender, EventArgs e)
        {
            UpdateFromPreview();
        }

        private void UpdateFromPreview()
        {
            var position = App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero;
            // Converts source time to visual timeline time; a negative result is clamped to zero
            // on the next line.
            var visualSeconds = App.ViewModel?.TL?.ViewModel?.SourceToVisualTimeLine(position.TotalSeconds) ?? position.TotalSeconds;
            SetElapsed(TimeSpan.FromSeconds(Math.Max(0, visualSeconds)));
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement is { } mediaElement)
            {
                mediaElement.DataFrameRendered -= OnFrameRendered;
            }
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            if (Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            IBrush foreground = ResolveForeground();
            var panel = new SolidColorBrush(Color.FromArgb(105, 7, 15, 27));
            var border = new Pen(new SolidColorBrush(Color.FromArgb(150, 70, 92, 120)), 1);
            // Insetting by half a pixel and shrinking by one keeps the 1-wide border, which is
            // centred on the rectangle edge, inside the bounds.
            var panelRect = new Rect(0.5, 0.5, Math.Max(0, Bounds.Width - 1), Math.Max(0, Bounds.Height - 1));
            // Corner radius is 14% of height within 5..12, e.g. height 58 gives 8.12.
            double radius = Math.Clamp(Bounds.Height * 0.14, 5, 12);
            context.DrawRectangle(panel, border, panelRect, radius, radius);

            var label = Text("ELAPSED", Math.Max(8, Bounds.Height * 0.15), new SolidColorBrush(Color.FromArgb(185, 166, 187, 215)), FontWeight.Medium);
            context.DrawText(label, new Point(Bounds.Width * 0.08, Bounds.Height * 0.16));

            var value = Text(FormatElapsed(_elapsed), Math.Max(18, Bounds.Height * 0.42), foreground, FontWeight.SemiBold);
            // Centred horizontally by the measured text width; font size is 42% of height but at
            // least 18.
            context.DrawText(value, new Point((Bounds.Width - value.Width) / 2, Bounds.Height * 0.40));
        }

        /// <summary>
        /// Config takes precedence over the ViewModel. Any failure, such as a null list, a bad
        /// index or an unparsable colour, falls back to white.
        /// </summary>
        private IBrush ResolveForeground()
        {
            try
            {
                string str = (Config != null) ? Config[_id].PropValue[2] : App.ViewModel?.WidgetConfigs[_id].PropValue[2];
                str ??= "#FFFFFFFF";
                return new SolidColorBrush(Color.Parse(str));
            }
            catch
            {
                return Brushes.White;
            }
        }

        private static FormattedText Text(string value, double size, IBrush brush, FontWeight weight)
        {
            return new FormattedText(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Inter", FontStyle.Normal, weight, FontStretch.Normal), size, brush);
        }
    }
}
