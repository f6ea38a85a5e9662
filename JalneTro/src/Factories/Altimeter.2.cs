/*
 * Draws an altitude gauge that places the current altitude between a minimum and maximum altitude.
 * When it subscribes to live frames and a view model exists, the constructor seeds the range from
 * telemetry and hooks DataFrameRendered, so each rendered frame calls SetValues. SetValues
 * converts telemetry altitude and range into the selected unit and requests a redraw. Render packs
 * those values into a WidgetFrame and hands the drawing to SharedWidgetDrawing. Export mode reads
 * unit and style from Config and draws a narrower track, and detaching from the visual tree
 * removes the frame handler.
 */
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media.Immutable;
using JalneTro.Controls;

namespace JalneTro.Factories;

/// <summary>
/// Represents an altimeter, a type of widget
/// </summary>
public class Altimeter: WidgetBase
{
    public double Value;
    public double MinAltitude;
    /// <summary>
    /// Defaults to 1 so the range is not empty (0 to 1) until telemetry supplies real bounds;
    /// Render draws nothing while MaxAltitude is not above MinAltitude.
    /// </summary>
    public double MaxAltitude = 1;
    public List<WidgetConfig> Config { get; set; }
    
    private readonly Typeface tfSmall = new Typeface(
        "Inter",  // font family
        FontStyle.Normal,             // style
        FontWeight.Normal,            // weight
        FontStretch.Normal            // stretch
    );
    private readonly Typeface tfLarge =
        new Typeface("Inter", FontStyle.Normal, FontWeight.DemiBold, FontStretch.Normal);
    private const double ModernTrackWidth = 18;
    private const double ModernExportTrackWidthRatio = 2d / 3d;
    /// <summary>
    /// Set by every SetValues call and read by the next Render, so the track width follows
    /// whichever mode last updated the values.
    /// </summary>
    private bool _isExportRendering;
    
    /// <summary>
    /// Constructor for the <see cref="Altimeter"/>  Class
    /// </summary>
    public Altimeter(bool subscribeToLiveFrames = true)  : base(subscribeToLiveFrames)   
    {
        Content = PlaceHolder;

        MinWidth = 80;
        MinHeight = 130;
        Width = 80;
        Height = 200;
        if (SubscribeToLiveFrames && App.ViewModel != null)
        {
            var telemetry = Telemetry.Instance;
            // These seed values are unconverted, but the SetValues call below overwrites them with
            // unit-converted ones.
            if (telemetry.MinAltitude.HasValue)
                MinAltitude = telemetry.MinAltitude.Value;
            if (telemetry.MaxAltitude.HasValue)
                MaxAltitude = telemetry.MaxAltitude.Value;
            App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
            SetValues();
        }
    }
    // update the current altitude reading
    // by subscribing to the DataFrameRendered event in MediaElement
    private void OnFrameRendered(object sender, EventArgs e)
    {
        SetValues();
    }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        if (SubscribeToLiveFrames)
        {
            var mediaElement = App.ViewModel?.MediaElement;
            if (mediaElement != null)
                mediaElement.DataFrameRendered -= OnFrameRendered;
        }
    }
    public void SetValues(bool isExport = false)
    {
        _isExportRendering = isExport;
        var telemetry = Telemetry.Instance;
        double currentAltitude = 0;

        if (isExport)
        {
            currentAltitude = telemetry.CurrentAltitude ?? 0;
            // Each option list is comma-separated and ends with the selected index, e.g. "M,FT,1"
            // splits to ["M","FT","1"], Last() parses to 1 and Unit becomes "FT".
            var unitOptions = Config[_id].PropValue[3].Split(',');
            var styleOptions = Config[_id].PropValue[4].Split(',');
            Unit = unitOptions[int.Parse(unitOptions.Last())];
            Style = styleOptions[int.Parse(styleOptions.Last())];
        }
        else
        {
          
            if(telemetry.CurrentAltitude.HasValue)
                currentAltitude = telemetry.CurrentAltitude ?? 0;
            else
                currentAltitude = 0;
        }

        // Any unit other than "M" or "FT" falls back to the meter rate.
        var unitRate = Unit switch
        {
            "M" => Constants.METER_RATE,
            "FT" => Constants.FEET_RATE,
            _ => Constants.METER_RATE
        };

        if(telemetry.MinAltitude.HasValue)
            MinAltitude = telemetry.MinAltitude.Value * unitRate;
        if(telemetry.MaxAltitude.HasValue)
            MaxAltitude = telemetry.MaxAltitude.Value * unitRate;
        // Rounded to one decimal after conversion, e.g. 123.456 m at the meter rate becomes 123.5.
        Value = Math.Round(currentAltitude * unitRate, 1);
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);

        // Skips drawing when the control has no area or the range is empty or inverted.
        if (Bounds.Width <= 0 || Bounds.Height <= 0 || MaxAltitude <= MinAltitude)
            return;

        // Without a view model (export) the widget's own Config is used; otherwise the live
        // configs supply the colour in PropValue[2].
        var config = App.ViewModel == null ? Config : App.ViewModel.WidgetConfigs;
        var frame = new WidgetFrame("Altimeter", Style, Unit,
            SharedWidgetDrawing.CssColor(config[_id].PropValue[2]),
            Value, MinAltitude, MaxAltitude, Bounds.Width, Bounds.Height,
            100, 260, 0, 0,
            GetModernTrackWidth(_isExportRendering));
        SharedWidgetDrawing.Draw(ctx, frame);
    }

    /// <summary>
    /// Live track is 18 units wide; export uses two thirds of that, 12.
    /// </summary>
    internal static double GetModernTrackWidth(bool isExportRendering)
        => isExportRendering ? ModernTrackWidth * ModernExportTrackWidthRatio : ModernTrackWidth;
    
}
