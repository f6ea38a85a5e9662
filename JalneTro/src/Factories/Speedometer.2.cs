/*
 * Draws a speed gauge from the shared Telemetry instance. In live mode the constructor subscribes
 * to the media element's DataFrameRendered event, and each frame calls SetValues(false). SetValues
 * converts the current and maximum speed by a unit rate, stores them in Value and Max, and
 * invalidates the control so Render passes them to SharedWidgetDrawing. For export,
 * SetValues(true) first reads Unit and Style from Config[_id], so Config must be set and _id must
 * index it. The handler is removed again on detach from the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using PCLUntils;
using JalneTro.Helpers;
using JalneTro.Rendering;

namespace JalneTro.Factories
{
    public class Speedometer : WidgetBase
    {
        /// <summary>
        /// Base edge length: the constructor pins the control to this size, and GetVisualScale
        /// divides by it.
        /// </summary>
        internal const double DesignSize = 200;
        private double SpeedRate;
        public double Value { get; set; }
        public double Max { get; set; }
        public double Heading { get; set; }
        public double StartAngle { get; set; }
        public double SweepAngle { get; set; }
        public double MajorStep { get; set; }
        public double TickOffsetDegrees { get; set; }
        public double LabelOffsetDegrees { get; set; }
        public List<WidgetConfig> Config { get; set; }

        private readonly Typeface _tfMain = new("Inter", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
        private readonly Typeface _tfLabel = new("Inter", FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);

        public Speedometer(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            Content = PlaceHolder;
            MinHeight = DesignSize;
            MinWidth = DesignSize;
            Height = DesignSize;
            Width = DesignSize;

            StartAngle = 100;
            SweepAngle = 260;
            TickOffsetDegrees = 0;
            LabelOffsetDegrees = 0;

            Value = 0;
            Heading = 0;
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
            Telemetry telemetry = Telemetry.Instance;

            if (telemetry == null) return;

            double? telemetryValue;

            if (isExport)
            {
                telemetryValue = telemetry.CurrentSpeed ?? 0;
                // Entries 3 and 4 are comma lists whose last item is an index into the same list,
                // e.g. "KM/H,MPH,1" selects "MPH"; int.Parse throws if that last item is not a
                // number.
                string[] propsRes = Config[_id].PropValue[3].Split(',');
                string[] stylesRes = Config[_id].PropValue[4].Split(',');
                Unit = propsRes[int.Parse(propsRes.Last())];
                Style = stylesRes[int.Parse(stylesRes.Last())];
            }
            else
            {
                telemetryValue = telemetry.CurrentSpeed ?? 0;
            }
            if (telemetryValue != null)
            {
                // Any unit other than "MPH" is converted with the km/h rate.
                switch (Unit)
                {
                    case "KM/H":
                        SpeedRate = Constants.KMH_RATE;
                        break;
                    case "MPH":
                        SpeedRate = Constants.MPH_RATE;
                        break;
                    default:
                        SpeedRate = Constants.KMH_RATE;
                        break;
                }

                // A fallback maximum of 10 keeps Max positive, so Render's Max <= 0 guard does not
                // skip drawing before telemetry reports a top speed.
                Max = telemetry.MaxSpeed > 0 ? telemetry.MaxSpeed * SpeedRate : 10;
                Value = Math.Round(telemetryValue.Value * SpeedRate, 1);
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Scales to the shorter side, e.g. 300x150 gives 150 / 200 = 0.75; a zero or negative side
        /// yields 0.
        /// </summary>
        internal static double GetVisualScale(Size size)
        {
            double drawArea = Math.Min(size.Width, size.Height);
            return drawArea > 0 ? drawArea / DesignSize : 0;
        }

        public override void Render(DrawingContext ctx)
        {
            base.Render(ctx);

            if (Bounds.Width <= 0 || Bounds.Height <= 0 || Max <= 0)
            {
                return;
            }

            // Without a ViewModel (export) the foreground colour comes from Config, otherwise from
            // the live WidgetConfigs; entry 2 holds the colour in both.
            string fgCss = SharedWidgetDrawing.CssColor(App.ViewModel == null ? Config[_id].PropValue[2] : App.ViewModel.WidgetConfigs[_id].PropValue[2]);
            SharedWidgetDrawing.Draw(ctx, new WidgetFrame("Speedometer", Style, Unit?.ToUpperInvariant() ?? "", fgCss, Value, 0, Max, Bounds.Width, Bounds.Height, StartAngle, SweepAngle, TickOffsetDegrees, LabelOffsetDegrees));
        }
    }
}
