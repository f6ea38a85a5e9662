/*
 * Shows the total distance travelled, read from Telemetry, in metres or feet, and switches to KM
 * or Miles once the converted figure reaches 1000. In live mode the handler is attached in the
 * constructor and again on attach to the visual tree. Each rendered frame runs SetValues, which
 * recomputes totalDistance and the display label _Unit and invalidates the control. Render draws a
 * translucent casing, an inner rim, a sheen and a separator clipped to the rim, and then the
 * caption, value and unit as filled text geometry. For export, SetValues(true) reads Unit from
 * Config[_id].
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using PCLUntils;
using JalneTro;
using JalneTro.Helpers;
using System.Collections.Generic;
using System.Globalization;
namespace JalneTro.Factories
{
    public class TotalDistance : WidgetBase
    {
        /// <summary>
        /// Holds the distance already converted to the unit named by _Unit.
        /// </summary>
        private double totalDistance;
        /// <summary>
        /// Display label, kept apart from Unit because it can switch to "KM" or "Miles" while Unit
        /// stays the base unit.
        /// </summary>
        private string _Unit;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public List<WidgetConfig> Config { get; set; }
        /// <summary>
        /// Tint for the separator's outer gradient band.
        /// </summary>
        private Color accentColor = Color.FromRgb(88, 222, 255); // #58DEFF
        private static readonly FontFamily TextFontFamily = new("Inter");
        public TotalDistance(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            Content = PlaceHolder;
            MinWidth = 100;
            MinHeight = 50;
            MaxHeight = 85;
            MaxWidth = 200;

            if (SubscribeToLiveFrames && App.ViewModel != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                SetValues(false);
            }
        }

        private void OnFrameRendered(object? sender, EventArgs e)
        {
            SetValues(false);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            {
                // Removing first keeps a single subscription when the constructor has already
                // attached the handler or the control is attached again; removing a handler that
                // is not attached has no effect.
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement is { } mediaElement)
            {
                mediaElement.DataFrameRendered -= OnFrameRendered;
            }
        }

        public void SetValues(bool isExport = false)
        {
            double rate = 0;
            double distance = 0;
            Telemetry telemetry = Telemetry.Instance;
            if (telemetry == null) return;

            if (isExport)
            {
                // Same format as the other widgets: a comma list whose last item indexes the
                // chosen entry.
                string[] propsRes = Config[_id].PropValue[3].Split(',');
                Unit = propsRes[int.Parse(propsRes.Last())];
            }

            // Distance is taken only when a current speed exists; otherwise the widget shows 0.
            if (telemetry.CurrentSpeed != null)
            {
                distance = telemetry.TotalDistance;
            }
            else
            {
                distance = 0;
            }
            switch (Unit)
            {
                case "M":
                    rate = Constants.METER_RATE;
                    break;
                case "FT":
                    rate = Constants.FEET_RATE;
                    break;
                default:
                    rate = Constants.METER_RATE;
                    break;
            }
            // Reset to the base unit on every call, so the label returns to M or FT if the
            // distance falls below the threshold again.
            _Unit = Unit;
            totalDistance = distance * rate;

            // 1500 in metres shows as 1.5 KM. With a rate above 1 (feet), the label becomes Miles
            // and the value is divided by 5280.
            if (totalDistance >= 1000)
            {
                // The threshold applies to the converted value, so 1000 FT also switches, becoming
                // about 0.19 Miles.
                totalDistance /= rate > 1 ? 5280 : 1000;
                _Unit = rate > 1 ? "Miles" : "KM";
            }
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var bounds = new Rect(Bounds.Size);
            var outerRect = bounds.Deflate(0.5);
            // Casing radius is 10% of the deflated height within 3..12, e.g. a 60-high control
            // gives 59 * 0.10 = 5.9.
            double casingR = Math.Clamp(outerRect.Height * 0.10, 3.0, 12.0);

            var rimRect = outerRect.Deflate(1.25);

            // The rim radius is reduced by the same 1.25 as the inset so its corners follow the
            // casing, but never below 2.
            double rimR = Math.Max(2.0, casingR - 1.25);

            var strokePen = new Pen(new SolidColorBrush(Color.FromRgb(77, 90, 114)), 0.75);
            var casingBrush = new SolidColorBrush(Color.FromRgb(11, 19, 35), 0.25);
            var casingRect = new Rect(0.5, 0.5, Math.Max(0, Bounds.Width - 1), Math.Max(0, Bounds.Height - 1));
            context.DrawRectangle(casingBrush, strokePen, casingRect, casingR, casingR);

            var innerStroke = new Pen(new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)), 0.8);
            context.DrawRectangle(null, innerStroke, new RoundedRect(rimRect, rimR));

            // The clip keeps the sheen and separator inside the rounded rim; texts are drawn after
            // the clip is released.
            using (context.PushClip(new RoundedRect(rimRect, rimR)))
            {
                DrawTopSheen(context, rimRect, rimR);
                DrawSeparatorLine(context, rimRect);
            }

            DrawTexts(context, rimRect);
        }


        private void DrawTopSheen(DrawingContext context, Rect inner, double radius)
        {
            // Covers the top 42% of the rim, inset 1.5 on each side, with white fading from alpha
            // 55 to fully transparent.
            var sheenRect = new Rect(
                inner.X + 1.5,
                inner.Y + 1.5,
                Math.Max(0, inner.Width - 3),
                inner.Height * 0.42);

            var sheenBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.0, 1.0, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromArgb(55, 255, 255, 255), 0.0),
                    new GradientStop(Color.FromArgb(18, 255, 255, 255), 0.55),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                }
            };

            context.DrawRectangle(sheenBrush, null, new RoundedRect(sheenRect, radius));
        }

        private void DrawTexts(DrawingContext context, Rect inner)
        {
            // All text sizes scale with the rim height: caption 15%, value 50%, unit 22%.
            double titleSize = inner.Height * 0.15;
            double valueSize = inner.Height * 0.50;
            double unitSize = inner.Height * 0.22;
            // Invariant culture keeps '.' as the decimal separator regardless of locale.
            string formattedDistance = totalDistance.ToString("F1", CultureInfo.InvariantCulture);

            var textColor = SolidColorBrush.Parse(App.ViewModel == null ? Config[_id].PropValue[2] : App.ViewModel.WidgetConfigs[_id].PropValue[2]);
            var labelText = CreateText("TOTAL DISTANCE", titleSize, textColor, FontWeight.SemiBold);
            var valueText = CreateText(formattedDistance, valueSize, textColor, FontWeight.Bold);
            // Falls back to Unit when SetValues has not yet run.
            _Unit = _Unit ?? Unit;
            var unitText = CreateText(_Unit.ToUpperInvariant(), unitSize, textColor, FontWeight.Medium);

            double titleX = inner.X + (inner.Width - labelText.Width) / 2.0;
            double titleY = inner.Y + inner.Height * 0.05;

            double gap = inner.Width * 0.025;
            // Value and unit are centred together as one row, separated by 2.5% of the width.
            double rowW = valueText.Width + gap + unitText.Width;
            double rowX = inner.X + (inner.Width - rowW) / 2.0;
            double rowY = inner.Y + inner.Height * 0.31;

            double unitX = rowX + valueText.Width + gap;
            // Aligns the bottom of the unit with the bottom of the value, then lifts it by 6% of
            // the rim height.
            double unitY = rowY + valueText.Height - unitText.Height - inner.Height * 0.06;

            DrawTextGeometry(context, labelText, new Point(titleX, titleY), textColor);
            DrawTextGeometry(context, valueText, new Point(rowX, rowY), textColor);
            DrawTextGeometry(context, unitText, new Point(unitX, unitY), textColor);
        }
        private void DrawSeparatorLine(DrawingContext context, Rect inner)
        {
            // The band sits at 25.5% of the height, between caption and value, spanning the middle
            // 72% of the width (14% margin on each side).
            double y = inner.Y + inner.Height * 0.255;
            double startX = inner.X + inner.Width * 0.14;
            double width = inner.Width * 0.72;

            double accRadius = Math.Max(1, inner.Height * 0.012);

            // The tinted band is one pixel taller and starts half a pixel higher, so it frames the
            // brighter highlight drawn over it; both fade to transparent at their ends.
            var accentRect = new Rect(startX, y - 0.5, width, accRadius + 1);
            var accBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B), 0.0),
                    new GradientStop(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B), 0.20),
                    new GradientStop(Color.FromArgb(45, 220, 230, 240), 0.50),
                    new GradientStop(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B), 0.80),
                    new GradientStop(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B), 1.0)
                }
            };

            var highlightRect = new Rect(startX, y, width, accRadius);
            var highlightBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                    new GradientStop(Color.FromArgb(65, 190, 205, 220), 0.20),
                    new GradientStop(Color.FromArgb(95, 225, 235, 245), 0.50),
                    new GradientStop(Color.FromArgb(65, 190, 205, 220), 0.80),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                }
            };

            context.DrawRectangle(accBrush, null, new RoundedRect(accentRect, accRadius));
            context.DrawRectangle(highlightBrush, null, new RoundedRect(highlightRect, accRadius));
        }

        private void DrawBottomAccent(DrawingContext context, Rect panelRect)
        {
            var accentRect = new Rect(panelRect.X + 8, panelRect.Bottom - 5, Math.Max(0, panelRect.Width - 16), 3);
            var accent = new SolidColorBrush(Color.FromRgb(88, 215, 255));
            context.DrawRectangle(accent, null, accentRect);
        }

        private FormattedText CreateText(string text, double size, SolidColorBrush brush, FontWeight weight)
        {
            var typeface = new Typeface(TextFontFamily, FontStyle.Normal, weight, FontStretch.Normal);
            return new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                size == 0 ? 1 : size,
                brush);
        }

        private static void DrawTextGeometry(DrawingContext context, FormattedText text, Point origin, IBrush brush)
        {
            // Text is drawn as filled geometry in the given brush; a null geometry is skipped.
            var geometry = text.BuildGeometry(origin);
            if (geometry != null)
            {
                context.DrawGeometry(brush, null, geometry);
            }
        }
    }
}
