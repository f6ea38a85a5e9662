/*
 * Shows the current altitude as a digital altimeter. Live instances hook the media element's frame
 * event, and each frame SetValues copies the telemetry source's current altitude into Elevation
 * and requests a redraw. Render only draws the stored value with the colour from config property
 * 2, so export callers must call SetValues(true) first, which also takes the unit from config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Alvilix.Models;
using JalneTro.ViewModels;

namespace JalneTro.Factories
{
	public class ElevationDigital : WidgetBase
	{
		public List<WidgetConfig>? Config { get; set; }

		private double Elevation;

		public ElevationDigital(bool subscribeToLiveFrames = true)
			: base(subscribeToLiveFrames)
		{
			MaxHeight = 85;
			MaxWidth = 200;
			Content = PlaceHolder;

			if (!SubscribeToLiveFrames || App.ViewModel is null)
				return;

			// Live widgets subscribe here and take the current altitude at once; detach
			// unsubscribes.
			App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
			SetValues(false);
		}

		private void OnFrameRendered(object? sender, EventArgs e) => SetValues(false);

		protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);

			if (!SubscribeToLiveFrames || App.ViewModel?.MediaElement is null)
				return;

			// Removing before adding keeps a single handler even though the constructor already
			// subscribed.
			App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
			App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
			SetValues(false);
		}

		protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnDetachedFromVisualTree(e);

			if (!SubscribeToLiveFrames)
				return;

			if (App.ViewModel?.MediaElement is not null)
				App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
		}

		public void SetValues(bool isExport = false)
		{
			double value = 0;
			var telemetry = TelemetrySource;
			// Without a telemetry source the previous elevation is kept.
			if (telemetry is null)
				return;
			if (isExport)
			{
				value = telemetry.CurrentAltitude ?? 0;
				// Export reads the unit from a comma list whose last element is the index of the
				// chosen unit.
				var units = Config![_id].PropValue[3].Split(',');
				// The last element is the selected index, so "M,FT,1" gives "FT".
				Unit = units[int.Parse(units.Last())];
			}
			else if (telemetry.CurrentAltitude is { } current)
				value = current;
			else
				value = 0;
			// Unlike a missing source, a missing altitude shows as 0 instead of keeping the old
			// reading.
			Elevation = value;
			InvalidateVisual();
		}

		public override void Render(DrawingContext context)
		{
			base.Render(context);

			var configs = Config ?? App.ViewModel?.WidgetConfigs;
			// Nothing is drawn when this widget's index has no config entry.
			if (configs is null || _id < 0 || _id >= configs.Count)
				return;

			SharedWidgetDrawing.Draw(context, new("Digital Altimeter", Style, Unit,
				SharedWidgetDrawing.CssColor(configs[_id].PropValue[2]), Elevation, 0,
				100, Bounds.Width, Bounds.Height, 100, 260));
		}
	}
}
