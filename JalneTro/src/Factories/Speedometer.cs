/*
 * Draws a dial speedometer from telemetry at a 200-unit design size. Live instances update in the
 * constructor, again when attached, and on every data frame the media element renders. SetValues
 * converts the current and maximum speed into the chosen unit and invalidates the control. Render
 * passes the value, the 0-to-Max range and the arc geometry to the shared drawing code. With
 * isExport set, Unit and Style are first taken from the config entry, and GetVisualScale relates
 * any size back to the design size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Rendering;

namespace JalneTro.Factories
{

    public class Speedometer : WidgetBase
    {

        /// <summary>
        /// Base size for Width and Height, and the reference GetVisualScale divides by.
        /// </summary>
        internal const double DesignSize = 200;
        private double SpeedRate;
        private bool estimatedSpeed;

        public double Value { get; set; }
        public double Max { get; set; }
        public double Heading { get; set; }
        public double StartAngle { get; set; }
        public double SweepAngle { get; set; }
        public double MajorStep { get; set; }
        public double TickOffsetDegrees { get; set; }
        public double LabelOffsetDegrees { get; set; }
        public List<WidgetConfig> Config { get; set; }

        private readonly Typeface _tfMain = new("Inter", weight: FontWeight.Bold);
        private readonly Typeface _tfLabel = new("Inter", weight: FontWeight.SemiBold);


        public Speedometer(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            Content = PlaceHolder;
            Height = DesignSize;
            Width = DesignSize;
            // The arc starts at 100 and sweeps 260; Render passes both to the drawing code
            // unchanged.
            StartAngle = 100;
            SweepAngle = 260;
            TickOffsetDegrees = 0;
            LabelOffsetDegrees = 0;
            Value = 0;
            Heading = 0;

            if (SubscribeToLiveFrames && App.ViewModel != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                SetValues();
            }
        }

        private void OnFrameRendered(object sender, EventArgs e) => SetValues();

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            {
                // Remove-then-add keeps one subscription after the constructor's; calling
                // SetValues shows a current reading at once rather than waiting for the next
                // frame.
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                SetValues();
            }
        }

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

        public void SetValues(bool isExport = false)
        {
            var tele = TelemetrySource;
            if (tele == null) return;
            estimatedSpeed = tele.IsCurrentSpeedEstimated;
            double? newCurrentSpeed;
            if (isExport)
            {
                newCurrentSpeed = tele.CurrentSpeed.GetValueOrDefault();
                // Both lists end with the index of their selected item: "KM/H,MPH,0" selects
                // "KM/H".
                string[] units = Config[_id].PropValue[3].Split(',');
                string[] styles = Config[_id].PropValue[4].Split(',');
                Unit = units[int.Parse(units.Last())];
                Style = styles[int.Parse(styles.Last())];
            }
            else
            {
                newCurrentSpeed = tele.CurrentSpeed == null ? 0 : tele.CurrentSpeed;
            }
            if (newCurrentSpeed.HasValue)
            {
                // "MPH" picks the mile rate; every other Unit, null included, uses the km/h rate.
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
                // Telemetry maximum in display units, or 10 when telemetry has none.
                this.Max = tele.MaxSpeed > 0 ? tele.MaxSpeed * SpeedRate : 10.0;
                // Rounded to one decimal: a converted 88.04 becomes 88.0.
                this.Value = Math.Round(newCurrentSpeed.Value * SpeedRate, 1);
            }
            InvalidateVisual();
        }

        public override void Render(DrawingContext ctx)
        {
            base.Render(ctx);
            // Max starts at 0, so nothing is drawn until SetValues or a caller sets a positive
            // maximum; zero-sized bounds are skipped as well.
            if (Bounds.Width <= 0 || Bounds.Height <= 0 || Max <= 0) return;
            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            if (configs == null || _id < 0 || _id >= configs.Count) return;
            var color = SharedWidgetDrawing.CssColor(configs[_id].PropValue[2]);
            // Unit is upper-cased, so a stored "mph" reaches the frame as "MPH"; a null Unit
            // becomes an empty string.
            SharedWidgetDrawing.Draw(ctx, new WidgetFrame(
                "Speedometer",
                Style,
                Unit?.ToUpperInvariant() ?? "",
                color,
                Value,
                0,
                Max,
                Bounds.Width,
                Bounds.Height,
                StartAngle,
                SweepAngle,
                TickOffsetDegrees,
                LabelOffsetDegrees
            ), null, estimatedSpeed);
        }

        /// <summary>
        /// Scale of a size against the design size, using its smaller side: 300 by 150 gives 150 /
        /// 200 = 0.75; a zero or negative side gives 0.
        /// </summary>
        internal static double GetVisualScale(Size size)
        {
            double scale = Math.Min(size.Width, size.Height);
            return scale > 0 ? scale / DesignSize : 0;
        }

    }

}
