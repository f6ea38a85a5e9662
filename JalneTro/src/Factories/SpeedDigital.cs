/*
 * Shows a speed reading from telemetry as a digital widget. When it follows live frames, each data
 * frame the media element renders calls SetValues. SetValues reads the telemetry source, chooses a
 * rate from Unit, stores the converted values and invalidates the control. Render then draws a
 * frame built from the widget's config entry through the shared drawing code. With isExport set,
 * Unit and Style are first read from that entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Rendering;

namespace JalneTro.Factories
{
    public class SpeedDigital : WidgetBase
    {
        private double SpeedRate;
        private bool estimatedSpeed;
        /// <summary>
        /// Current speed always converted with the km/h rate, whatever Unit is; Render draws this
        /// rather than Speed.
        /// </summary>
        private double? speedKmh;

        public double Speed { get; set; }
        public double Max { get; set; }
        public List<WidgetConfig> Config { get; set; }

        private readonly Typeface unitTypeface = new Typeface("Inter", weight: FontWeight.SemiBold);

        public SpeedDigital(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            Content = PlaceHolder;
            MaxHeight = 85;
            MaxWidth = 200;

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
                // Removing first leaves one handler even when the constructor has already
                // subscribed; removing a handler that is not attached does nothing.
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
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
                // Entries 3 and 4 are comma lists that end with the index of the chosen item, so
                // "KM/H,MPH,1" selects "MPH".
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
                // Only "MPH" selects the mile rate; "KM/H", any other text and null use the km/h
                // rate.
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
                // Falls back to 10 when telemetry reports no positive maximum.
                Max = tele.MaxSpeed > 0 ? tele.MaxSpeed * SpeedRate : 10.0;
                // Rounded to one decimal: a converted 57.26 becomes 57.3.
                this.Speed = Math.Round(newCurrentSpeed.Value * SpeedRate, 1);
                speedKmh = newCurrentSpeed.Value * Constants.KMH_RATE;
            }
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            // A set Config takes precedence over the app's shared list; an id outside the list
            // draws nothing.
            if (configs == null || _id < 0 || _id >= configs.Count) return;
            // The frame carries speedKmh with a fixed 0 to 100 range, plus Style, Unit and the
            // colour held in config entry 2.
            SharedWidgetDrawing.Draw(context, new WidgetFrame(
                "Digital Speedometer",
                Style,
                Unit,
                SharedWidgetDrawing.CssColor(configs[_id].PropValue[2]),
                speedKmh,
                0,
                100,
                Width: Bounds.Width,
                Height: Bounds.Height
            ), null, estimatedSpeed);
        }
    }
}
