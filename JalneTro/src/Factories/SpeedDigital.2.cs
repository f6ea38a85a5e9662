/*
 * Draws a speed readout that takes the current speed from the telemetry singleton, converts it to
 * the chosen unit and paints it either as a glass-style text panel or as angled seven-segment
 * digits. Frame events from the view model's media element call SetValues, which updates Speed,
 * Max and the conversion rate and then invalidates the visual so Render runs again. Render reads
 * color, unit and style from the widget config entry at _id, sizes everything from the current
 * bounds, and shrinks the number until it fits left of the unit box. The segment path relies on
 * MeasureDigitalNumberWidth and DrawAngledDigitalNumber advancing by the same widths, and on
 * SegmentMap sharing the segment order of DrawAngledDigit.
 */
using Alvilix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;
using Avalonia;
using Avalonia.Media.Immutable;

namespace JalneTro.Factories
{
    public class SpeedDigital : WidgetBase
    {
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        /// <summary>
        /// Speed in the display unit, rounded to one decimal by SetValues; Render still formats it
        /// with no decimals.
        /// </summary>
        public double Speed { get; set; }
        /// <summary>
        /// Maximum speed in the display unit, or 10 when telemetry reports no positive maximum.
        /// </summary>
        public double Max { get; set; }
        /// <summary>
        /// Widget settings indexed by _id; Render and DrawAngledDigitalNumber fall back to it when
        /// no view model exists, and the export path of SetValues always reads it. PropValue[2]
        /// holds the color, [3] the unit list and [4] the style list.
        /// </summary>
        public List<WidgetConfig> Config { get; set; }
        /// <summary>
        /// Conversion factor chosen from Unit on each SetValues call and kept until the next one.
        /// </summary>
        private double SpeedRate;

        private readonly global::Avalonia.Media.Typeface unitTypeface = new("Inter", default, global::Avalonia.Media.FontWeight.SemiBold);

        private readonly global::Avalonia.Media.IBrush panelBrush = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromRgb(11, 19, 35), 0.25);
        private readonly global::Avalonia.Media.IBrush frameBrush = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromRgb(77, 90, 114), 1);
        private readonly global::Avalonia.Media.IBrush accentBrush = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromRgb(67, 146, 255), 1);
        private readonly global::Avalonia.Media.IBrush unitPanelBrush = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromArgb(216, 46, 66, 102), 1);
        /// <summary>
        /// Very low alpha, so unlit segments show as a faint ghost behind the lit ones.
        /// </summary>
        private readonly global::Avalonia.Media.IBrush digitOffBrush = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromArgb(18, 233, 236, 243), 1);
        private readonly global::Avalonia.Media.Pen digitOutlinePen = new(
            new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(53, 22, 28, 40)), 1);
        private readonly global::Avalonia.Media.IBrush HudValueBrush = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromRgb(242, 251, 255), 1);
        private readonly global::Avalonia.Media.IBrush HudValueGlowBrush1 = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromArgb(40, 114, 232, 255), 1);
        private readonly global::Avalonia.Media.IBrush HudValueGlowBrush2 = new global::Avalonia.Media.SolidColorBrush(
            global::Avalonia.Media.Color.FromArgb(18, 114, 232, 255), 1);
        private readonly global::Avalonia.Media.Typeface HudValueTypeface = new("Inter", default, global::Avalonia.Media.FontWeight.SemiBold);

        /// <summary>
        /// Seven flags per character in the order top, upper right, lower right, bottom, lower
        /// left, upper left, middle, matching the segmentGeometries array in DrawAngledDigit. For
        /// example '1' lights only indexes 1 and 2, the two right-hand verticals. Characters
        /// missing here are skipped when drawn.
        /// </summary>
        private readonly Dictionary<char, bool[]> SegmentMap = new()
        {
            ['0'] = new[] { true, true, true, true, true, true, false },
            ['1'] = new[] { false, true, true, false, false, false, false },
            ['2'] = new[] { true, true, false, true, true, false, true },
            ['3'] = new[] { true, true, true, true, false, false, true },
            ['4'] = new[] { false, true, true, false, false, true, true },
            ['5'] = new[] { true, false, true, true, false, true, true },
            ['6'] = new[] { true, false, true, true, true, true, true },
            ['7'] = new[] { true, true, true, false, false, false, false },
            ['8'] = new[] { true, true, true, true, true, true, true },
            ['9'] = new[] { true, true, true, true, false, true, true },
            ['-'] = new[] { false, false, false, false, false, false, true }
        };

        /// <summary>
        /// Passing false skips the frame subscription, so the widget only changes when SetValues is
        /// called directly, as in the export path.
        /// </summary>
        public SpeedDigital(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            Content = PlaceHolder;
            MinWidth = 100;
            MinHeight = 50;
            // MaxWidth and MaxHeight also serve as the reference size for the fallback scale in
            // Render.
            MaxHeight = 85;
            MaxWidth = 200;


            // Subscribing here and again on attach is balanced by the remove-then-add in
            // OnAttachedToVisualTree, which keeps one handler.
            if (SubscribeToLiveFrames && App.ViewModel != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                // Fills Speed and Max right away so the first render does not show the defaults.
                SetValues(false);
            }
        }

        /// <summary>
        /// Each rendered data frame refreshes the live value; the export flag stays false so unit
        /// and style come from the current properties.
        /// </summary>
        private void OnFrameRendered(object? sender, EventArgs e)
        {
            SetValues(false);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            {
                // Removing first makes the add idempotent: the constructor may already have
                // subscribed, and without this the handler would run twice per frame.
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                SetValues(false);
            }
        }

        /// <summary>
        /// Unsubscribing on detach stops the media element from calling into a widget that is off
        /// screen; a later attach subscribes again.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);

            if (SubscribeToLiveFrames)
            {
                if (App.ViewModel?.MediaElement != null)
                {
                    App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                }
            }
        }


        /// <summary>
        /// Reads telemetry, picks the conversion rate from Unit and stores the converted Speed and
        /// Max, then requests a redraw. With isExport true, Config must be set and hold an entry at
        /// _id.
        /// </summary>
        public void SetValues(bool isExport = false)
        {
            var speedMetric = Alvilix.Metrics.Telemetry.Instance;
            // With no telemetry instance the method returns before invalidating, so the last drawn
            // value stays.
            if(speedMetric == null) return;
            Nullable<double> speedValue;

            if (isExport)
            {
                speedValue = speedMetric.CurrentSpeed ?? 0;
                // Both lists are comma separated and end with the index of the selected item, e.g.
                // "KM/H,MPH,1" gives units[1], which is "MPH". A non-numeric last item makes
                // int.Parse throw.
                var units = Config[_id].PropValue[3].Split(',');
                var styles = Config[_id].PropValue[4].Split(',');
                Unit = units[int.Parse(units.Last())];
                Style = styles[int.Parse(styles.Last())];
            }
            else
            {
                // A missing live speed is shown as zero instead of leaving the previous value.
                if (speedMetric.CurrentSpeed.HasValue)
                    speedValue = speedMetric.CurrentSpeed;
                else
                    speedValue = 0;
            }

            if (speedValue.HasValue)
            {
                // Only the exact string "MPH" switches to the miles rate; any other unit,
                // including null, uses the kilometre rate.
                switch (Unit)
                {
                    case "KM/H":
                        SpeedRate = Helpers.Constants.KMH_RATE;
                        break;
                    case "MPH":
                        SpeedRate = Helpers.Constants.MPH_RATE;

                        break;
                    default:
                        SpeedRate = Helpers.Constants.KMH_RATE;
                        break;
                }
                // A non-positive telemetry maximum falls back to 10 so later ratios do not divide
                // by zero.
                Max = speedMetric.MaxSpeed > 0 ? speedMetric.MaxSpeed * SpeedRate : 10;
                // Rounded to one decimal, e.g. a raw value 12.345 times a rate of 1 gives 12.3,
                // which Render then shows as "12".
                Speed = Math.Round(speedValue.Value * SpeedRate, 1);
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Lays out a rounded panel, a unit box at the bottom right and the speed number filling
        /// the space to its left, then draws the glass style or the segment style depending on
        /// Style.
        /// </summary>
        public override void Render(global::Avalonia.Media.DrawingContext context)
        {
            base.Render(context);

            var bounds = Bounds;
            var width = bounds.Width;
            var height = bounds.Height;
            var mediaElement = App.ViewModel?.MediaElement;

            double scale;
            // With a media element, scale follows how much the video is shrunk or grown on screen
            // relative to its original size, falling back to the natural video size when no
            // original size is set.
            if (mediaElement != null)
            {
                var originalWidth = mediaElement.OriginalWidth > 0 ? mediaElement.OriginalWidth : mediaElement.NaturalVideoWidth;
                var originalHeight = mediaElement.OriginalHeight > 0 ? mediaElement.OriginalHeight : mediaElement.NaturalVideoHeight;
                scale = Math.Min(mediaElement.Bounds.Width / originalWidth, mediaElement.Bounds.Height / originalHeight);
            }
            else
            {
                // Without a media element, scale compares the widget with its 200 by 85 maximum
                // and never drops below 0.7; a 100 by 50 widget gives min(0.5, 0.59) = 0.5, raised
                // to 0.7.
                scale = Math.Min(width / MaxWidth, height / MaxHeight);
                scale = Math.Max(scale, 0.7);
            }

            // Scale only affects the frame stroke width and the small offset under the digits; the
            // other sizes below come straight from width and height.
            double S(double value) => value * scale;

            var widgetConfigs = App.ViewModel == null ? Config : App.ViewModel.WidgetConfigs;
            // The configured color string is used for the unit text, the glass value text and, via
            // DrawAngledDigitalNumber, the lit segments.
            var unitBrush = global::Avalonia.Media.SolidColorBrush.Parse(widgetConfigs[_id].PropValue[2]);

            var framePen = new global::Avalonia.Media.Pen(
                frameBrush,
                Math.Max(0.75, S(1)));
            // The half-pixel inset puts a one-pixel frame stroke on pixel centers and keeps it
            // inside the bounds.
            var panelRect = new global::Avalonia.Rect(0.5, 0.5, Math.Max(0, width - 1), Math.Max(0, height - 1));
            // Each size scales with the widget but is clamped; at 200 by 85 this gives paddingX
            // 12, paddingBottom 6.8, panelRadius 8.5, accentHeight about 3, unitTextSize 12.75 and
            // maxValueHeight 47.6.
            var paddingX = Math.Clamp(width * 0.06, 6, 18);
            var paddingTop = Math.Clamp(height * 0.1, 4, 14);
            var paddingBottom = Math.Clamp(height * 0.08, 4, 12);
            var panelRadius = Math.Clamp(height * 0.1, 3, 12);
            var accentHeight = Math.Max(1, height * 0.035);
            var unitTextSize = Math.Clamp(height * 0.15, 7, 16);
            var maxValueHeight = Math.Clamp(height * 0.56, 16, 58);

            var unitText = CreateText(Unit, unitBrush, unitTextSize, unitTypeface);
            var unitTextPaddingX = Math.Max(4, unitTextSize * 0.7);
            var unitTextPaddingY = Math.Max(2, unitTextSize * 0.38);
            var unitBoxRadius = Math.Max(2, height * 0.05);
            var unitBoxHeight = unitText.Height + (unitTextPaddingY * 2);
            var unitBoxWidth = unitText.Width + (unitTextPaddingX * 2);
            // The unit box sits flush with the right padding and just above the accent bar at the
            // bottom.
            var unitBoxRect = new global::Avalonia.Rect(
                panelRect.Right - paddingX - unitBoxWidth,
                panelRect.Bottom - paddingBottom - accentHeight - unitBoxHeight,
                unitBoxWidth,
                unitBoxHeight);

            var speedText = Speed.ToString("0", CultureInfo.InvariantCulture);
            // Width left for the number is everything between the left padding and the unit box
            // minus a spacing of at least 6, but never below 16.
            var availableWidth = Math.Max(16, unitBoxRect.X - (panelRect.X + paddingX) - Math.Max(6, width * 0.035));

            var unitTextOrigin = new global::Avalonia.Point(
                unitBoxRect.X + ((unitBoxRect.Width - unitText.Width) / 2),
                unitBoxRect.Y + ((unitBoxRect.Height - unitText.Height) / 2));
            // The baseline is taken before rounding so the glass value can align to the unit
            // text's true baseline.
            var unitTextBaselineY = unitTextOrigin.Y + unitText.Baseline;
            unitTextOrigin = new global::Avalonia.Point(Math.Round(unitTextOrigin.X), Math.Round(unitTextOrigin.Y));

            if (Style == "Glass")
            {
                var hudFormattedText = CreateText(speedText, unitBrush, maxValueHeight, HudValueTypeface);
                
                // Shrinks the font in half-point steps until the text fits or the size reaches 6,
                // rebuilding the formatted text each step to measure it.
                while (maxValueHeight > 6 && hudFormattedText.Width > availableWidth)
                {
                    maxValueHeight -= 0.5;
                    hudFormattedText = CreateText(speedText, unitBrush, maxValueHeight, HudValueTypeface);
                }

                // Aligning baselines keeps the large value and the small unit on one text line;
                // the extra max(0.5, 1 percent of height) nudges the value slightly lower.
                var hudOrigin = new global::Avalonia.Point(
                    panelRect.X + paddingX,
                    unitTextBaselineY - hudFormattedText.Baseline + Math.Max(0.5, height * 0.01));
                hudOrigin = new global::Avalonia.Point(Math.Round(hudOrigin.X), Math.Round(hudOrigin.Y));

                // Panel first, then the unit box, then text, so each later layer paints over the
                // earlier ones.
                DrawGlassHudPanel(context, panelRect, panelRadius);

                context.DrawRectangle(
                    unitPanelBrush,
                    null,
                    unitBoxRect,
                    unitBoxRadius,
                    unitBoxRadius);

                DrawTextGeometry(context, unitText, unitTextOrigin, unitBrush);
                DrawHudValueText(context, speedText, hudOrigin, maxValueHeight, unitBrush);
                // The glass style ends here and skips the segment panel, accent bar and digits
                // below.
                return;
            }

            var maxDigitHeight = maxValueHeight;
            // Same half-step shrink as the glass path, but measured arithmetically with
            // MeasureDigitalNumberWidth so no text objects are built.
            while (maxDigitHeight > 6 && MeasureDigitalNumberWidth(speedText, maxDigitHeight) > availableWidth)
            {
                maxDigitHeight -= 0.5;
            }

            // Digits sit on the bottom padding just above the accent bar, with one scaled pixel of
            // space.
            var digitOrigin = new global::Avalonia.Point(
                panelRect.X + paddingX,
                panelRect.Bottom - paddingBottom - accentHeight - maxDigitHeight - S(1));

            context.DrawRectangle(
                panelBrush,
                framePen,
                panelRect,
                panelRadius,
                panelRadius);

            // Clipping to the rounded panel makes the accent bar's ends follow the panel's corner
            // radius.
            using (context.PushClip(new global::Avalonia.RoundedRect(panelRect, new global::Avalonia.CornerRadius(panelRadius))))
            {
                var accentRect = new global::Avalonia.Rect(
                    panelRect.X + 1,
                    panelRect.Bottom - accentHeight - 1,
                    Math.Max(0, panelRect.Width - 2),
                    accentHeight);
                context.DrawRectangle(accentBrush, null, accentRect);
            }
         
            // In the segment style the unit box is only used for placement and is not filled; the
            // unit text is redrawn at its own size shifted 3 pixels up and left.
            var unitOrigin = new global::Avalonia.Point(unitTextOrigin.X - 3, unitTextOrigin.Y - 3);
            var unitHeight = Math.Clamp(height * 0.25, 6, 16);
            var formattedText = CreateText(Unit, unitBrush, unitHeight, unitTypeface);

            DrawTextGeometry(context, formattedText, unitOrigin, unitBrush);
            DrawAngledDigitalNumber(context, speedText, digitOrigin, maxDigitHeight);
        }

        /// <summary>
        /// Mirrors the advances in DrawAngledDigitalNumber: a digit or minus takes 0.62 of the
        /// height plus a gap of 0.08, a dot takes max(4, 0.1 height) plus a gap, a space takes 0.35
        /// of a digit width, and other characters take nothing. At height 50, "120" measures 3 ×
        /// (31 + 4) − 4 = 101.
        /// </summary>
        private double MeasureDigitalNumberWidth(string text, double digitHeight)
        {
            var width = 0d;
            var digitWidth = digitHeight * 0.62;
            var gap = digitHeight * 0.08;
            var dotSize = Math.Max(4, digitHeight * 0.1);

            foreach (var character in text)
            {
                if (char.IsDigit(character) || character == '-')
                {
                    width += digitWidth + gap;
                    continue;
                }

                if (character == '.')
                {
                    width += dotSize + gap;
                    continue;
                }

                if (character == ' ')
                {
                    width += digitWidth * 0.35;
                }
            }

            // The gap after the last character is dropped; text with no counted characters yields
            // 0.
            return width > 0 ? width - gap : 0;
        }

        /// <summary>
        /// Builds left-to-right text with invariant culture; a null string becomes empty so callers
        /// can pass Unit unchecked.
        /// </summary>
        private global::Avalonia.Media.FormattedText CreateText(
            string? text,
            global::Avalonia.Media.IBrush brush,
            double fontSize,
            global::Avalonia.Media.Typeface typeface)
        {
            return new global::Avalonia.Media.FormattedText(
                text ?? string.Empty,
                CultureInfo.InvariantCulture,
                global::Avalonia.Media.FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush);
        }

        /// <summary>
        /// Turns text into outline geometry at the origin and fills it with the given brush, which
        /// can differ from the brush the text was built with; nothing is drawn when no geometry
        /// comes back.
        /// </summary>
        private static void DrawTextGeometry(
            global::Avalonia.Media.DrawingContext context,
            global::Avalonia.Media.FormattedText text,
            global::Avalonia.Point origin,
            global::Avalonia.Media.IBrush brush)
        {
            var geometry = text.BuildGeometry(origin);
            if (geometry != null)
            {
                context.DrawGeometry(brush, null, geometry);
            }
        }

        /// <summary>
        /// Draws each character left to right from the origin, advancing exactly as
        /// MeasureDigitalNumberWidth counts, so a width that fits there fits here.
        /// </summary>
        private void DrawAngledDigitalNumber(
            global::Avalonia.Media.DrawingContext context,
            string text,
            global::Avalonia.Point origin,
            double digitHeight)
        {
            var originX = origin.X;
            var digitWidth = digitHeight * 0.62;
            var gap = digitHeight * 0.08;
            var dotSize = Math.Max(4, digitHeight * 0.1);
            var colorCode = (App.ViewModel == null ? Config : App.ViewModel.WidgetConfigs)[_id].PropValue[2];
            // Reads the same config color as Render and turns it into an immutable brush for the
            // lit segments and dots.
            var onBrush = (ImmutableSolidColorBrush)global::Avalonia.Media.SolidColorBrush.Parse(colorCode).ToImmutable();

            foreach (var character in text)
            {
                if (char.IsDigit(character) || character == '-')
                {
                    var digitRect = new global::Avalonia.Rect(originX, origin.Y, digitWidth, digitHeight);
                    DrawAngledDigit(context, character, digitRect, onBrush, digitOffBrush, digitOutlinePen);
                    originX += digitWidth + gap;
                    continue;
                }

                if (character == '.')
                {
                    // The dot sits 2 pixels above the bottom of the digit cell so it lines up with
                    // the bottom segment.
                    var dotRect = new global::Avalonia.Rect(
                        originX,
                        origin.Y + digitHeight - dotSize - 2,
                        dotSize,
                        dotSize);
                    context.DrawRectangle(onBrush, digitOutlinePen, dotRect, 1.5, 1.5);
                    originX += dotSize + gap;
                    continue;
                }

                if (character == ' ')
                {
                    originX += digitWidth * 0.35;
                }
            }
        }

        /// <summary>
        /// Paints the glass panel in layers: a vertical gradient fill with a faint border, an inner
        /// outline inset by 2, then, clipped to the rounded panel, a top highlight, a slanted
        /// sheen, a cyan bar near the bottom and a darker shade over the lower part.
        /// </summary>
        private void DrawGlassHudPanel(
            global::Avalonia.Media.DrawingContext context,
            global::Avalonia.Rect panelRect,
            double radius)
        {
            var borderPen = new global::Avalonia.Media.Pen(
                new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(40, 255, 255, 255)),
                1.2);
            var innerPen = new global::Avalonia.Media.Pen(
                new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(70, 170, 235, 255)),
                1);

            var fillBrush = new global::Avalonia.Media.LinearGradientBrush
            {
                StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                EndPoint = new global::Avalonia.RelativePoint(0, 1, global::Avalonia.RelativeUnit.Relative),
                GradientStops = new global::Avalonia.Media.GradientStops
                {
                    new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(95, 32, 58, 86), 0),
                    new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(70, 16, 30, 48), 0.35),
                    new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(110, 10, 18, 30), 1)
                }
            };
            context.DrawRectangle(fillBrush, borderPen, panelRect, radius, radius);

            var innerRect = panelRect.Deflate(2);
            // Skips the inner outline when deflating by 2 leaves no area, as on a very small
            // panel.
            if (innerRect.Width > 0 && innerRect.Height > 0)
            {
                context.DrawRectangle(null, innerPen, innerRect, Math.Max(1, radius - 1), Math.Max(1, radius - 1));
            }

            using (context.PushClip(new global::Avalonia.RoundedRect(panelRect, new global::Avalonia.CornerRadius(radius))))
            {
                // The highlight covers the top 34 percent and fades to transparent toward its
                // lower edge.
                var highlightRect = new global::Avalonia.Rect(
                    panelRect.X + 1,
                    panelRect.Y + 1,
                    panelRect.Width - 2,
                    panelRect.Height * 0.34);
                context.DrawRectangle(
                    new global::Avalonia.Media.LinearGradientBrush
                    {
                        StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                        EndPoint = new global::Avalonia.RelativePoint(0, 1, global::Avalonia.RelativeUnit.Relative),
                        GradientStops = new global::Avalonia.Media.GradientStops
                        {
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(70, 255, 255, 255), 0),
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(18, 255, 255, 255), 0.55),
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(0, 255, 255, 255), 1)
                        }
                    },
                    null,
                    highlightRect);

                // A four-point figure from 6 to 54 percent across at the top and 2 to 38 percent
                // across lower down, so the sheen leans left as it goes down.
                var topSheen = new global::Avalonia.Media.StreamGeometry();
                using (var sheenContext = topSheen.Open())
                {
                    sheenContext.BeginFigure(
                        new global::Avalonia.Point(panelRect.X + (panelRect.Width * 0.06), panelRect.Y + (panelRect.Height * 0.1)),
                        true);
                    sheenContext.LineTo(
                        new global::Avalonia.Point(panelRect.X + (panelRect.Width * 0.54), panelRect.Y + (panelRect.Height * 0.1)),
                        true);
                    sheenContext.LineTo(
                        new global::Avalonia.Point(panelRect.X + (panelRect.Width * 0.38), panelRect.Y + (panelRect.Height * 0.48)),
                        true);
                    sheenContext.LineTo(
                        new global::Avalonia.Point(panelRect.X + (panelRect.Width * 0.02), panelRect.Y + (panelRect.Height * 0.48)),
                        true);
                    sheenContext.EndFigure(true);
                }

                context.DrawGeometry(
                    new global::Avalonia.Media.LinearGradientBrush
                    {
                        StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                        EndPoint = new global::Avalonia.RelativePoint(1, 1, global::Avalonia.RelativeUnit.Relative),
                        GradientStops = new global::Avalonia.Media.GradientStops
                        {
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(55, 255, 255, 255), 0),
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(18, 140, 230, 255), 0.55),
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(0, 255, 255, 255), 1)
                        }
                    },
                    null,
                    topSheen);

                // The bar is 3 pixels high, inset 8 pixels on each side and 5 pixels up from the
                // bottom edge.
                var accentRect = new global::Avalonia.Rect(
                    panelRect.X + 8,
                    panelRect.Bottom - 5,
                    Math.Max(0, panelRect.Width - 16),
                    3);
                context.DrawRectangle(new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.FromRgb(88, 215, 255)), null, accentRect);

                // Covers from 58 to 96 percent of the height, darkening toward the bottom.
                var shadeRect = new global::Avalonia.Rect(
                    panelRect.X + 1,
                    panelRect.Y + (panelRect.Height * 0.58),
                    panelRect.Width - 2,
                    panelRect.Height * 0.38);
                context.DrawRectangle(
                    new global::Avalonia.Media.LinearGradientBrush
                    {
                        StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                        EndPoint = new global::Avalonia.RelativePoint(0, 1, global::Avalonia.RelativeUnit.Relative),
                        GradientStops = new global::Avalonia.Media.GradientStops
                        {
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(0, 0, 0, 0), 0),
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(22, 0, 0, 0), 0.6),
                            new global::Avalonia.Media.GradientStop(global::Avalonia.Media.Color.FromArgb(36, 0, 0, 0), 1)
                        }
                    },
                    null,
                    shadeRect);
            }
        }

        /// <summary>
        /// Fakes a glow by drawing the text four times 1.5 pixels off in each direction with the
        /// fainter brush, four more times 0.75 off with the stronger brush, and finally the value
        /// itself on top.
        /// </summary>
        private void DrawHudValueText(
            global::Avalonia.Media.DrawingContext context,
            string text,
            global::Avalonia.Point origin,
            double fontSize,
            global::Avalonia.Media.IBrush foreground)
        {
            var glowOuter = CreateText(text, HudValueGlowBrush2, fontSize, HudValueTypeface);
            var glowInner = CreateText(text, HudValueGlowBrush1, fontSize, HudValueTypeface);
            var valueText = CreateText(text, foreground, fontSize, HudValueTypeface);

            DrawTextGeometry(context, glowOuter, new global::Avalonia.Point(origin.X - 1.5, origin.Y), HudValueGlowBrush2);
            DrawTextGeometry(context, glowOuter, new global::Avalonia.Point(origin.X + 1.5, origin.Y), HudValueGlowBrush2);
            DrawTextGeometry(context, glowOuter, new global::Avalonia.Point(origin.X, origin.Y - 1.5), HudValueGlowBrush2);
            DrawTextGeometry(context, glowOuter, new global::Avalonia.Point(origin.X, origin.Y + 1.5), HudValueGlowBrush2);

            DrawTextGeometry(context, glowInner, new global::Avalonia.Point(origin.X - 0.75, origin.Y), HudValueGlowBrush1);
            DrawTextGeometry(context, glowInner, new global::Avalonia.Point(origin.X + 0.75, origin.Y), HudValueGlowBrush1);
            DrawTextGeometry(context, glowInner, new global::Avalonia.Point(origin.X, origin.Y - 0.75), HudValueGlowBrush1);
            DrawTextGeometry(context, glowInner, new global::Avalonia.Point(origin.X, origin.Y + 0.75), HudValueGlowBrush1);

            DrawTextGeometry(context, valueText, origin, foreground);
        }

        /// <summary>
        /// Draws all seven segments of one digit cell, lit ones with onBrush and the rest with the
        /// faint offBrush, each outlined; characters not in SegmentMap draw nothing.
        /// </summary>
        private void DrawAngledDigit(
            global::Avalonia.Media.DrawingContext context,
            char ch,
            global::Avalonia.Rect bounds,
            global::Avalonia.Media.IBrush onBrush,
            global::Avalonia.Media.IBrush offBrush,
            global::Avalonia.Media.Pen outlinePen)
        {
            if (!SegmentMap.TryGetValue(ch, out var segments))
            {
                return;
            }

            var width = bounds.Width;
            var height = bounds.Height;
            // Sizes come from the cell height; at height 50 the gap is 1.75, thickness 6, cut 5.4
            // and seg about 2.04.
            var gap = Math.Max(1, height * 0.035);
            var thickness = Math.Max(3, height * 0.12);
            var cut = thickness * 0.9;
            var seg = thickness * 0.34;

            var topY = bounds.Y + gap;
            var middleY = bounds.Y + ((height - thickness) / 2);
            var bottomY = bounds.Bottom - gap - thickness;

            // Horizontal bars are inset by about half a thickness so their pointed ends meet the
            // pointed tips of the verticals.
            var horizontalX = bounds.X + gap + (thickness * 0.48);
            var horizontalWidth = width - (gap * 2) - (thickness * 0.96);

            var leftX = bounds.X + gap;
            var rightX = bounds.Right - gap - thickness;
            var upperVerticalY = topY + (thickness * 0.52);
            // One height serves both upper and lower verticals; at height 50 it is (50 − 3.5 − 6 −
            // 2.04) / 2 − 0.48 ≈ 18.75, with upper verticals starting near 4.87 and lower ones
            // near 24.88 from the cell top.
            var upperVerticalHeight = ((height - (gap * 2) - thickness - seg) / 2) - (thickness * 0.08);
            var lowerVerticalY = middleY + (thickness * 0.48);

            // Array order must match the flag order in SegmentMap, since both are read by the same
            // index below.
            var segmentGeometries = new[]
            {
                MakeHorizontalSegment(new global::Avalonia.Rect(horizontalX, topY, horizontalWidth, thickness), cut),
                MakeVerticalSegment(new global::Avalonia.Rect(rightX, upperVerticalY, thickness, upperVerticalHeight), cut),
                MakeVerticalSegment(new global::Avalonia.Rect(rightX, lowerVerticalY, thickness, upperVerticalHeight), cut),
                MakeHorizontalSegment(new global::Avalonia.Rect(horizontalX, bottomY, horizontalWidth, thickness), cut),
                MakeVerticalSegment(new global::Avalonia.Rect(leftX, lowerVerticalY, thickness, upperVerticalHeight), cut),
                MakeVerticalSegment(new global::Avalonia.Rect(leftX, upperVerticalY, thickness, upperVerticalHeight), cut),
                MakeHorizontalSegment(new global::Avalonia.Rect(horizontalX, middleY, horizontalWidth, thickness), cut)
            };

            for (var index = 0; index < segmentGeometries.Length; index++)
            {
                context.DrawGeometry(
                    segments[index] ? onBrush : offBrush,
                    outlinePen,
                    segmentGeometries[index]);
            }
        }

        /// <summary>
        /// Builds a flat hexagon across the rectangle with points at mid-height on both ends; cut
        /// sets how far the flat top and bottom edges stop short of each end, e.g. a width of 26
        /// and cut 5.4 leave a flat edge of 15.2.
        /// </summary>
        private global::Avalonia.Media.Geometry MakeHorizontalSegment(global::Avalonia.Rect r, double cut)
        {
            var midY = r.Y + (r.Height / 2);
            var g = new global::Avalonia.Media.StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new global::Avalonia.Point(r.X + cut, r.Y), true);
                c.LineTo(new global::Avalonia.Point(r.Right - cut, r.Y), true);
                c.LineTo(new global::Avalonia.Point(r.Right, midY), true);
                c.LineTo(new global::Avalonia.Point(r.Right - cut, r.Bottom), true);
                c.LineTo(new global::Avalonia.Point(r.X + cut, r.Bottom), true);
                c.LineTo(new global::Avalonia.Point(r.X, midY), true);
                c.EndFigure(true);
            }
            return g;
        }

        /// <summary>
        /// Same hexagon turned upright: pointed at midX on the top and bottom, with the straight
        /// sides starting cut below the top and ending cut above the bottom.
        /// </summary>
        private global::Avalonia.Media.Geometry MakeVerticalSegment(global::Avalonia.Rect r, double cut)
        {
            var midX = r.X + (r.Width / 2);
            var g = new global::Avalonia.Media.StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new global::Avalonia.Point(r.X, r.Y + cut), true);
                c.LineTo(new global::Avalonia.Point(midX, r.Y), true);
                c.LineTo(new global::Avalonia.Point(r.Right, r.Y + cut), true);
                c.LineTo(new global::Avalonia.Point(r.Right, r.Bottom - cut), true);
                c.LineTo(new global::Avalonia.Point(midX, r.Bottom), true);
                c.LineTo(new global::Avalonia.Point(r.X, r.Bottom - cut), true);
                c.EndFigure(true);
            }
            return g;
        }
    }
}
