/*
 * Shows a GPS heading in one of three styles: a rotating halo dial, a horizontal heading tape, or
 * a large minimal bearing readout. SetValues reads the heading from Telemetry and normalizes it to
 * [0,360). In live mode it eases the shown heading 24% of the shortest signed turn toward each new
 * reading; export mode and the first reading snap to it. Render chooses the style and shows an
 * unavailable message until a first heading arrives. Shared helpers map bearings to screen points,
 * measure centred text and draw a 1px dark shadow beneath text and ticks, and the accent colour
 * comes from the widget config with a fixed fallback.
 */
using Avalonia;
using Avalonia.Media;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalneTro.Factories;

public sealed class CompassWidget : WidgetBase
{
    /// <summary>
    /// Smoothed heading actually drawn, kept in [0,360).
    /// </summary>
    private double _heading;
    /// <summary>
    /// False until the first finite heading; it selects snapping over smoothing in SetValues and
    /// makes Render show the unavailable message.
    /// </summary>
    private bool _hasHeading;

    public List<WidgetConfig> Config { get; set; }

    public CompassWidget(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
    {
        MinWidth = 150;
        MinHeight = 110;
        MaxWidth = 420;
        MaxHeight = 320;
        Style = "Halo";

        if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
        {
            App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
            SetValues();
        }
    }

    public static string CardinalDirection(double heading)
    {
        string[] directions = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
        double normalized = Normalize(heading);
        // Adding 22.5 centres each 45° sector on its direction: 350 gives floor(372.5/45)=8, and 8
        // % 8 = 0 gives "N"; 30 gives floor(52.5/45)=1, "NE". A value exactly on a boundary, like
        // 22.5, goes to the next sector.
        int index = (int)Math.Floor((normalized + 22.5) / 45) % directions.Length;
        return directions[index];
    }

    public void SetValues(bool isExport = false)
    {
        if (isExport) ReadExportStyle();
        var telemetry = Telemetry.Instance;
        // A missing or non-finite heading leaves _heading unchanged, so the last value stays on
        // screen while still redrawing.
        if (telemetry?.CurrentHeading is { } heading && double.IsFinite(heading))
        {
            heading = Normalize(heading);
            // Export frames and the first reading take the new heading directly so they do not lag
            // behind the data.
            if (!_hasHeading || isExport)
                _heading = heading;
            else
            {
                // Smoothing along the shortest signed turn avoids sweeping the long way round:
                // from 350 to 10 the delta is 20, so the new value is 350 + 4.8 = 354.8.
                double delta = SignedDelta(_heading, heading);
                _heading = Normalize(_heading + delta * 0.24);
            }

            _hasHeading = true;
        }

        InvalidateVisual();
    }

    private void ReadExportStyle()
    {
        // Silently keeps the current style when the config or its entry for _id is absent.
        if (Config == null || _id < 0 || _id >= Config.Count) return;
        var config = Config[_id];
        // The Style entry is found by name, ignoring case, not by a fixed index.
        int styleIndex = config.PropName.FindIndex(name =>
            string.Equals(name, "Style", StringComparison.OrdinalIgnoreCase));
        if (styleIndex < 0 || styleIndex >= config.PropValue.Count) return;
        string[] values = config.PropValue[styleIndex].Split(',');
        // The last value is the selected index, clamped so it can never pick the index entry
        // itself: "Halo,Heading Tape,Minimal Bearing,5" has length 4, 5 clamps to 2 and gives
        // "Minimal Bearing".
        if (values.Length > 1 && int.TryParse(values[^1], out int selectedIndex))
            Style = values[Math.Clamp(selectedIndex, 0, values.Length - 2)];
    }

    private void OnFrameRendered(object sender, EventArgs e) => SetValues();

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;

        var accent = ResolveAccent();
        var primary = Brushes.White;
        var muted = new SolidColorBrush(Color.FromArgb(185, 238, 244, 252));
        if (!_hasHeading)
        {
            DrawCenteredText(context, "GPS HEADING UNAVAILABLE", Bounds.Height * 0.45, Math.Max(9, Bounds.Height * 0.09), muted, FontWeight.Medium);
            return;
        }

        // Any unrecognized style, including the constructor's "Halo", falls through to the halo
        // dial.
        switch (Style)
        {
            case "Heading Tape":
                DrawHeadingTape(context, accent, primary, muted);
                break;
            case "Minimal Bearing":
                DrawMinimalBearing(context, accent, primary, muted);
                break;
            default:
                DrawHalo(context, accent, primary, muted);
                break;
        }
    }

    private void DrawHalo(DrawingContext context, IBrush accent, IBrush primary, IBrush muted)
    {
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // Ring radius is 43% of the smaller side with a floor of 32, e.g. a 200x150 control gives
        // 64.5.
        var radius = Math.Max(32, Math.Min(Bounds.Width, Bounds.Height) * 0.43);
        var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(155, 246, 249, 253)), Math.Max(0.8, radius * 0.012));
        var majorPen = new Pen(new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)), Math.Max(1.1, radius * 0.018));
        var shadowPen = new Pen(new SolidColorBrush(Color.FromArgb(125, 0, 0, 0)), Math.Max(1.2, radius * 0.020));
        // Ticks every 10°, with every 30° drawn longer (inner end at 83% instead of 90% of
        // radius); subtracting _heading rotates the dial so the current heading sits at the top.
        for (int bearing = 0; bearing < 360; bearing += 10)
        {
            bool major = bearing % 30 == 0;
            double angle = (bearing - _heading) * Math.PI / 180;
            var outer = Polar(center, radius, angle);
            var inner = Polar(center, radius * (major ? 0.83 : 0.90), angle);
            context.DrawLine(shadowPen, inner + new Vector(1, 1), outer + new Vector(1, 1));
            context.DrawLine(major ? majorPen : minorPen, inner, outer);
        }

        // Cardinal labels sit at 70% of the radius and rotate with the dial; only N uses the
        // accent colour.
        DrawHaloCardinal(context, "N", 0, center, radius * 0.7, accent);
        DrawHaloCardinal(context, "E", 90, center, radius * 0.7, muted);
        DrawHaloCardinal(context, "S", 180, center, radius * 0.7, muted);
        DrawHaloCardinal(context, "W", 270, center, radius * 0.7, muted);

        // Fixed chevron just above the ring at 12 o'clock marks the current heading.
        var bearingMarkerPoint = new Point(center.X, center.Y - radius - 3);
        var markerPen = new Pen(accent, Math.Max(1.5, radius * 0.025));
        context.DrawLine(markerPen, new Point(bearingMarkerPoint.X - 4, bearingMarkerPoint.Y - 5), bearingMarkerPoint);
        context.DrawLine(markerPen, bearingMarkerPoint, new Point(bearingMarkerPoint.X + 4, bearingMarkerPoint.Y - 5));
        double bearingSize = Math.Max(24, radius * 0.43);
        // The "000" format zero-pads the rounded heading, e.g. 7.4 is shown as "007°".
        DrawCenteredText(context, $"{Math.Round(_heading):000}°", center.Y - bearingSize * 0.67, bearingSize, primary, FontWeight.Bold);
        DrawCenteredText(context, CardinalDirection(_heading), center.Y + bearingSize * 0.58, Math.Max(11, radius * 0.18), muted, FontWeight.SemiBold);
    }

    private void DrawHaloCardinal(DrawingContext context, string label, double bearing, Point center, double radius, IBrush brush)
    {
        double angle = (bearing - _heading) * Math.PI / 180;
        var point = Polar(center, radius, angle);
        double size = Math.Max(10, radius * 0.17);
        var text = Text(label, size, brush, FontWeight.SemiBold);
        // Offsets by half the measured text size so the label is centred on its polar point.
        var ox = new Point(point.X - text.Width / 2, point.Y - text.Height / 2);
        DrawTextWithShadow(context, label, size, brush, FontWeight.SemiBold, ox);
    }

    private void DrawHeadingTape(DrawingContext context, IBrush accent, IBrush primary, IBrush muted)
    {
        // The tape spans from 8% to 92% of the width.
        double left = Bounds.Width * 0.08;
        double width = Bounds.Width * 0.92 - left;
        double center = Bounds.Width / 2;
        double lineY = Bounds.Height * 0.46;

        var linePen = new Pen(new SolidColorBrush(Color.FromArgb(210, 245, 248, 252)), 1);
        var tickPen = new Pen(new SolidColorBrush(Color.FromArgb(135, 0, 0, 0)), 1.4);
        for (int heading = 0; heading < 360; heading += 15)
        {
            // Only ticks within ±90° of the shown heading are drawn, and x = center + delta/180 ×
            // width puts ±90° exactly on the tape's ends; with a 200-wide control (width 168) a
            // delta of 45 gives x = 100 + 42 = 142.
            double delta = SignedDelta(_heading, heading);
            if (Math.Abs(delta) > 90) continue;
            double x = center + (delta / 180) * width;
            // Major ticks every 45° line up with the eight cardinal sectors, so CardinalDirection
            // returns the exact label for each.
            bool major = heading % 45 == 0;
            double half = major ? 11 : 6;
            var top = new Point(x, lineY - half);
            var bottom = new Point(x, lineY + half);
            context.DrawLine(tickPen, top + new Vector(1, 1), bottom + new Vector(1, 1));
            context.DrawLine(linePen, top, bottom);
            if (major)
            {
                var label = CardinalDirection(heading);
                double size = Math.Max(9, Bounds.Height * 0.09);
                var text = Text(label, size, muted, FontWeight.Medium);
                DrawTextWithShadow(context, label, size, muted, FontWeight.Medium, new Point(x - text.Width / 2, lineY - 30));
            }
        }

        // Accent chevron above the line at the centre points down at the current heading.
        var arrow = new Pen(accent, 2);
        context.DrawLine(arrow, new Point(center - 6, lineY - 17), new Point(center, lineY - 10));
        context.DrawLine(arrow, new Point(center, lineY - 10), new Point(center + 6, lineY - 17));
        DrawCenteredText(context, $"{Math.Round(_heading):000}°  {CardinalDirection(_heading)}",
            Bounds.Height * 0.63, Math.Max(16, Bounds.Height * 0.20), primary, FontWeight.SemiBold);
    }

    private void DrawMinimalBearing(DrawingContext context, IBrush accent, IBrush primary, IBrush muted)
    {
        double center = Bounds.Width / 2;
        double top = Bounds.Height * 0.18;
        var arrow = new Pen(accent, Math.Max(1.5, Bounds.Height * 0.018));
        context.DrawLine(arrow, new Point(center - 9, top + 7), new Point(center, top));
        context.DrawLine(arrow, new Point(center, top), new Point(center + 9, top + 7));

        var rule = new Pen(new SolidColorBrush(Color.FromArgb(130, 0, 0, 0)), 1.4);
        var line = new Pen(new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)), 1);
        // Rule is centred and spans 36% of the control width, 14 units below the arrow tip.
        var start = new Point(center - Bounds.Width * 0.18, top + 14);
        var end = new Point(center + Bounds.Width * 0.18, top + 14);
        context.DrawLine(rule, start + new Vector(1, 1), end + new Vector(1, 1));
        context.DrawLine(line, start, end);
        DrawCenteredText(context, $"{Math.Round(_heading):000}°", Bounds.Height * 0.38, Math.Max(28, Bounds.Height * 0.31), primary, FontWeight.Bold);
        DrawCenteredText(context, CardinalDirection(_heading), Bounds.Height * 0.73, Math.Max(12, Bounds.Height * 0.13), muted, FontWeight.SemiBold);
    }

    /// <summary>
    /// Centres horizontally by measured width; y is the top of the text, not its baseline.
    /// </summary>
    private void DrawCenteredText(DrawingContext context, string value, double y, double size, IBrush brush, FontWeight weight)
    {
        var t = Text(value, size, brush, weight);
        DrawTextWithShadow(context, value, size, brush, weight, new Point((Bounds.Width - t.Width) / 2, y));
    }

    /// <summary>
    /// The shadow is drawn first, offset 1px down-right, so the main text is painted over it.
    /// </summary>
    private static void DrawTextWithShadow(DrawingContext context, string value, double size, IBrush brush, FontWeight weight, Point origin)
    {
        var shd = Text(value, size, new SolidColorBrush(Color.FromArgb(155, 0, 0, 0)), weight);
        context.DrawText(shd, origin + new Vector(1, 1));
        context.DrawText(Text(value, size, brush, weight), origin);
    }

    /// <summary>
    /// Radians 0 points straight up and positive angles turn clockwise because screen y grows
    /// downward, e.g. π/2 lands directly right of the centre.
    /// </summary>
    private static Point Polar(Point center, double radius, double radians)
        => new(center.X + Math.Sin(radians) * radius, center.Y - Math.Cos(radians) * radius);

    /// <summary>
    /// Config is null on live widgets, so the colour then comes from the view model's configs; any
    /// failure, such as a bad index or an unparseable colour, returns the fixed fallback.
    /// </summary>
    private IBrush ResolveAccent()
    {
        try
        {
            string colour = Config == null
                ? App.ViewModel?.WidgetConfigs[_id].PropValue[2]
                : Config[_id].PropValue[2];
            return new SolidColorBrush(Color.Parse(colour ?? "#FFFF5A36"));
        }
        catch
        {
            return new SolidColorBrush(Color.Parse("#FF5A36"));
        }
    }

    /// <summary>
    /// Double modulo maps negatives into range, e.g. -30 gives 330 and 720 gives 0.
    /// </summary>
    private static double Normalize(double heading) => ((heading % 360) + 360) % 360;

    /// <summary>
    /// For inputs already in [0,360) the sum before modulo stays positive, so the result lies in
    /// [-180,180): from 10 to 350 gives (340+540)%360-180 = -20.
    /// </summary>
    private static double SignedDelta(double from, double to)
    {
        double delta = (to - from + 540) % 360 - 180;
        return delta;
    }

    /// <summary>
    /// Invariant culture and the Inter face at the requested weight are used so text measures the
    /// same wherever it is drawn.
    /// </summary>
    private static FormattedText Text(string value, double size, IBrush brush, FontWeight weight)
        => new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Inter", FontStyle.Normal, weight), size, brush);
}
