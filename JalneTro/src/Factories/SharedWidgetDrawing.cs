/*
 * Builds a WidgetScene from a frame and paints its marks in list order onto an Avalonia drawing
 * context, so later marks cover earlier ones. Each mark carries an operation name, a numeric
 * parameter array p, a color, an optional gradient color, text, font size and alignment. Colors
 * arrive as "#RRGGBBAA" and are reordered to ARGB before parsing. Marks with an operation name not
 * handled below are skipped.
 */
using Avalonia;
using Avalonia.Media;
using JalneTro.Rendering;
using System;
using System.Globalization;

namespace JalneTro.Factories;

// Paints a WidgetScene onto an Avalonia DrawingContext.
internal static class SharedWidgetDrawing
{
    // CssColor turns "#AARRGGBB" into "#RRGGBBAA"; Brush turns "#RRGGBBAA" into Avalonia's "#AARRGGBB".
    public static string CssColor(string argb) =>
        argb.Length == 9 ? '#' + argb.Substring(3, 6) + argb.Substring(1, 2) : argb;
    /// <summary>
    /// Only 9-character strings are reordered: "#11223344" becomes "#44112233"; others are parsed
    /// unchanged.
    /// </summary>
    private static IBrush Brush(string color) =>
        SolidColorBrush.Parse(color.Length == 9 ? '#' + color[7..] + color[1..7] : color);

    public static void Draw(DrawingContext ctx, WidgetFrame frame)
    {
        var scene = WidgetScene.Build(frame);
        foreach (var m in scene.Marks)
        {
            var p = m.P;
            var fill = Brush(m.Color);
            // The gradient runs bottom to top, from the mark color at offset 0 to the gradient
            // color at offset 1; the casts rely on Brush returning a parsed solid brush.
            if (m.Gradient is not null)
            {
                var grad = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative)
                };
                grad.GradientStops.Add(new GradientStop(((ISolidColorBrush)fill).Color, 0));
                grad.GradientStops.Add(new GradientStop(((ISolidColorBrush)Brush(m.Gradient)).Color, 1));
                fill = grad;
            }
            switch (m.Op)
                {
                    case "line":
                        // p holds x1, y1, x2, y2 and the stroke width.
                        ctx.DrawLine(new Pen(fill, p[4]), new Point(p[0], p[1]), new Point(p[2], p[3]));
                        break;
                    case "rect":
                        // p holds x, y, width, height; "round" adds corner radius p[4] and
                        // "roundStroke" a pen width in p[5].
                        ctx.DrawRectangle(fill, null, new Rect(p[0], p[1], p[2], p[3]));
                        break;
                    case "round":
                        ctx.DrawRectangle(fill, null, new Rect(p[0], p[1], p[2], p[3]), p[4], p[4]);
                        break;
                    case "roundStroke":
                        ctx.DrawRectangle(null, new Pen(fill, p[5]),
                            new Rect(p[0], p[1], p[2], p[3]), p[4], p[4]);
                        break;
                    case "circle":
                        // p holds centre x, centre y and radius; "circleStroke" adds the pen width
                        // in p[3].
                        ctx.DrawEllipse(fill, null, new Point(p[0], p[1]), p[2], p[2]);
                        break;
                    case "circleStroke":
                        ctx.DrawEllipse(null, new Pen(fill, p[3]), new Point(p[0], p[1]), p[2], p[2]);
                        break;
                    case "arc":
                        // A near-zero sweep would make start and end coincide, so nothing is
                        // drawn.
                        if (Math.Abs(p[4]) < 0.00001) break;
                        var arc = new StreamGeometry();
                        using (var g = arc.Open())
                        {
                            // p[3] is the start angle and p[4] the sweep, in degrees from the
                            // positive x axis with y down: centre (50,50), radius 40, start 0,
                            // sweep 90 runs clockwise from (90,50) to (50,90); sweeps over 180 set
                            // the large-arc flag.
                            double start = p[3] * Math.PI / 180, end = (p[3] + p[4]) * Math.PI / 180;
                            g.BeginFigure(new Point(p[0] + p[2] * Math.Cos(start), p[1] + p[2] * Math.Sin(start)), false);
                            g.ArcTo(new Point(p[0] + p[2] * Math.Cos(end), p[1] + p[2] * Math.Sin(end)),
                                new Size(p[2], p[2]), 0, Math.Abs(p[4]) > 180,
                                p[4] >= 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
                            g.EndFigure(false);
                        }
                        ctx.DrawGeometry(null, new Pen(fill, p[5]) { LineCap = PenLineCap.Round }, arc);
                        break;
                    case "triangle":
                        var tri = new StreamGeometry();
                        using (var g = tri.Open())
                        {
                            g.BeginFigure(new Point(p[0], p[1]), true);
                            g.LineTo(new Point(p[2], p[3]), true);
                            g.LineTo(new Point(p[4], p[5]), true);
                            g.EndFigure(true);
                        }
                        // Three vertices in p[0..5], filled and outlined in white with width p[6].
                        ctx.DrawGeometry(fill, new Pen(Brushes.White, p[6]), tri);
                        break;
                    case "text":
                        var ft = new FormattedText(m.Text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            new Typeface("Inter", FontStyle.Normal, p[2] >= 600 ? FontWeight.SemiBold : FontWeight.Normal), Math.Max(1, m.Font), fill);
                        double x = p[0], y = p[1];
                        // An alignment starting with "center" or "right" shifts x; only "center"
                        // or a "Center" suffix shifts y, so "rightCenter" text 40x20 anchored at
                        // (100,50) draws from (60,40).
                        if (m.Align.StartsWith("center")) x -= ft.Width / 2;
                        else if (m.Align.StartsWith("right")) x -= ft.Width;
                        if (m.Align == "center" || m.Align.EndsWith("Center")) y -= ft.Height / 2;
                        ctx.DrawText(ft, new Point(x, y));
                        break;
                }
        }
    }
}
