/*
 * Draws a digital elevation readout as an Avalonia widget: a rounded glass-style panel with a
 * label, a value and a unit. The value comes from the telemetry altitude, multiplied by a rate
 * picked from the unit. During live playback, each rendered data frame calls SetValues, which
 * updates the Elevation field and asks for a redraw. Render then draws the panel, draws the
 * clipped sheen and separator, and lays out the three texts on top. For export, SetValues(true)
 * also reads the unit from the widget's config entry.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Alvilix.Factories;
using Alvilix.Metrics;
using Alvilix.Models;
using JalneTro.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalneTro.Factories;

public class ElevationDigital : WidgetBase
{
    private double Elevation;
    public double MinWidth { get; set; }
    public double MinHeight { get; set; }
    public List<WidgetConfig> Config { get; set; }

    /// <summary>
    /// Only the separator glow reads this color; the texts take their brush from the config entry
    /// instead.
    /// </summary>
    private Color accentColor = Color.FromRgb(80, 224, 255);

    /// <summary>
    /// When subscribing, SetValues runs once right away so the first render already shows a value
    /// rather than zero. With no view model nothing is subscribed, and the value stays zero until
    /// SetValues is called.
    /// </summary>
    public ElevationDigital(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
    {
        MinWidth = 100;
        MinHeight = 50;
        MaxHeight = 85;
        MaxWidth = 200;
        Content = PlaceHolder;

        if (SubscribeToLiveFrames && App.ViewModel is not null)
        {
            App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
            SetValues();
        }
    }

    private void OnFrameRendered(object? sender, EventArgs e)
    {
        SetValues();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        if (SubscribeToLiveFrames)
        {
            if (App.ViewModel?.MediaElement != null)
            {
                // Remove existing subscription just in case
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
            }
        }
    }

    /// <summary>
    /// The pattern test below also fails when Instance is null, so nothing changes and no redraw is
    /// requested until telemetry exists.
    /// </summary>
    public void SetValues(bool isExport = false)
    {
        double rate = 0;
        double alt = 0;
        if (Telemetry.Instance is not Telemetry instance)
            return;

        // On export the unit comes from config: PropValue[3] is split on commas and its last entry
        // is the index of the unit to use, so "M,FT,1" gives "FT". On the live path Unit keeps
        // whatever it already holds.
        if (isExport)
        {
            alt = instance.CurrentAltitude.GetValueOrDefault();
            string[] UnitandMass = Config[_id].PropValue[3].Split(",");
            int unitIndex = int.Parse(UnitandMass.Last());
            Unit = UnitandMass[unitIndex];
        }
        else
        {
            if (instance.CurrentAltitude.HasValue)
            {
                alt = instance.CurrentAltitude.Value;
            }
            else
            {
                alt = 0;
            }
        }

        // The match is case-sensitive, so "m" or any unknown unit falls back to the meter rate.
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

        Elevation = alt * rate;
        // Without this the new value would not appear until something else caused a repaint.
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var fullRect = new Rect(Bounds.Size);
        var panelRect = fullRect.Deflate(0.5);
        // The radius is 10% of the panel height, kept between 3 and 12: a 50 px widget gives 49 px
        // × 0.10 = 4.9, while 200 px would give 19.9, which is clamped to 12.
        double cornerRadius = Math.Clamp(panelRect.Height * 0.10, 3.0, 12.0);

        var inner = panelRect.Deflate(1.25);
        // The inner rect shrinks by 1.25 on each side, so the radius shrinks by the same amount to
        // stay concentric, with a floor of 2.
        double innerRadius = Math.Max(2.0, cornerRadius - 1.25);

        var borderColor = Color.FromRgb(77, 90, 114);

        var borderPen = new Pen(new SolidColorBrush(borderColor, 1), 0.75);

        var fillBrush = new SolidColorBrush(
            Color.FromRgb(11, 19, 35),
            opacity: 0.25);

        var panelPath = new Rect(
            0.5,
            0.5,
            Math.Max(0, Bounds.Width - 1.0),
            Math.Max(0, Bounds.Height - 1.0)
        );

        context.DrawRectangle(
            fillBrush,
            borderPen,
            panelPath,
            cornerRadius,
            cornerRadius
        );

        var innerStrokePen = new Pen(
            new SolidColorBrush(Color.FromArgb((byte)(55), 255, 255, 255), 1.0),
            0.8
        );

        context.DrawRectangle(
            null,
            innerStrokePen,
            new RoundedRect(inner, innerRadius)
        );

        // The clip keeps the sheen and separator inside the inner rounded corners; the texts are
        // drawn after the clip is popped, so they are not cut.
        using (context.PushClip(new RoundedRect(inner, innerRadius)))
        {
            DrawTopSheen(context, inner, innerRadius);
            DrawSeparatorLine(context, inner);
        }

        DrawTexts(context, inner);
    }

    private void DrawTopSheen(DrawingContext context, Rect inner, double radius)
    {
        // The highlight covers the top 42% of the inner rect, inset 1.5 px, and fades from faint
        // white to fully transparent by its bottom edge.
        var top = new Rect(
            inner.X + 1.5,
            inner.Y + 1.5,
            Math.Max(0, inner.Width - 3.0),
            inner.Height * 0.42
        );

        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(55, 255, 255, 255), 0.0),
                new GradientStop(Color.FromArgb(18, 255, 255, 255), 0.55),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
            }
        };

        context.DrawRectangle(brush, null, new RoundedRect(top, radius));
    }

    private void DrawTexts(DrawingContext context, Rect inner)
    {
        // Text sizes scale with the inner height: at 80 px the label is 12, the value 40 and the
        // unit 17.6.
        var labelSize = inner.Height * 0.15;
        var valueSize = inner.Height * 0.50;
        var unitSize = inner.Height * 0.22;

        // The format string resolves to "F1", so one decimal digit with a period separator:
        // 123.456 becomes "123.5".
        var elevations = Elevation.ToString($"F{Math.Max(0, 1.0)}", CultureInfo.InvariantCulture);


        // The color string comes from the view model's configs when one exists, otherwise from
        // this widget's own Config list.
        var accent = SolidColorBrush.Parse((App.ViewModel == null ? Config : App.ViewModel.WidgetConfigs)[_id].PropValue[2]);

        var labelText = CreateText("ELEVATION", labelSize, accent, FontWeight.SemiBold);

        var valueText = CreateText(elevations, valueSize, accent, FontWeight.Bold);

        var unitText = CreateText(Unit.ToUpperInvariant(), unitSize, accent, FontWeight.Medium);


        var labelX = inner.X + (inner.Width - labelText.Width) / 2.0;
        var labelY = inner.Y + (inner.Height * 0.05);

        double gap = inner.Width * 0.025;

        // The value and unit are centered together as one block, so the gap (2.5% of the width) is
        // counted into the centering width.
        double unitblockW = valueText.Width + gap + unitText.Width;

        var valueX = inner.X + (inner.Width - unitblockW) / 2.0;
        var valueY = (inner.Y + inner.Height * 0.31);

        var unitX = valueX + valueText.Width + gap;
        // This lines up the unit's bottom with the value's bottom, then raises it by 6% of the
        // height so it sits near the value's baseline.
        var unitY = valueY + valueText.Height - unitText.Height - (inner.Height * 0.06);

        DrawTextGeometry(context, labelText, new Point(labelX, labelY), accent);
        DrawTextGeometry(context, valueText, new Point(valueX, valueY), accent);
        DrawTextGeometry(context, unitText, new Point(unitX, unitY), accent);
    }

    private static readonly FontFamily TextFontFamily = new FontFamily("Inter");

    private FormattedText CreateText(
        string text, double size,
        SolidColorBrush brush,
        FontWeight weight)
    {
        var typeface = new Typeface(TextFontFamily, FontStyle.Normal, weight, FontStretch.Normal);
        // A zero-height inner rect would give a zero font size, so it is replaced with 1 to keep
        // the size positive.
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            size == 0 ? 1 : size,
            brush
        );
    }

    private static void DrawTextGeometry(
        DrawingContext context,
        FormattedText text,
        Point origin,
        IBrush brush)
    {
        // The text is filled as geometry with the given brush; when no geometry is built, nothing
        // is drawn.
        var geometry = text.BuildGeometry(origin);
        if (geometry != null)
            context.DrawGeometry(brush, null, geometry);
    }

    private void DrawSeparatorLine(DrawingContext context, Rect inner)
    {
        // The line sits at 25.5% of the height, between the label and the value, and spans the
        // middle 72% of the width.
        var center = inner.Y + inner.Height * 0.255;

        var x = inner.X + inner.Width * 0.14;
        var w = inner.Width * 0.72;

        // The thickness is 1.2% of the height but never below one pixel, so it stays visible on
        // small widgets.
        var h = Math.Max(1.0, inner.Height * 0.012);

        // The glow starts half a pixel higher and is one pixel taller than the line, giving a soft
        // halo around it.
        var glowRect = new Rect(x, center - 0.5, w, h + 1.0);
        var lineRect = new Rect(x, center, w, h);

        var glowBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B), 0.0),
                new GradientStop(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B),  0.20),
                new GradientStop(Color.FromArgb(45, 220, 230, 240), 0.50),
                new GradientStop(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B),  0.80),
                new GradientStop(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B), 1.0)
            }
        };

        var lineBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                new GradientStop(Color.FromArgb(65, 190, 205, 220),0.20),
                new GradientStop(Color.FromArgb(95, 225, 235, 245),0.50),
                new GradientStop(Color.FromArgb(65, 190, 205, 220),0.80),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
            }
        };

        // The glow is drawn first so the brighter line lands on top; radius h rounds the ends, and
        // both gradients fade to transparent at the edges.
        context.DrawRectangle(glowBrush, null, new RoundedRect(glowRect, h));
        context.DrawRectangle(lineBrush, null, new RoundedRect(lineRect, h));
    }

    private void DrawBottomAccent(DrawingContext context, Rect panelRect)
    {
        var r = new Rect(
            panelRect.X + 8,
            panelRect.Bottom - 5,
            Math.Max(0, panelRect.Width - 16),
            3.0
        );

        var brush = new SolidColorBrush(
            Color.FromRgb(88, 215, 255),
            opacity: 1
        );

        context.DrawRectangle(
            brush,
            null,
            r);
    }
}
