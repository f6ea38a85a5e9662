/*
 * Turns a WidgetFrame into a Scene by appending drawing marks, each an operation name with a
 * number payload, a colour and optional text, to the scene's mark list. Build first rejects
 * unusable sizes and picks a detail scale by kind. It then draws the speed chart, hands the
 * desktop kinds to DesktopWidgetMarks through DrawDesktopWidget, and goes on through Horizon,
 * Vertical Speed, Grade and Altimeter before reaching the dial styles chosen by frame.Style. Every
 * branch returns the scene as soon as its marks are added, so the order of the checks decides
 * which branch draws a frame. Pixel route paths are cached in a weak table keyed by the plot
 * array, and FormatElapsed and CompassCardinal are shared with the nested widget class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalneTro.Rendering;

/// <summary>
/// Static entry point for scene building; its only shared mutable state is the route cache, whose
/// entries live as long as their plot array stays reachable.
/// </summary>
public static class WidgetScene
{
    /// <summary>
    /// Eight 45° sectors starting at N; CompassCardinal indexes this array by sector number, so the
    /// order must follow that rotation.
    /// </summary>
    private static readonly string[] Cardinals =
        ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    // Lit segments of each digit: 0 top, 1 upper right, 2 lower right,
    // 3 bottom, 4 lower left, 5 upper left, 6 middle.
    private static readonly string[] Digits =
        ["012345", "12", "01346", "01236", "1256", "02356",
         "023456", "012", "0123456", "012356"];

    // Route paths of plots given in pixels, memoised per plot array.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            double[][], double[]>
        DesktopRoutes = [];

    /// <summary>
    /// Sends the desktop kinds to a new DesktopWidgetMarks for this frame, which writes into
    /// scene.Marks, and reports whether the kind was one of them.
    /// </summary>
    private static bool DrawDesktopWidget(Scene scene, WidgetFrame frame)
    {
        var widget = new DesktopWidgetMarks(scene, frame);
        switch (frame.Kind)
        {
            case "Digital Speedometer":
                widget.Speed();
                break;
            case "Digital Altimeter":
                widget.Readout("ELEVATION");
                break;
            case "Distance Progress":
                widget.DistanceProgress();
                break;
            case "Total Distance":
                widget.Readout("TOTAL DISTANCE");
                break;
            case "Timer":
                widget.Timer();
                break;
            case "Compass":
                widget.Compass();
                break;
            case "GPS Path":
                widget.Route();
                break;
            case "Image":
                widget.Image();
                break;
            default:
                // Unknown kinds add nothing here, so Build can go on and draw them itself.
                return false;
        }
        return true;
    }

    /// <summary>
    /// Formats a duration as HH:MM:SS once it reaches an hour and as MM:SS.t (tenths) below that,
    /// with invariant digits; 75.25 s gives "01:15.2" and 3725 s gives "01:02:05", and hours above
    /// 99 print with more digits.
    /// </summary>
    public static string FormatElapsed(TimeSpan elapsed)
    {
        // Negative spans are shown as zero instead of carrying a sign.
        elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        // Whole hours, truncated; this alone picks between the two formats, and the tenths come
        // from integer division, so 250 ms shows as 2.
        var hours = (int)elapsed.TotalHours;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{elapsed.Minutes:00}:{elapsed.Seconds:00}.{elapsed.Milliseconds / 100}");
    }

    /// <summary>
    /// Normalises the heading into [0, 360), shifts it by half a sector so each label covers ±22.5°
    /// around its direction, and divides by 45. Example: 350 → 372.5 / 45 = 8.3 → 8 → mod 8 = 0 →
    /// N; −30 → 330 → 7 → NW; 100 → 2 → E. The final modulo wraps 337.5–360 back to N.
    /// </summary>
    public static string CompassCardinal(double heading)
        => Cardinals[(int)Math.Floor((((heading % 360) + 360) % 360 + 22.5) / 45) % Cardinals.Length];

    /// <summary>Route mark payload: the line width, the first point, then for
    /// every interior point the point itself followed by the midpoint to the
    /// next point, and finally the last point.</summary>
    private static double[] RoutePath(double[][] plot, double width,
        Func<double[], double> x, Func<double[], double> y)
    {
        // Size is the width plus the first and last points (five values) plus four per interior
        // point, so two points give 5 and three give 9; every call in this class passes at least
        // two points. Interior points act as curve control points and the midpoints as curve ends,
        // which is how Trace in DrawRouteCircle reads the payload.
        var result = new double[5 + (plot.Length - 2) * 4];
        result[0] = width;
        result[1] = x(plot[0]);
        result[2] = y(plot[0]);
        var p = 3;
        for (var i = 1; i < plot.Length - 1; i++)
        {
            var c = x(plot[i]); var d = y(plot[i]);
            result[p++] = c;
            result[p++] = d;
            // Midpoint to the next point, the end of the curve bent by the current point.
            result[p++] = (c + x(plot[i + 1])) / 2;
            result[p++] = (d + y(plot[i + 1])) / 2;
        }
        // The last point closes the payload; from the last midpoint to it the path is a straight
        // piece.
        result[p++] = x(plot[^1]);
        result[p] = y(plot[^1]);
        return result;
    }


    /// <summary>
    /// Builds the marks for one frame through the local helpers at the end of this method; kinds
    /// that match no branch above the dials are drawn as a dial whose look depends on f.Style.
    /// </summary>
    public static Scene Build(WidgetFrame f)
    {
        // Non-positive or non-finite dimensions yield an empty scene.
        var scene = new Scene(f.Width, f.Height, []);
        // NaN and infinities fail IsFinite, so only positive finite sizes go on; otherwise the
        // scene is returned with no marks.
        if (!double.IsFinite(f.Width) || !double.IsFinite(f.Height) || f.Width <= 0 || f.Height <= 0)
            return scene;
        // All local helpers append to this list, so the order of the calls below is the order of
        // the marks.
        var marks = scene.Marks;

        // Ratio of the frame to each kind's design size, taken on the tighter axis: a 240×160
        // Horizon gives 1, and so does a 480×160 one because height limits it. It sets plate
        // insets and the default shadow offset of Text.
        double detailScale;
        if (f.Kind == "Horizon") detailScale = Math.Min(f.Width / 240, f.Height / 160);
        else if (f.Kind is "Grade" or "Vertical Speed") detailScale = Math.Min(f.Width / 240, f.Height / 86);
        else if (f.Kind == "Altimeter") detailScale = Math.Min(f.Width / 80, f.Height / 200);
        else detailScale = Math.Min(f.Width, f.Height) / 200;

        // Speed chart: a profile of plot points whose coordinates are fractions from 0 to 1, drawn
        // inside margins scaled from a 150×100 design.
        if (f.Kind == "Speed Chart")
        {
            // For a 300×200 frame the scale is 2, giving a plot box from x 80 to 268 and y 32 to
            // 152.
            var chartScale = Math.Min(f.Width / 150, f.Height / 100);
            var left = 40 * chartScale;
            var right = f.Width - 16 * chartScale;
            var top = 16 * chartScale;
            var bottom = f.Height - 24 * chartScale;

            if (f.ChartBackground is { } chartBackground)
                Add("rect", chartBackground, 0, 0, f.Width, f.Height);

            // A missing plot acts like an empty one: no fill, no profile and, because the guide
            // loop checks plot.Length, no guides.
            var plot = f.Plot ?? [];
            // The area under the profile up to the marker.
            if (plot.Length >= 2 && f.Marker is [var fillUpTo, _]
                && double.IsFinite(fillUpTo))
            {
                // The marker is clamped so the fill never runs past the chart's ends.
                fillUpTo = Math.Clamp(fillUpTo, 0, 1);
                var points = new List<double>
                {
                    ChartX(plot[0][0]), bottom,
                    ChartX(plot[0][0]), ChartY(plot[0][1]),
                };
                double last = plot[0][0];
                // Walks segments while their left end lies before the marker, adding each right
                // end or, for the segment holding the marker, the point interpolated there.
                // Example: points (0, 0.2), (0.5, 0.6), (1, 0.4) with marker 0.75 add (0.5, 0.6)
                // and then (0.75, 0.5), halfway down the second segment.
                for (var i = 1; i < plot.Length && plot[i - 1][0] < fillUpTo; i++)
                {
                    var before = plot[i - 1];
                    var after = plot[i];
                    var x = Math.Min(fillUpTo, after[0]);
                    // A vertical step with equal x values takes the right end's y instead of
                    // dividing by zero.
                    var fraction = after[0] > before[0]
                        ? (x - before[0]) / (after[0] - before[0]) : 1;
                    var y = before[1] + fraction * (after[1] - before[1]);
                    points.Add(ChartX(x));
                    points.Add(ChartY(y));
                    last = x;
                }
                // When nothing past the first x was reached, as with a marker at or before the
                // first point, no polygon is added, so a zero-width area is never drawn.
                if (last > plot[0][0])
                {
                    // The fill reuses the #RRGGBB part of the profile colour with alpha 40
                    // appended; other colour strings fall back to a fixed translucent blue.
                    var fill = f.Color.StartsWith('#') && f.Color.Length >= 7
                        ? f.Color[..7] + "40" : "#50A0FF40";
                    points.Add(ChartX(last));
                    points.Add(bottom);
                    Add("polygon", fill, [.. points]);
                }
            }
            // Axes, then five horizontal guides with their labels.
            Line("#2B3140", left, bottom, right, bottom, 1.2);
            Line("#2B3140", left, bottom, left, top, 1.2);
            // Guides at 0, ¼, ½, ¾ and 1 of the height, each labelled with the matching value
            // between f.Min and f.Max, rounded; Min 0 and Max 40 give 0, 10, 20, 30, 40.
            for (var i = 0; plot.Length > 0 && i <= 4; i++)
            {
                var t = i / 4.0;
                var y = ChartY(t);
                Line("#232734", left, y, right, y, 1);
                Label(N(f.Min + t * (f.Max - f.Min)),
                    left - 6 * chartScale, y, 10, "#D0D4E0", "rightCenter", 400);
            }
            // The profile itself.
            for (var i = 1; i < plot.Length; i++)
                Line(f.Color, ChartX(plot[i - 1][0]), ChartY(plot[i - 1][1]),
                    ChartX(plot[i][0]), ChartY(plot[i][1]), 2);
            // Each cut is an x fraction drawn as a faint vertical line with short slanted strokes
            // near its top and bottom.
            foreach (var cut in f.ChartCuts ?? [])
            {
                var cutX = ChartX(cut);
                Line("#8C96AA8C", cutX, top, cutX, bottom, 1);
                Line("#8C96AA8C", cutX - 3 * chartScale,
                    top + 4 * chartScale, cutX + 3 * chartScale,
                    top + 10 * chartScale, 1);
                Line("#8C96AA8C", cutX - 3 * chartScale,
                    bottom - 10 * chartScale, cutX + 3 * chartScale,
                    bottom - 4 * chartScale, 1);
            }
            // The position line needs both a two-element marker and a value; its label is the
            // value rounded to a whole number, not the marker fraction.
            if (f.Marker is [var markerX, _] && f.Value is { } distance)
            {
                var x = ChartX(markerX);
                Line("#FFFFFF", x, top, x, bottom, 1.5);
                Label(N(distance), x, top - 15 * chartScale,
                    12, "#FFFFFF", "centerTop", 600);
            }
            return scene;

            // Both mappings clamp to 0..1, so values outside the range stick to the chart edges,
            // and y moves from bottom toward top as t grows.
            double ChartX(double t) => left + Math.Clamp(t, 0, 1) * (right - left);

            double ChartY(double t) => bottom - Math.Clamp(t, 0, 1) * (bottom - top);

            // Widths are given in design units and scaled with the chart.
            void Line(string color, double x1, double y1, double x2, double y2, double width)
                => Add("line", color, x1, y1, x2, y2, width * chartScale);

            // Chart labels carry no shadow, unlike the shared Text helper.
            void Label(string label, double x, double y, double size, string color, string align, int weight)
                => marks.Add(new Mark("text", [x, y, weight], color, label, size * chartScale, align, null));
        }

        // Desktop kinds are handled after the speed chart and before the dashboards below, so they
        // never reach them.
        if (DrawDesktopWidget(scene, f))
            return scene;

        // Artificial horizon: a light line through the centre tilted by roll and shifted by pitch,
        // between two fixed wing marks.
        if (f.Kind == "Horizon")
        {
            var w = f.Width;
            var h = f.Height;
            // Every style except Modern gets a rounded plate inset by detailScale; Flat differs
            // from the rest only in its colour.
            if (f.Style != "Modern")
                Add("round", f.Style == "Flat" ? "#151B23F2" : "#192532CA",
                    detailScale, detailScale, w - 2 * detailScale, h - 2 * detailScale, h * 0.1);
            Text("AIRCRAFT ATTITUDE", w / 2, h * 0.83, h * 0.095, "centerTop", true);
            // Without both pitch and roll only the title and a dash are drawn.
            if (f.Value is not { } pitch || f.Roll is not { } roll)
            {
                Text("—", w / 2, h * 0.29, h * 0.30, "centerTop", true);
                return scene;
            }
            var radians = -roll * Math.PI / 180;
            var deviation = h * 0.43 + Math.Clamp(pitch / 45, -1, 1) * h * 0.13;
            var ex = Math.Cos(radians) * h * 0.22;
            var ey = Math.Sin(radians) * h * 0.22;
            Add("line", "#94D6F8",
                w / 2 - ex, deviation - ey,
                w / 2 + ex, deviation + ey, h * 0.025);
            // Fixed wings.
            Add("line", f.Color, w * 0.24, h * 0.43, w * 0.39, h * 0.43, h * 0.012);
            Add("line", f.Color, w * 0.61, h * 0.43, w * 0.76, h * 0.43, h * 0.012);
            // Both angles are shown rounded to whole degrees.
            Text($"P {N(pitch)}°    R {N(roll)}°",
                w / 2, h * 0.64, h * 0.12, "centerTop", true);
            return scene;
        }
        if (f.Kind == "Vertical Speed")
        {
            var w = f.Width;
            var h = f.Height;
            if (f.Style != "Modern")
                Add("round", f.Style == "Flat" ? "#151B23F2" : "#192532CA",
                    detailScale, detailScale, w - 2 * detailScale, h - 2 * detailScale, h * 0.15);
            // Glass adds a tape on the left whose bar moves by up to 0.32 of the height for speeds
            // of ±10; a speed of 5 puts it at h × (0.5 − 0.16) = 0.34h.
            if (f.Style == "Glass")
            {
                Add("line", "#A6C9E660", w * 0.13, h * 0.14, w * 0.13, h * 0.86, h * 0.025);
                Add("line", "#A6C9E660", w * 0.08, h * 0.5, w * 0.18, h * 0.5, h * 0.018);
                if (f.Value is { } glassSpeed)
                {
                    var tapeOffset = h * (0.5 - 0.32 * Math.Clamp(glassSpeed / 10, -1, 1));
                    Add("line", "#94D6F8",
                        w * 0.07, tapeOffset,
                        w * 0.19, tapeOffset,
                        h * 0.048);
                }
            }
            // FT/MIN multiplies by 196.850394 and shows whole numbers; other units show one
            // decimal. The format sections put + before positive values, so 2.5 prints "+2.5", or
            // "+492" under FT/MIN.
            var value = f.Value is { } speed
                ? (speed * (f.Units == "FT/MIN" ? 196.850394 : 1)).ToString(f.Units == "FT/MIN" ? "+0;-0;0" : "+0.0;-0.0;0.0", CultureInfo.InvariantCulture) : "—";
            // Glass moves the text right of the tape.
            var numberCenter = f.Style == "Glass" ? w * 0.59 : w * 0.5;
            Text("VERTICAL SPEED", numberCenter, h * 0.10, h * 0.16, "centerTop", true);
            Text(value, numberCenter, h * 0.29, h * 0.40, "centerTop", true);
            Text(f.Units.ToLowerInvariant(), numberCenter, h * 0.73, h * 0.17,
                "centerTop", true);
            return scene;
        }
        if (f.Kind == "Grade")
        {
            var w = f.Width;
            var h = f.Height;
            // Non-finite grades print as a dash like missing ones; finite ones keep a sign, one
            // decimal and a % sign.
            var value = f.Value is { } g && double.IsFinite(g)
                ? g.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%" : "—";
            if (f.Style == "Flat")
            {
                // Tilted terrain profile beside the number and a trend word.
                var gradePercent = f.Value is { } flatGrade && double.IsFinite(flatGrade) ? flatGrade : 0;
                // The slope is exaggerated 2.5 times and limited to ±0.55 rad. Example: 10% gives
                // atan(0.1) ≈ 0.0997, times 2.5 ≈ 0.249 rad, so over the 0.28w strip each end
                // moves about 0.0356w from the centre line.
                var tilt = Math.Clamp(Math.Atan(gradePercent / 100) * 2.5, -0.55, 0.55);
                var left = w * 0.06;
                var right = w * 0.34;
                var center = h * 0.52;
                var deviation = (right - left) * Math.Tan(tilt) / 2;
                var upper = center + deviation;
                var lower = center - deviation;
                var band = h * 0.10;
                // A fill from the profile down to 0.85h, then a band 0.1h either side of the line.
                Add("polygon", "#50A0FF1C", left, upper, right, lower, right, h * 0.85, left, h * 0.85);
                Add("polygon", "#50A0FF55", left, upper - band, right, lower - band, right, lower + band, left, upper + band);
                Add("line", "#81C5FF", left, upper + band, right, lower + band, h * 0.018);
                // Four dashes along the line, starting at 8%, 32%, 56% and 80% of its length, each
                // 12% long.
                for (var i = 0; i < 4; i++)
                {
                    var u = 0.08 + i * 0.24;
                    var v = u + 0.12;
                    Add("line", "#D7EEFF",
                        left + (right - left) * u, upper + (lower - upper) * u,
                        left + (right - left) * v, upper + (lower - upper) * v, h * 0.018);
                }
                Add("circle", "#94D6FF", right, lower, h * 0.04);
                Add("line", "#C2D5E54D", left, h * 0.86, right, h * 0.86, h * 0.012);
                Text(value, w * 0.43, h * 0.12, h * 0.48, "left", true);
                // Trend words use a ±0.1 dead band, so 0.05 reads LEVEL; a present but non-finite
                // value also reads LEVEL, because gradePercent fell back to 0.
                var trendText = f.Value is null ? "GRADE" :
                    gradePercent > 0.1 ? "UPHILL" : gradePercent < -0.1 ? "DOWNHILL" : "LEVEL";
                Text(trendText, w * 0.44, h * 0.69, h * 0.14, "left", true);
                return scene;
            }
            // Glass gets the translucent plate colour, the other styles that are not Modern the
            // darker one.
            if (f.Style != "Modern")
                Add("round", f.Style == "Glass" ? "#192532CA" : "#151B23F2", detailScale,
                    detailScale, w - 2 * detailScale, h - 2 * detailScale, h * 0.15);
            if (f.Style == "Glass")
            {
                // Only the sign is used: the line tips one way for uphill, the other way for
                // downhill, and lies flat for zero, missing or NaN; infinities count as ±1.
                var gradeSign = Math.Sign(f.Value is { } glassGrade && !double.IsNaN(glassGrade) ? glassGrade : 0);
                Add("roundStroke", "#A6C9E660", detailScale, detailScale,
                    w - 2 * detailScale, h - 2 * detailScale, h * 0.15, detailScale);
                Add("line", "#94D6F8", w * 0.07, h * (0.5 + 0.18 * gradeSign),
                    w * 0.23, h * (0.5 - 0.18 * gradeSign), h * 0.045);
                Add("line", "#A6C9E660", w * 0.29, h * 0.19, w * 0.29, h * 0.81, detailScale);
                Text("GRADE", w * 0.35, h * 0.14, h * 0.17, "left", true);
                Text(value, w * 0.35, h * 0.39, h * 0.42, "left", true);
            }
            else
            {
                Text(value, w / 2, h * 0.08, h * 0.49, "centerTop", true);
                Text("GRADE", w / 2, h * 0.68, h * 0.17, "centerTop", true);
            }
            return scene;
        }
        if (f.Kind == "Altimeter")
        {
            // Optional full-frame background under every altimeter style.
            if (f.Background is { } landscapeBackground)
                Add("rect", landscapeBackground, 0, 0, f.Width, f.Height);
            if (f.Style == "LED Stack")
            {
                var hudScale = Math.Min(f.Width / 80, f.Height / 200);
                var left = f.Width / 2 - 31 * hudScale;
                var bottom = f.Height / 2 - 86 * hudScale;
                // Twenty-four cells share 172 design units of height.
                var step = 172 * hudScale / 24;
                var diameter = 15 * hudScale;
                // Lit cells, rounded up so any value above Min lights at least one. Example: Min
                // 0, Max 1000, altitude 510 gives 0.51 × 24 = 12.24 → 13. An empty or inverted
                // range lights none.
                var lit = f.Value is { } altitude && f.Max > f.Min
                    ? (int)Math.Ceiling(Math.Clamp(
                        (altitude - f.Min) / (f.Max - f.Min), 0, 1) * 24)
                    : 0;
                Add("round", "#10171EE8", left - 3 * hudScale,
                    bottom - 3 * hudScale, diameter + 6 * hudScale,
                    24 * step + 6 * hudScale, 4 * hudScale);
                Add("roundStroke", "#8394A366", left - 3 * hudScale,
                    bottom - 3 * hudScale, diameter + 6 * hudScale,
                    24 * step + 6 * hudScale, 4 * hudScale, hudScale);
                // Cell 0 sits at the largest y, bottom + 23 steps, and each later cell one step
                // less.
                for (var index = 0; index < 24; index++)
                {
                    var y = bottom + (23 - index) * step;
                    var position = index / 23.0;
                    // Default colours run in RGB from #0DD7F2 at cell 0 to #6DFF79 at cell 23;
                    // Accent replaces the whole ramp with one colour, and cells at or above lit
                    // use a dim grey.
                    var ramp = $"#{(int)(13 + 96 * position):X2}{(int)(215 + 40 * position):X2}{(int)(242 - 121 * position):X2}";
                    var color = index >= lit ? "#46515F65"
                        : f.Accent ?? ramp;
                    Add("round", color, left, y + hudScale,
                        diameter, step - 2 * hudScale, hudScale);
                }
                // The leader line points at the middle of the topmost lit cell, or of cell 0 when
                // none is lit; with 13 lit it sits 11.5 steps below bottom, the centre of cell 12.
                var labelY = bottom + (24 - Math.Max(1, lit) + 0.5) * step;
                var numberX = left + diameter + 9 * hudScale;
                var label = f.Value is { } altitudeLabel
                    ? $"{N(altitudeLabel)} {f.Units}" : "—";
                // The label shrinks to fit the width right of the line, estimating 0.7 of the font
                // size per character.
                var fontSize = Math.Min(11 * hudScale,
                    (f.Width - numberX - 2 * hudScale) / (label.Length * 0.7));
                Add("line", f.Accent ?? "#66F4B6",
                    left + diameter + hudScale, labelY,
                    numberX - 2 * hudScale, labelY, hudScale);
                Text(label, numberX, labelY,
                    fontSize, "leftCenter", true);
                return scene;
            }
            if (f.Style == "Fighter HUD")
            {
                var accent = f.Accent ?? "#A4FF87";
                var hudScale = Math.Min(f.Width / 80, f.Height / 200);
                var center = f.Height / 2;
                var left = f.Width / 2 - 36 * hudScale;
                // Without a value, or with an empty or inverted range, the pointer sits at
                // mid-scale (fraction 0.5); without a value the readout shows a dash.
                var value = f.Value ?? f.Min;
                var fraction = f.Value is not null && f.Max > f.Min
                    ? Math.Clamp((value - f.Min) / (f.Max - f.Min), 0, 1) : 0.5;
                // Fraction 1 puts the pointer on the top end of the 126-unit scale and 0 on the
                // bottom end.
                var pointerY = center + (0.5 - fraction) * 126 * hudScale;
                var top = center - 63 * hudScale;
                var bottom = center + 63 * hudScale;

                Tick(left, top, left, bottom);
                // Eleven ticks at tenths of the scale; indices 0, 5 and 10 are longer.
                for (var index = 0; index <= 10; index++)
                {
                    var y = top + (bottom - top) * index / 10;
                    var major = index % 5 == 0;
                    Tick(left, y, left + (major ? 9 : 5) * hudScale, y);
                }
                // Ranges under 10 show up to two decimals on the end labels; wider ones show whole
                // numbers.
                var precision = f.Max - f.Min < 10 ? "0.##" : "0";
                HudLabel(f.Max.ToString(precision, CultureInfo.InvariantCulture),
                    left, top - 17 * hudScale, 11);
                HudLabel(f.Min.ToString(precision, CultureInfo.InvariantCulture),
                    left, bottom + 17 * hudScale, 11);
                var marker = left + 12 * hudScale;
                Tick(marker, pointerY - 12 * hudScale, marker,
                    pointerY + 12 * hudScale);
                Tick(marker, pointerY - 12 * hudScale,
                    marker + 6 * hudScale, pointerY - 12 * hudScale);
                Tick(marker, pointerY + 12 * hudScale,
                    marker + 6 * hudScale, pointerY + 12 * hudScale);
                Add("polygon", accent,
                    left + 2 * hudScale, pointerY,
                    marker - 2 * hudScale, pointerY - 4 * hudScale,
                    marker - 2 * hudScale, pointerY + 4 * hudScale);
                var readout = f.Value is not null ? $"{N(value)} {f.Units}" : "—";
                // The readout shrinks once 0.68 units per character would pass 50 units; "1234 m"
                // (six characters) stays at 11.
                HudLabel(readout, marker + 8 * hudScale, pointerY,
                    Math.Min(11, 50 / (readout.Length * 0.68)));
                return scene;

                // Each tick is a wider dark stroke under an accent stroke one HUD unit wide.
                void Tick(double x1, double y1, double x2, double y2)
                {
                    Add("line", "#0B2419BA", x1, y1, x2, y2, 2.4 * hudScale);
                    Add("line", accent, x1, y1, x2, y2, hudScale);
                }

                // Labels use the frame colour, not the accent, over a dark copy offset by one HUD
                // unit.
                void HudLabel(string text, double x, double tickY, double size)
                {
                    marks.Add(new Mark("text", [x + hudScale, tickY + hudScale, 600],
                        "#0B2419BA", text, size * hudScale, "leftCenter", null));
                    marks.Add(new Mark("text", [x, tickY, 600],
                        f.Color, text, size * hudScale, "leftCenter", null));
                }
            }
            if (f.Style == "3D")
            {
                // A narrow tape turned 18° about its vertical axis and
                // projected with a perspective distance of 1.15 × height.
                var s = f.Height / 200;
                var topMargin = 5 * s;
                var height = 190 * s;
                // Face width is limited to 0.37 of the frame width so narrow frames still fit, and
                // depth to a quarter of that width.
                var width = Math.Min(f.Width * 0.37, 29 * s);
                var depth = Math.Min(width * 0.25, 7 * s);
                // Centres the face together with its side strip; projection places the side, at x
                // = 0 with positive z, to the left of faceLeft.
                var faceLeft = (f.Width - width + depth) / 2;
                var centerY = f.Height / 2;
                var distance = f.Height * 1.15;
                var bottomMargin = topMargin + height;
                // Corners of the side strip at the face's left edge, between z = 0 and z = depth.
                var u = Project(0, topMargin, 0);
                var b = Project(0, bottomMargin, 0);
                var uf = Project(0, topMargin, depth);
                var bf = Project(0, bottomMargin, depth);
                Add("polygon", "#117CBCE0", u.X, u.Y, uf.X, uf.Y, bf.X, bf.Y, b.X, b.Y);
                Add("line", "#58D8F9", uf.X, uf.Y, bf.X, bf.Y, 1.25 * s);
                Face("#002B5CB8", topMargin, bottomMargin, 0, width);
                Face("#04376CD9", topMargin, bottomMargin, width * 0.88, width);
                // Seven labelled marks from Max at the top to Min at the bottom: value = Max −
                // range × index / 6, so Min 0 and Max 600 read 600, 500, …, 0.
                for (var index = 0; index < 7; index++)
                {
                    var markY = topMargin + (index + 0.5) * height / 7;
                    var value = f.Max - (f.Max - f.Min) * index / 6;
                    var label = Project(width / 2, markY - 2 * s);
                    marks.Add(new Mark("text", [label.X, label.Y, 500], f.Color,
                        N(value) + f.Units, 8 * s, "center", null));
                    var a0 = Project(width * 0.32, markY + 6 * s);
                    var b0 = Project(width * 0.68, markY + 6 * s);
                    Add("line", "#65A9D2", a0.X, a0.Y, b0.X, b0.Y, 0.65 * s);
                }
                if (f.Value is { } altitude)
                {
                    // Math.Max(1, …) keeps the divisor at least 1, so an empty or negative range
                    // divides by 1 instead.
                    var fraction = Math.Clamp((altitude - f.Min) / Math.Max(1, f.Max - f.Min), 0, 1);
                    // The 22-unit bar stays at least 12 units inside both ends of the tape.
                    var valueY = Math.Clamp(bottomMargin - fraction * height,
                        topMargin + 12 * s, bottomMargin - 12 * s);
                    Face(f.Accent ?? "#EAC76C", valueY - 11 * s, valueY + 11 * s, 0, width);
                    Face(f.Accent ?? "#F8E3A0", valueY - 11 * s, valueY - 9 * s, 0, width);
                    var lead = Project(width / 2, valueY);
                    var text = altitude.ToString("0.#", CultureInfo.InvariantCulture) + f.Units;
                    var barRight = Project(width, valueY);
                    var barLeft = Project(0, valueY);
                    var labelWidth = barRight.X - barLeft.X - 4 * s;
                    // Text fits between the projected ends of the bar, at most 9 units and at
                    // least one.
                    var fontSize = Math.Min(9 * s, Math.Max(s, labelWidth / (text.Length * 0.7)));
                    marks.Add(new Mark("text", [lead.X, lead.Y, 650],
                        f.Color, text, fontSize, "center", null));
                }
                return scene;

                (double X, double Y) Project(double x, double y, double z = 0)
                {
                    // Turns the point by π/10 (18°) about the vertical axis, then applies
                    // perspective with a viewer distance of 1.15 × height, so points with positive
                    // rz shrink toward faceLeft horizontally and toward centerY vertically.
                    // Example with height 200 and width 29: the right edge has rz ≈ 8.96 and
                    // scales by 230 / 238.96 ≈ 0.963.
                    var θ = Math.PI / 10;
                    var rx = x * Math.Cos(θ) - z * Math.Sin(θ);
                    var rz = x * Math.Sin(θ) + z * Math.Cos(θ);
                    var factor = distance / (distance + rz);
                    return (faceLeft + rx * factor, centerY + (y - centerY) * factor);
                }

                // A quadrilateral on the tape face between two y values and two x values, each
                // corner projected.
                void Face(string color, double upper, double lower, double left, double right)
                {
                    var a1 = Project(left, upper);
                    var a0 = Project(right, upper);
                    var b0 = Project(right, lower);
                    var b1 = Project(left, lower);
                    Add("polygon", color, a1.X, a1.Y, a0.X, a0.Y, b0.X, b0.Y, b1.X, b1.Y);
                }
            }
            {
            // Other altimeter styles (Modern, Flat, Glass and any other name) draw a track on the
            // right filled from the bottom, with a pointer dot, a scale and a readout on top.
            var trackScale = Math.Min(f.Width / 80, f.Height / 200);
            var flat = f.Style == "Flat";
            var glass = f.Style == "Glass";
            // Only Modern takes its width from AltimeterTrackWidth; the rest use 18 design units.
            var barWidth = (f.Style == "Modern" ? f.AltimeterTrackWidth : 18) * trackScale;
            var barX = f.Width - 14 * trackScale - barWidth;
            var textY = (flat ? 30 : 36) * trackScale;
            // Bar height leaves room for the readout and is never below one unit.
            var barHeight = Math.Max(trackScale, f.Height - textY - 14 * trackScale);
            // A missing value counts as Min and draws an empty bar; the range divisor is at least
            // 1. Example: Min 0, Max 2000, value 500 fills a quarter of the bar.
            var fraction = Math.Clamp((((f.Value ?? f.Min) - f.Min) / Math.Max(1, f.Max - f.Min)), 0, 1);
            var pointerY = textY + barHeight - fraction * barHeight;
            Add("roundStroke", glass ? "#ffffff40" : "#4a5160",
                barX, textY, barWidth, barHeight, 0, trackScale);
            // The fill runs up from the bar's bottom to pointerY; its last argument is a second
            // colour only for non-Flat styles without an accent, and null otherwise.
            if (fraction > 0)
                marks.Add(new Mark("round",
                    [barX, pointerY, barWidth, fraction * barHeight, 0],
                    f.Accent ?? (flat ? "#2196f3" : glass ? "#aeefff80" : "#0288d1"),
                    null, 0, "left", f.Accent is not null || flat ? null : glass ? "#ffffff40" : "#4fc3f7"));
            // A thin highlight runs inside the fill once it is taller than four units, except in
            // Flat.
            if (!flat && fraction * barHeight > 4 * trackScale)
                Add("rect", glass ? "#ffffff50" : "#ffffff40",
                    barX + 2 * trackScale, pointerY + 2 * trackScale,
                    3 * trackScale, fraction * barHeight - 4 * trackScale);
            if (!flat)
            {
                Add("circle", f.Color,
                    barX - 10 * trackScale, pointerY, 4 * trackScale);
                Add("circleStroke", glass ? "#ffffffff" : f.Color,
                    barX - 10 * trackScale, pointerY, 4 * trackScale, 2 * trackScale);
            }
            // Six labelled ticks from Min at the bottom to Max at the top.
            for (var index = 0; index <= 5; index++)
            {
                var markY = textY + barHeight - index * barHeight / 5;
                var tickColor = flat ? f.Color : glass ? "#ffffff60" : "#ffffff80";
                Add("line", tickColor,
                    barX - 16 * trackScale, markY, barX - 4 * trackScale, markY, trackScale);
                Text(N(f.Min + (f.Max - f.Min) * index / 5), barX - 16 * trackScale, markY,
                    11 * trackScale, "rightCenter", false, trackScale);
                // Minor ticks between the major ones (three in Flat, one otherwise).
                var subdivisions = flat ? 4 : 2;
                // The top major tick gets no minors, since none lie above it; in Flat, index 0
                // adds minors at 0.25, 0.5 and 0.75 of the first interval.
                if (index < 5)
                    for (var sub = 1; sub < subdivisions; sub++)
                    {
                        var subY = textY + barHeight - (index + (double)sub / subdivisions) * barHeight / 5;
                        Add("line", tickColor,
                            barX - (flat ? 12 : 10) * trackScale, subY, barX - 4 * trackScale, subY, trackScale);
                    }
            }
            // The readout is centred six units right of the frame centre.
            var altitudeText = f.Value is null ? "—" : N(f.Value.Value);
            Text(altitudeText + " " + f.Units, f.Width / 2 + 6 * trackScale, 0,
                16 * trackScale, "centerTop", true, trackScale);
            return scene;
            }
        }
        // The dial styles below divide by f.Max, so a zero or negative maximum returns the scene
        // with no marks.
        if (f.Max <= 0) return scene;
        // Dial sizes are given in a 200-unit design square centred on the frame.
        var scale = Math.Min(f.Width, f.Height) / 200;
        var cx = f.Width / 2;
        var cy = f.Height / 2;

        // Twelve slanted legs lit left to right above a thin progress rod.
        if (f.Style == "Vector Edge")
        {
            // Scaled from a 200×56 design.
            var vectorScale = Math.Min(f.Width / 200, f.Height / 56);
            // Missing values draw as zero.
            var fraction = Math.Clamp((f.Value ?? 0) / f.Max, 0, 1);
            var left = cx - 96 * vectorScale;
            var topEdge = cy + 8 * vectorScale;
            var bottomEdge = topEdge - 20 * vectorScale;
            var step = 10 * vectorScale;
            var segment = 8.2 * vectorScale;
            var skew = 5 * vectorScale;
            var rodY = topEdge + 4 * vectorScale;
            // The rod runs from the first leg's start to the far skewed corner of the twelfth leg.
            var rodWidth = 11 * step + segment + skew;
            for (var index = 0; index < 12; index++)
            {
                var x = left + index * step;
                Add("polygon", "#424B57BB",
                    x, topEdge, x + segment, topEdge,
                    x + segment + skew, bottomEdge, x + skew, bottomEdge);
                // Each leg is a twelfth of the range and fills in proportion: fraction 0.55 gives
                // 6.6, so legs 0–5 are full, leg 6 is 60% lit and the rest stay grey.
                var legLit = Math.Clamp(fraction * 12 - index, 0, 1);
                if (legLit <= 0) continue;
                // The last legs shift from cyan toward coral.
                var position = Math.Clamp((index - 8) / 3.0, 0, 1);
                var red = (int)Math.Round(36 + 219 * position);
                var green = (int)Math.Round(235 - 168 * position);
                var blue = (int)Math.Round(250 - 176 * position);
                var lit = segment * legLit;
                Add("polygon", $"#{red:X2}{green:X2}{blue:X2}",
                    x, topEdge, x + lit, topEdge,
                    x + lit + skew, bottomEdge, x + skew, bottomEdge);
            }
            Add("line", "#C3CDDAA0", left, rodY, left + rodWidth, rodY, vectorScale);
            if (fraction > 0)
            {
                // Fraction 0.9 fills 90% of the rod: cyan up to 75%, coral for the last 15%.
                var fill = rodWidth * fraction;
                // Past 75% the rod continues in coral.
                var split = Math.Min(fill, rodWidth * 0.75);
                Add("line", "#24EBFA", left, rodY, left + split, rodY, vectorScale);
                if (fill > split)
                    Add("line", "#FF5960", left + split, rodY, left + fill, rodY, vectorScale);
            }
            Text("0", left, rodY + 7 * vectorScale, 8 * vectorScale, "leftCenter", false);
            Text(N(f.Max), left + rodWidth, rodY + 7 * vectorScale, 8 * vectorScale,
                "rightCenter", false);
            var number = f.Value is null ? "—" : N(f.Value.Value);
            var numberX = cx + 67 * vectorScale;
            // Font size falls with digit count: up to two characters keep 31 units, while "1234"
            // gets 17.5.
            Text(number, numberX, cy - 7 * vectorScale,
                Math.Min(31, 70.0 / number.Length) * vectorScale,
                "center", true);
            Text(f.Units, numberX, cy + 13 * vectorScale,
                9 * vectorScale, "center", true);
            return scene;
        }

        // A dark dial with a light ring, ticks over a 270° sweep from 135°,
        // a red needle and the number below the hub.
        if (f.Style == "Rally")
        {
            // The scale ends on a multiple of 30 and at least 60: Max 100 rounds up to 120, and
            // the seven major labels then read 0, 20, …, 120.
            var scaleMax = Math.Max(60, Math.Ceiling(f.Max / 30) * 30);
            var number = f.Value is null ? "—" : N(f.Value.Value);
            Add("circle", "#141619", cx, cy, 95 * scale);
            Add("circleStroke", "#FFF1D0", cx, cy, 94 * scale, 2.4 * scale);
            for (var index = 0; index <= 30; index++)
            {
                var major = index % 5 == 0;
                // Thirty-one ticks over 270° from 135°; Polar puts 0° on the +x axis with y
                // following the sine.
                var angle = 135 + 270.0 * index / 30;
                var outer = Polar(87, angle);
                var inner = Polar(major ? 76 : 81, angle);
                Add("line", "#FFF1D0", inner.X, inner.Y, outer.X, outer.Y,
                    (major ? 2.1 : 1.1) * scale);
                if (!major) continue;
                var label = Polar(64, angle);
                marks.Add(new Mark("text", [label.X, label.Y, 600],
                    "#FFF1D0", N(scaleMax * index / 30.0), 13 * scale, "center", null));
            }
            if (f.Value is { } speed)
            {
                // The needle clamps at the scale ends, so values above scaleMax stop at 405°.
                var pointerAngle = 135 + 270.0 * Math.Clamp(speed / scaleMax, 0, 1);
                var tip = Polar(81, pointerAngle);
                // A five-point needle: the tip, two points 0.85 units either side of radius 72,
                // and two points 2.8 units from the hub on either side, so it is wider at the hub
                // than at radius 72.
                var baseCenter = Polar(72, pointerAngle);
                var side = Polar(2.8, pointerAngle - 90);
                var otherSide = Polar(2.8, pointerAngle + 90);
                var radians = pointerAngle * Math.PI / 180;
                var dx = Math.Sin(radians) * 0.85 * scale;
                var dy = -Math.Cos(radians) * 0.85 * scale;
                Add("polygon", "#FF553D", tip.X, tip.Y,
                    baseCenter.X + dx, baseCenter.Y + dy, side.X, side.Y,
                    otherSide.X, otherSide.Y, baseCenter.X - dx, baseCenter.Y - dy);
            }
            Add("circle", "#08090A", cx, cy, 9 * scale);
            Add("circle", "#303236", cx, cy, 7 * scale);
            Text(number, cx, cy + 40 * scale, Math.Min(31, 80.0 / number.Length) * scale, "center", true);
            Text(f.Units, cx, cy + 60 * scale, 12 * scale, "center", true);
            return scene;
        }

        // A black plate with a 270° charcoal band filled in blue by the value,
        // the number in the centre and the units on a pill below.
        if (f.Style == "Track")
        {
            // Missing values draw as zero and skip the blue band, which also keeps TrackBand's
            // step count above zero.
            var fraction = Math.Clamp((f.Value ?? 0) / f.Max, 0, 1);
            Add("circle", "#050505", cx, cy, 96 * scale);
            TrackBand("#303236", 270);
            if (fraction > 0) TrackBand("#0879F9", 270 * fraction);
            var number = f.Value is null ? "—" : N(f.Value.Value);
            // Number size is 220 / characters, capped at 68, so "88" gets 68 and "1234" gets 55.
            Text(number, cx, cy - 7 * scale, Math.Min(68, 220.0 / number.Length) * scale, "center", true);
            // The unit pill widens by 9 units per character plus 18 of padding.
            var pillWidth = (f.Units.Length * 9 + 18) * scale;
            Add("round", "#222426", cx - pillWidth / 2, cy + 33 * scale,
                pillWidth, 25 * scale, 12 * scale);
            Text(f.Units, cx, cy + 45.5 * scale, 14 * scale, "center", true);
            return scene;
        }

        // A 260° sweep from 140° in 24 segments coloured in three blue
        // tones up to the needle, with two scale labels.
        if (f.Style == "Broadcast")
        {
            // Scale steps are 25 for MPH and 50 otherwise, and the top of the scale is Max rounded
            // up to a step and at least three steps: Max 110 gives 150, or 125 under MPH.
            var unit = f.Units == "MPH" ? 25 : 50;
            var scaleMax = Math.Max(unit * 3.0, Math.Ceiling(f.Max / unit) * unit);
            var fraction = Math.Clamp((f.Value ?? 0) / scaleMax, 0, 1);
            // The needle angle covers 260° starting at 140°.
            var needle = 140 + fraction * 260;
            Add("circle", "#071D33", cx, cy, 64 * scale);
            Add("circle", "#0A2946", cx, cy, 61 * scale);
            Add("arc", "#061729", cx, cy, 91 * scale, 140, 260, 12 * scale);
            Add("arc", "#173D59", cx, cy, 91 * scale, 141, 258, 6 * scale);
            Band("#8F9AA6", 140, 260);
            Add("arc", "#FFFFFF", cx, cy, 64.75 * scale, 140, 260, 1.5 * scale);
            for (var index = 0; index < 24; index++)
            {
                var angle = 140.0 + index * 260 / 24.0;
                // Each of the 24 slots is 260/24 ≈ 10.83° wide but drawn at most 10.38°, leaving a
                // small gap, and the slot holding the needle is cut at the needle; each third of
                // the slots has its own blue.
                var segment = Math.Min(10.383333333333335, needle - angle);
                if (segment > 0)
                    Band(index < 8 ? "#193DC7" : index < 16 ? "#1466E0" : "#258BF2", angle, segment);
                var outer = Radial(83, angle);
                // Every fourth slot boundary gets a long bright tick.
                var inner = Radial(index % 4 == 0 ? 67 : 71, angle);
                Add("line", index % 4 == 0 ? "#79DBFF" : "#44677F",
                    outer.X, outer.Y, inner.X, inner.Y, scale);
            }
            // Labels at one and two thirds of the sweep, such as 50 and 100 on a 150 scale.
            for (var index = 1; index <= 2; index++)
            {
                var center = Radial(75, 140.0 + index * 260 / 3.0);
                Text(N(scaleMax * index / 3), center.X, center.Y, 12 * scale, "center", true);
            }
            if (f.Value is not null)
            {
                var tip = Radial(88, needle);
                var left = Radial(64, needle - 6);
                var right = Radial(64, needle + 6);
                Add("triangle", "#F4FAFF",
                    tip.X, tip.Y, left.X, left.Y, right.X, right.Y, 0);
            }
            // The centre number keeps one decimal, unlike the rounded numbers of the other dials.
            var value = f.Value?.ToString("0.#", CultureInfo.InvariantCulture);
            Text(value ?? "—", cx, cy - 5 * scale, 42 * scale, "center", true);
            Text(f.Units, cx, cy + 17 * scale, 13 * scale, "centerTop", true);
            return scene;
        }

        // Remaining styles share a dial on f.StartAngle and f.SweepAngle; Flat uses other radii
        // and adds f.TickOffset to the needle and tick angles.
        var flatFace = f.Style == "Flat";
        var gaugeRadius = Math.Min(f.Width, f.Height) / 2 - (flatFace ? 8 : 10) * scale;
        var trackRadius = gaugeRadius * (flatFace ? 0.92 : 0.82);
        var tickRadius = gaugeRadius * (flatFace ? 0.86 : 0.88);
        var labelRadius = gaugeRadius * (flatFace ? 0.7 : 0.62);
        // Fraction of the maximum, clamped; missing values draw as zero.
        var gaugeFraction = Math.Clamp((f.Value ?? 0) / f.Max, 0, 1);
        var needleAngle = f.StartAngle + gaugeFraction * f.SweepAngle + (flatFace ? f.TickOffset : 0);

        if (flatFace)
        {
            // Forty-eight short arcs across the sweep, lit up to the needle,
            // and a disc at the needle's angle.
            const int segments = 48;
            // Each segment spans 72% of its slot and is lit only when its end is at or before the
            // needle angle, so a partly passed segment stays unlit.
            for (var index = 0; index < segments; index++)
            {
                var start = f.StartAngle + index * f.SweepAngle / segments;
                var span = f.SweepAngle / segments * 0.72;
                Add("arc", start + span <= needleAngle ? "#1e90ff" : "#ffffff5a",
                    cx, cy, trackRadius, start, span, 6 * scale);
            }
            // Disc at the needle angle on the track radius.
            var point = Point(trackRadius, needleAngle);
            Add("circle", f.Color, point.X, point.Y, 5 * scale);
            Add("circleStroke", f.Color, point.X, point.Y, 5 * scale, 2 * scale);
        }
        else
        {
            // Full track in translucent white with a second colour passed, then the value arc over
            // it.
            marks.Add(new Mark("arc", [cx, cy, trackRadius,
                    f.StartAngle, f.SweepAngle, 12 * scale],
                "#ffffff5a", null, 0, "left", "#ffffff28"));
            Add("arc", "#50a0ffdc", cx, cy, trackRadius,
                f.StartAngle, gaugeFraction * f.SweepAngle, 12 * scale);
        }

        // Up to seven ticks at a rounded fifth (Flat) or quarter of the maximum.
        var tickStep = Math.Round(f.Max / (flatFace ? 5 : 4));
        if (tickStep <= 0) tickStep = f.Max;
        for (var index = 0; index <= 6; index++)
        {
            var tickValue = index * tickStep;
            // The small tolerance keeps a tick equal to the maximum despite floating-point error.
            if (tickValue > f.Max + 1e-4) break;
            var angle = f.StartAngle + tickValue / f.Max * f.SweepAngle + (flatFace ? f.TickOffset : 0);
            var outer = Point(tickRadius, angle);
            var inner = Point(tickRadius - 3 * scale, angle);
            Add("line", f.Color, inner.X, inner.Y, outer.X, outer.Y, 2 * scale);
            // Labels add LabelOffset in Flat rather than TickOffset, so numbers and their ticks
            // can sit at different angles.
            var label = Point(labelRadius, f.StartAngle + tickValue / f.Max * f.SweepAngle + (flatFace ? f.LabelOffset : 0));
            Text(N(tickValue), label.X, label.Y, 12 * scale, "center", true);
        }

        var reading = f.Value is null ? "—" : N(f.Value.Value);
        if (flatFace)
        {
            // A short red pointer from the centre along the needle angle,
            // with the reading below and to the right of the centre.
            var rayLength = gaugeRadius * 0.36;
            // Triangle pointer: tip at 0.36 of the radius along the needle, base 0.3 of that
            // length behind the centre, spread 0.18 of it to each side across the needle.
            var radians = needleAngle * Math.PI / 180;
            var dx = Math.Cos(radians);
            var dy = Math.Sin(radians);
            Add("triangle", "#dc143c", cx + dx * rayLength, cy + dy * rayLength,
                cx - dx * rayLength * 0.3 + dy * rayLength * 0.18,
                cy - dy * rayLength * 0.3 - dx * rayLength * 0.18,
                cx - dx * rayLength * 0.3 - dy * rayLength * 0.18,
                cy - dy * rayLength * 0.3 + dx * rayLength * 0.18,
                1.5 * scale);
            var flatReadoutX = cx + gaugeRadius * 0.25;
            var flatReadoutY = cy + gaugeRadius * 0.15;
            Text(reading, flatReadoutX, flatReadoutY, 40 * scale, "leftTop", true);
            Text(f.Units, flatReadoutX, flatReadoutY + 48 * scale, 14 * scale, "leftTop", true);
        }
        else
        {
            Text(reading, cx, cy - 8 * scale, 48 * scale, "center", true);
            Text(f.Units, cx, cy + 18 * scale, 18 * scale, "centerTop", true);
        }
        return scene;

        // Generic mark: operation name, coordinate payload and colour, with no text.
        void Add(string op, string color, params double[] p)
            => marks.Add(new Mark(op, p, color, null, 0, "left", null));

        // Text in the widget colour over a soft shadow offset by 1.2 points
        // of the detail scale.
        void Text(string text, double x, double y, double size, string align = "left",
            bool bold = false, double? shadowScale = null)
        {
            // The shadow offset is 1.2 × the given scale, or detailScale; the shadow is added
            // first and the coloured copy after it.
            var offset = 1.2 * (shadowScale ?? detailScale);
            var weight = bold ? 600 : 400;
            marks.Add(new Mark("text", [x + offset, y + offset, weight],
                "#00000078", text, size, align, null));
            marks.Add(new Mark("text", [x, y, weight], f.Color, text, size, align, null));
        }

        // Rounds with Math.Round's default to-even rule, so 2.5 prints "2" and 3.5 prints "4".
        string N(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);

        (double X, double Y) Polar(double radius, double angle)
        {
            // Radius is in dial design units and multiplied by scale; Radial below uses the same
            // formula.
            var radians = angle * Math.PI / 180;
            return (cx + radius * scale * Math.Cos(radians), cy + radius * scale * Math.Sin(radians));
        }

        // A band between radii 77 and 96 starting at 135°.
        void TrackBand(string color, double sweep)
        {
            // The outer arc is written forwards into the first half of the array and the inner arc
            // backwards into the second, so the points form one closed outline; 270° gives 68
            // steps, 69 points per arc and 276 values.
            var steps = (int)Math.Ceiling(sweep / 4);
            var points = new double[(steps + 1) * 4];
            for (var index = 0; index <= steps; index++)
            {
                var radians = (135 + sweep * index / steps) * Math.PI / 180;
                var tail = index * 2;
                var head = points.Length - 2 - tail;
                points[tail] = cx + 96 * scale * Math.Cos(radians);
                points[tail + 1] = cy + 96 * scale * Math.Sin(radians);
                points[head] = cx + 77 * scale * Math.Cos(radians);
                points[head + 1] = cy + 77 * scale * Math.Sin(radians);
            }
            Add("polygon", color, points);
        }

        (double X, double Y) Radial(double radius, double angle)
        {
            var radians = angle * Math.PI / 180;
            return (cx + radius * scale * Math.Cos(radians), cy + radius * scale * Math.Sin(radians));
        }

        // A band between radii 65.5 and 84.5 over the given angles.
        void Band(string color, double start, double sweep)
        {
            // Same layout as TrackBand with steps of at most 3°; a full 260° sweep uses 87 steps.
            var steps = (int)Math.Ceiling(sweep / 3);
            var points = new double[(steps + 1) * 4];
            for (var index = 0; index <= steps; index++)
            {
                var angle = start + sweep * index / steps;
                var outer = Radial(84.5, angle);
                var inner = Radial(65.5, angle);
                var tail = index * 2;
                var head = points.Length - 2 - tail;
                points[tail] = outer.X;
                points[tail + 1] = outer.Y;
                points[head] = inner.X;
                points[head + 1] = inner.Y;
            }
            Add("polygon", color, points);
        }

        (double X, double Y) Point(double r, double angle)
            => (cx + r * Math.Cos(angle * Math.PI / 180), cy + r * Math.Sin(angle * Math.PI / 180));
    }

    /// <summary>Desktop telemetry widgets drawn in their own frame.
    /// Coordinates are points from the panel's top-left corner; sizes scale
    /// with the panel height (<c>S</c> = height / 86).</summary>
    private sealed class DesktopWidgetMarks(Scene scene, WidgetFrame frame)
    {
        private double W => frame.Width;
        private double H => frame.Height;
        /// <summary>
        /// Size unit: a panel 86 points tall has S = 1, one 172 tall has S = 2.
        /// </summary>
        private double S => H / 86;
        private string Ink => frame.Color;

        /// <summary>
        /// Non-finite values count as missing, so each widget shows a dash, zero or a notice for
        /// NaN and infinities.
        /// </summary>
        private double? Value
            => frame.Value is { } value && double.IsFinite(value) ? value : null;

        /// <summary>
        /// Same generic mark as Build's Add, written to the shared scene.
        /// </summary>
        private void Add(string op, string color, params double[] p)
            => scene.Marks.Add(new Mark(op, p, color, null, 0, "left", null));

        /// <summary>Text, optionally over a shadow offset by one scale unit.</summary>
        private void Text(string text, double x, double y, double size,
            string color, int weight, string align = "left", bool shadow = false)
        {
            // The shadow, offset one unit right and down, is added before the text.
            if (shadow)
                scene.Marks.Add(new Mark("text", [x + S, y + S, weight],
                    "#0000009B", text, size, align, null));
            scene.Marks.Add(new Mark("text", [x, y, weight], color, text, size, align, null));
        }

        /// <summary>
        /// Rounded panel inset by inset × S on every side with radius × S, then its outline using
        /// the same rectangle plus a stroke width; nothing is added when the inset leaves no width
        /// or height.
        /// </summary>
        private void Panel(string fill, string border, double radius,
            double thickness = 1, double inset = 0.5, string? top = null)
        {
            var unscaled = new[] { inset * S, inset * S,
                Math.Max(0, W - 2 * inset * S), Math.Max(0, H - 2 * inset * S), radius * S };
            if (unscaled[2] <= 0 || unscaled[3] <= 0) return;
            scene.Marks.Add(new Mark("round", unscaled, fill, null, 0, "left", top));
            Add("roundStroke", border, [.. unscaled, thickness * S]);
        }

        /// <summary>A transparent rounded band with a gradient from
        /// <paramref name="top"/>.</summary>
        private void Sheen(double x, double y, double width, double height,
            double radius, string top)
            => scene.Marks.Add(new Mark("round",
                [x, y, Math.Max(0, width), height, radius],
                "#FFFFFF00", null, 0, "left", top));

        /// <summary>
        /// Example: "12.5" at size 10 is (3 × 0.63 + 0.28) × 10 = 21.7.
        /// </summary>
        private static double TextWidth(string text, double size)
            // Approximate advances: 0.63 per digit, 0.28 for ' ', '.' and ':',
            // 0.62 otherwise.
            => text.Sum(c => char.IsDigit(c) ? 0.63
                : c is ' ' or '.' or ':' ? 0.28 : 0.62) * size;

        /// <summary>
        /// Missing values print as a dash.
        /// </summary>
        private string Number(double? value, string format)
            => value?.ToString(format, CultureInfo.InvariantCulture) ?? "—";

        /// <summary>Distance travelled in km or mi above a progress bar
        /// (ten cells in Flat), with 0 and the total beneath.</summary>
        public void DistanceProgress()
        {
            // MI divides by 1609.344 and labels mi; anything else divides by 1000 and labels km.
            var miles = frame.Units == "MI";
            var divisor = miles ? 1609.344 : 1000;
            var unit = miles ? "mi" : "km";
            string Distance(double meters) => Number(meters / divisor,
                "0.00") + " " + unit;

            // Negative totals count as zero and the travelled part is clamped into 0..total, so
            // the fill never passes the bar's end.
            var total = Math.Max(0, frame.Max);
            var traveled = Math.Clamp(Value ?? 0, 0, total);
            // A zero total leaves the bar empty instead of dividing by zero.
            var fraction = total > 0 ? traveled / total : 0;
            var segmented = frame.Style == "Flat";
            var skeletal = frame.Style == "Modern";
            var barX = W * 0.06;
            var barWidth = W * 0.88;
            var barY = H * 0.53;
            var barHeight = H * (skeletal ? 0.065 : 0.14);

            // Only styles other than Flat and Modern get the glass panel.
            if (!segmented && !skeletal)
                Panel("#0A152746", "#FFFFFF30", 11);

            Text(Value is null ? "—" : Distance(traveled),
                W / 2, H * 0.08, H * 0.32, "#FFFFFF", 700, "centerTop", shadow: true);
            // Flat splits the bar into ten cells with gaps of 1.8% of the bar width; other styles
            // use one cell. Example: fraction 0.37 gives 3.7, so cells 0–2 fill completely and
            // cell 3 fills 70%.
            var cells = segmented ? 10 : 1;
            var gap = segmented ? barWidth * 0.018 : 0;
            var cellWidth = (barWidth - gap * (cells - 1)) / cells;
            for (var i = 0; i < cells; i++)
            {
                var x = barX + i * (cellWidth + gap);
                var lit = Math.Clamp(fraction * cells - i, 0, 1) * cellWidth;
                var radius = barHeight * (segmented ? 0.2 : 0.5);
                Add("round", "#FFFFFF50", x, barY, cellWidth, barHeight, radius);
                if (lit > 0)
                    Add("round", Ink, x, barY, lit, barHeight, Math.Min(radius, lit / 2));
            }
            Text("0", barX, H * 0.73, H * 0.16, "#FFFFFFDD", 500,
                "left", true);
            // The right label is the total, or a dash when it is zero.
            Text(total > 0 ? Distance(total) : "—", W - barX, H * 0.73, H * 0.16,
                "#FFFFFFDD", 500, "rightTop", true);
        }

        /// <summary>A titled glass panel with a number and its unit, sized so
        /// that both fill the panel's inner width. Total distances of a
        /// thousand units or more switch to KM or MILES.</summary>
        public void Readout(string title)
        {
            var corner = 8.5 * S;
            // Two nested outlines, the second inset 1.75 units with a transparent fill, then a
            // sheen over the top 40% and a rule under the title.
            Panel("#0B132340", "#4D5A72", 8.5, 0.75);
            Panel("#00000000", "#FFFFFF37", 7.25, 0.8, 1.75);
            Sheen(3.25 * S, 3.25 * S, W - 6.5 * S, H * 0.40, corner, "#FFFFFF37");
            Add("line", "#E1EBF55F", W * 0.15, H * 0.27,
                W * 0.85, H * 0.27, S);
            var unit = frame.Units;
            // FT multiplies by 3.28084; a missing value stays null through the multiplication and
            // prints as a dash.
            var value = Value * (unit == "FT" ? 3.28084 : 1);
            var divisor = unit == "FT" ? 5280 : 1000;
            // Only Total Distance switches units, once the value reaches 1000 (5280 in FT): 12345
            // shows "12.3" with KM, and in FT 2000 becomes 6561.7 and then 1.2 MILES.
            if (frame.Kind == "Total Distance" && value >= divisor)
            {
                value /= divisor;
                unit = unit == "FT" ? "MILES" : "KM";
            }
            var displayed = Number(value, "F1");
            var unitSize = H * 0.21;
            var gap = W * 0.025;
            var unitWidth = TextWidth(unit, unitSize);
            // The number's size makes number, gap and unit fill 92% of the width, kept within
            // 0.15–0.48 of the height; the pair is then centred.
            var fontSize = Math.Min(H * 0.48, Math.Max(
                H * 0.15, (W * 0.92 - gap - unitWidth) / TextWidth(displayed, 1)));
            var displayedWidth = TextWidth(displayed, fontSize);
            var pairX = (W - displayedWidth - gap - unitWidth) / 2;
            Text(title, W / 2, H * 0.07, H * 0.145, Ink, 600, "centerTop");
            Text(displayed, pairX, H * 0.32, fontSize, Ink, 700);
            // The unit's y grows by 1.12 × the difference between the number and unit sizes.
            Text(unit, pairX + displayedWidth + gap,
                H * 0.26 + (fontSize - unitSize) * 1.12 + H * 0.06, unitSize, Ink, 500);
        }

        /// <summary>The speed in seven-segment digits with its unit at the
        /// right; Glass and missing values draw the number as text.</summary>
        public void Speed()
        {
            // Glass adds a second colour, an inner outline, a sheen and a diagonal glint; every
            // style gets a coloured strip along the bottom.
            var glass = frame.Style == "Glass";
            Panel(glass ? "#0A121E6E" : "#0B132340", glass ? "#FFFFFF28" : "#4D5A72", 8.5, 1.2,
                0.5, glass ? "#203A565F" : null);
            if (glass)
            {
                Panel("#00000000", "#AAEBFF46", 7.5, 1, 2.5);
                Sheen(2 * S, 2 * S, W - 4 * S, H * 0.34, 6 * S, "#FFFFFF46");
                Add("polygon", "#CCF5FF19",
                    W * 0.06, H * 0.1, W * 0.54, H * 0.1,
                    W * 0.38, H * 0.48, W * 0.02, H * 0.48);
            }
            var strip = glass ? 8 * S : 3 * S;
            Add("rect", glass ? "#58D7FF" : "#4392FF",
                strip, H - 5 * S, Math.Max(0, W - 2 * strip), 3 * S);

            var unitText = frame.Units;
            var unitSize = H * (glass ? 0.15 : 0.19);
            // The unit box is the text estimate plus 1.4 font sizes of padding; Glass draws it as
            // a pill.
            var unitWidth = TextWidth(unitText, unitSize) + unitSize * 1.4;
            // Left margin is 6% of the width, kept between 6 and 18 units.
            var digitX = Math.Clamp(W * 0.06, 6 * S, 18 * S);
            var unitX = W - digitX - unitWidth;
            var labelBase = H * 0.76;
            if (glass)
                Add("round", "#2E4266D8",
                    unitX, labelBase - unitSize * 1.4, unitWidth,
                    unitSize * 1.8, H * 0.05);
            Text(unitText, unitX + unitWidth / 2, labelBase - unitSize,
                unitSize, Ink, 600, "centerTop");

            // MPH multiplies by 0.621371, and the number is rounded to a whole value.
            var converted = Value * (frame.Units == "MPH" ? 0.621371 : 1);
            var digitsText = Number(converted, "0");
            // Digit cells are 0.7 of the size wide, so the size shrinks to fit the digits between
            // the margin and the unit box, within 6 units and 0.56 of the height.
            var digitSize = Math.Min(H * 0.56,
                Math.Max(6 * S, (unitX - digitX - 6 * S) / (digitsText.Length * 0.7)));
            // Glass and missing values draw text with two faint copies one unit to either side;
            // the dash has no segment pattern.
            if (glass || Value is null)
            {
                Text(digitsText, digitX - S, labelBase - digitSize, digitSize,
                    "#72E8FF28", 700);
                Text(digitsText, digitX + S, labelBase - digitSize, digitSize,
                    "#72E8FF28", 700);
                Text(digitsText, digitX, labelBase - digitSize, digitSize,
                    Ink, 700);
                return;
            }
            // Other styles draw each character as a seven-segment cell, stepping 0.7 of the size
            // per character.
            foreach (var character in digitsText)
            {
                DrawDigit(character, digitX, H * 0.85 - digitSize, digitSize);
                digitX += digitSize * 0.7;
            }
        }

        // Seven bevelled segments per cell; unlit segments are drawn faintly.
        private void DrawDigit(char digit, double x, double y, double h)
        {
            // A minus lights only the middle segment; any other character is looked up by its
            // digit value, so only 0–9 and '-' are handled, which is all a value formatted with
            // "0" contains.
            var active = digit == '-' ? "6" : Digits[digit - '0'];
            var width = h * 0.62;
            var thickness = h * 0.035;
            var horizontalWidth = h * 0.12;
            var cut = horizontalWidth * 0.9;
            // middleY centres the middle bar; each vertical takes half the height left after the
            // bars, less a small gap.
            var middleY = y + (h - horizontalWidth) / 2;
            var left = x + thickness;
            var right = x + width - thickness - horizontalWidth;
            var innerX = left + horizontalWidth * 0.48;
            var innerWidth = width - 2 * thickness - horizontalWidth * 0.96;
            var upperY = y + thickness;
            var verticalHeight = (h - 2 * thickness - horizontalWidth * 1.34) / 2
                - horizontalWidth * 0.08;

            // Hexagonal bar with ends bevelled by 0.9 of its thickness, lit when its index appears
            // in the digit's string and faint otherwise.
            void Horizontal(int segment, double sy) => Add("polygon",
                active.Contains((char)('0' + segment)) ? Ink : "#E9ECF312",
                innerX + cut, sy, innerX + innerWidth - cut, sy,
                innerX + innerWidth, sy + horizontalWidth / 2,
                innerX + innerWidth - cut, sy + horizontalWidth,
                innerX + cut, sy + horizontalWidth,
                innerX, sy + horizontalWidth / 2);

            // Vertical bar with pointed ends, lit by the same test.
            void Vertical(int segment, double sx, double sy) => Add("polygon",
                active.Contains((char)('0' + segment)) ? Ink : "#E9ECF312",
                sx + horizontalWidth / 2, sy,
                sx + horizontalWidth, sy + cut,
                sx + horizontalWidth, sy + verticalHeight - cut,
                sx + horizontalWidth / 2, sy + verticalHeight,
                sx, sy + verticalHeight - cut,
                sx, sy + cut);

            Horizontal(0, upperY);
            Vertical(1, right, upperY + horizontalWidth * 0.52);
            Vertical(2, right, middleY + horizontalWidth * 0.48);
            Horizontal(3, y + h - thickness - horizontalWidth);
            Vertical(4, left, middleY + horizontalWidth * 0.48);
            Vertical(5, left, upperY + horizontalWidth * 0.52);
            Horizontal(6, middleY);
        }

        /// <summary>Elapsed time as a plain panel, an orbit ring filled up
        /// to the maximum, or on coloured ribbons.</summary>
        public void Timer()
        {
            // Missing values count as zero; the upper clamp keeps TimeSpan.FromSeconds within its
            // range.
            var seconds = Math.Clamp(
                Value ?? 0, 0, TimeSpan.MaxValue.TotalSeconds - 1);
            var text = WidgetScene.FormatElapsed(TimeSpan.FromSeconds(seconds));
            // Orbit: a ring at the left with a progress arc starting at −90°, and the time to its
            // right.
            if (frame.Style == "Orbit")
            {
                var radius = Math.Min(H * 0.31, W * 0.13);
                var center = W * 0.17;
                var middle = H * 0.5;
                var stroke = radius * 0.22;
                Add("circleStroke", "#173C6299", center, middle, radius + stroke * 0.65, stroke);
                Add("circleStroke", "#F4FAFF", center, middle, radius, stroke);
                // Progress needs a finite positive Max: within 1e-6 of it the ring is full,
                // otherwise the arc sweeps seconds / Max × 360°, so 150 of 600 s gives 90°; zero
                // seconds draw no arc.
                if (double.IsFinite(frame.Max) && frame.Max > 0)
                {
                    if (seconds >= frame.Max - 0.000001)
                        Add("circleStroke", "#159EF8", center, middle, radius, stroke * 1.15);
                    else if (seconds > 0)
                        Add("arc", "#159EF8", center, middle, radius, -90,
                            seconds / frame.Max * 360, stroke * 1.15);
                }
                // The time shrinks with its length, 0.9 of the width per character count, at most
                // 0.46 of the height.
                Text(text, W * 0.61, middle, Math.Min(H * 0.46, W * 0.9 / text.Length),
                    Ink, 700, "center", shadow: true);
                return;
            }
            // Ribbon: two slanted bands behind a dark one carrying the time.
            if (frame.Style == "Ribbon")
            {
                Add("polygon", "#FF775F", W * 0.11, H * 0.16, W * 0.38, H * 0.16,
                    W * 0.29, H * 0.72, W * 0.02, H * 0.72);
                Add("polygon", "#F2F7FF", W * 0.69, H * 0.32, W * 0.98, H * 0.32,
                    W * 0.9, H * 0.83, W * 0.61, H * 0.83);
                Add("polygon", "#171334", W * 0.25, H * 0.22, W * 0.91, H * 0.22,
                    W * 0.81, H * 0.81, W * 0.15, H * 0.81);
                Text(text, W * 0.53, H * 0.27, Math.Min(H * 0.48, W * 0.96 / text.Length),
                    Ink, 700, "centerTop");
                return;
            }
            // Plain style: panel, fixed title and the time.
            Panel("#070F1B69", "#465C7896", 12);
            Text("ELAPSED", W * 0.08, H * 0.1, H * 0.22, "#F4FAFF", 700, "left", shadow: true);
            Text(text, W / 2, H * 0.4, H * 0.42, Ink, 600, "centerTop");
        }

        /// <summary>The heading as a scrolling tape, a minimal bearing or a
        /// rotating dial, with degrees and cardinal direction.</summary>
        public void Compass()
        {
            var center = W / 2;
            // Missing or non-finite headings show only a notice.
            if (Value is not { } indicated)
            {
                Label("GPS HEADING UNAVAILABLE", center, H * 0.45,
                    Math.Min(H * 0.09, W / 16), "#EEF4FCB9", 500, "centerTop");
                return;
            }
            // Heading normalised into [0, 360); the label rounds and wraps, so 359.6 shows "000°"
            // with N.
            var heading = ((indicated % 360) + 360) % 360;
            var headingLabel = Number(Math.Round(heading) % 360, "000") + "°";
            var cardinalLabel = CompassCardinal(heading);
            // Stroke unit: 1/110 of the shorter side.
            var width = Math.Min(W, H) / 110;
            // Tape: marks every 15° placed by their signed offset from the heading, only within
            // ±90°, at 0.84 of the width per 180°.
            if (frame.Style is "Heading Tape" or "Flat")
            {
                var middle = H * 0.46;
                for (var angle = 0; angle < 360; angle += 15)
                {
                    // Signed difference in [−180, 180): heading 350 and mark 10 give (10 − 350 +
                    // 540) % 360 − 180 = 20, so the mark sits 20/180 × 0.84W right of centre.
                    var delta = ((angle - heading + 540) % 360) - 180;
                    if (Math.Abs(delta) > 90) continue;
                    var x = center + delta / 180 * W * 0.84;
                    // Multiples of 45° are longer and labelled with their direction.
                    var major = angle % 45 == 0;
                    var half = (major ? 11 : 6) * width;
                    Stroke("#00000087", x + width, middle - half + width,
                        x + width, middle + half + width, 1.4 * width);
                    Stroke("#F5F8FCD2", x, middle - half, x, middle + half, width);
                    if (major)
                        Label(CompassCardinal(angle), x, middle - 30 * width,
                            H * 0.09, "#EEF4FCB9", 500);
                }
                // Negative dy puts the chevron's arm ends at smaller y than its apex.
                Heading(center, middle - 10 * width, 6 * width,
                    -7 * width, 2 * width);
                Label(headingLabel + "  " + cardinalLabel, center, H * 0.63,
                    H * 0.20, weight: 600);
                return;
            }
            // Bearing styles: a chevron, a rule, large degrees and the cardinal below.
            if (frame.Style is "Minimal Bearing" or "Modern")
            {
                var y = H * 0.18;
                Heading(center, y, 9 * width, 7 * width, 1.8 * width);
                Stroke("#00000082", W * 0.32 + width, y + 15 * width,
                    W * 0.68 + width, y + 15 * width, 1.4 * width);
                Stroke("#FFFFFFBE", W * 0.32, y + 14 * width,
                    W * 0.68, y + 14 * width, width);
                Label(headingLabel, center, H * 0.38, H * 0.31, weight: 700);
                Label(cardinalLabel, center, H * 0.73, H * 0.13, "#EEF4FCB9");
                return;
            }
            // Other styles draw a dial turned by the heading, so the current heading is at the
            // top.
            var radius = Math.Min(W, H) * 0.43;
            // Ticks every 10°, longer every 30°, each over a dark shadow; widths grow with the
            // radius but not below the stroke unit.
            for (var angle = 0; angle < 360; angle += 10)
            {
                var major = angle % 30 == 0;
                var inner = Point(angle, radius * (major ? 0.83 : 0.9));
                var outer = Point(angle, radius);
                Stroke("#0000007D", inner.X + width, inner.Y + width,
                    outer.X + width, outer.Y + width,
                    Math.Max(1.2 * width, radius * 0.02));
                Stroke(major ? "#FFFFFFE1" : "#F6F9FD9B", inner.X, inner.Y,
                    outer.X, outer.Y,
                    Math.Max(major ? 1.1 * width : 0.8 * width, radius * (major ? 0.018 : 0.012)));
            }
            // Cardinal letters at 0°, 90°, 180° and 270°; north uses the widget colour.
            for (var angle = 0; angle < 360; angle += 90)
            {
                var point = Point(angle, radius * 0.7);
                Label(CompassCardinal(angle), point.X, point.Y,
                    Math.Max(10 * width, radius * 0.119), angle == 0 ? Ink : "#EEF4FCB9",
                    600, "center");
            }
            Heading(center, H / 2 - radius - 3 * width,
                4 * width, -5 * width, Math.Max(1.5 * width, radius * 0.025));
            var fontSize = Math.Max(24 * width, radius * 0.43);
            Label(headingLabel, center, H / 2 - fontSize * 0.67,
                fontSize, weight: 700);
            Label(cardinalLabel, center, H / 2 + fontSize * 0.58,
                Math.Max(11 * width, radius * 0.18), "#EEF4FCB9");

            void Label(string label, double x, double y, double size,
                string color = "#FFFFFF", int weight = 600, string align = "centerTop")
                => Text(label, x, y, size, color, weight, align, true);

            void Stroke(string color, double x1, double y1, double x2, double y2, double thickness)
                => Add("line", color, x1, y1, x2, y2, thickness);

            // A chevron pointing at the current heading.
            void Heading(double x, double y, double dx, double dy, double thickness)
            {
                Stroke(Ink, x - dx, y + dy, x, y, thickness);
                Stroke(Ink, x, y, x + dx, y + dy, thickness);
            }

            (double X, double Y) Point(double bearing, double r)
            {
                // A bearing equal to the heading maps to (center, H/2 − r); one 90° further lands
                // r to the right.
                var radians = (bearing - heading) * Math.PI / 180;
                return (center + Math.Sin(radians) * r, H / 2 - Math.Cos(radians) * r);
            }
        }

        /// <summary>The GPS track fitted into the panel, optionally with the
        /// travelled part highlighted (Halo) or as a zoomed circle around the
        /// current position (Circle), plus a position marker.</summary>
        public void Route()
        {
            // Optional backdrop, drawn even when there is no track.
            if (frame.ChartBackground is { } backdrop)
                Add("rect", backdrop, 0, 0, W, H);
            // With fewer than two points nothing else is drawn.
            if (frame.Plot is not { Length: >= 2 } plot) return;
            var scale = Math.Min(W, H) / 100;
            var margin = 5 * scale;
            var fit = Math.Min(W - 2 * margin, H - 2 * margin);
            // Pixel plots are used as given; other plots are fractions fitted into a centred
            // square of side fit with y flipped, so (0.5, 0.5) lands at the centre and (1, 1) at
            // (W/2 + fit/2, H/2 − fit/2).
            double X(double[] point) => frame.PlotInPixels
                ? point[0] : W / 2 + (point[0] - 0.5) * fit;
            double Y(double[] point) => frame.PlotInPixels
                ? point[1] : H / 2 - (point[1] - 0.5) * fit;
            // Pixel paths are cached per plot array in DesktopRoutes: the first call stores a path
            // with that call's width, and later calls with the same array reuse it even if the
            // panel size changes. Fraction plots depend on the frame size and are rebuilt each
            // time.
            var base_ = frame.PlotInPixels
                ? DesktopRoutes.GetValue(plot, points => RoutePath(points,
                    2 * scale, point => point[0], point => point[1]))
                : RoutePath(plot, 2 * scale, X, Y);
            // Draws a dark 4.5-unit corridor under the route; cloning changes only the copy's
            // width (element 0) and leaves a cached path untouched.
            void Stroke(string color, double[] line)
            {
                var corridor = (double[])line.Clone();
                corridor[0] = 4.5 * scale;
                Add("route", "#101923DC", corridor);
                Add("route", color, line);
            }
            if (frame.Style == "Circle")
            {
                DrawRouteCircle(plot, X, Y, scale);
                return;
            }
            if (frame.Style == "Halo")
            {
                // Halo with a marker splits the track at RouteCompletedPoints: done is the first
                // completed points plus the marker, remaining is the marker plus the rest. With
                // ten points and 4 completed, done has 5 points and remaining 7; all completed
                // leaves no remaining line, none completed no done line.
                if (frame.Marker is { Length: 2 } current)
                {
                    var completed = Math.Clamp(frame.RouteCompletedPoints, 0, plot.Length);
                    if (completed < plot.Length)
                    {
                        var remaining = plot.Skip(completed).Prepend(current).ToArray();
                        Stroke(Ink, RoutePath(remaining, 2 * scale, X, Y));
                    }
                    // The done part is drawn after the remaining part and wider.
                    if (completed > 0)
                    {
                        var done = plot.Take(completed).Append(current).ToArray();
                        Stroke("#24D8F0", RoutePath(done, 2.6 * scale, X, Y));
                    }
                    var x = X(current); var y = Y(current);
                    Add("circle", "#101923E8", x, y, 5.5 * scale);
                    Add("circle", "#FFFFFF", x, y, 4.5 * scale);
                    Add("circle", "#24D8F0", x, y, 2.8 * scale);
                    return;
                }
                // Halo without a marker: the whole track over its corridor.
                Stroke(Ink, base_);
                return;
            }
            // Default: the track with no corridor, then a marker if one is given.
            Add("route", Ink, base_);
            if (frame.Marker is not { Length: 2 } marker) return;
            var cx = X(marker);
            var cy = Y(marker);
            var s = 5 * scale;
            // The aura reuses the first seven characters of a #RRGGBB or #RRGGBBAA ink with alpha
            // 5A; other inks use translucent white.
            var aura = Ink.Length is 7 or 9 && Ink[0] == '#' ? Ink[..7] + "5A" : "#FFFFFF5A";
            Add("circle", aura, cx, cy, s * 1.8);
            Add("circle", "#F0FFFF", cx, cy, s);
            Add("circleStroke", "#0000FF", cx, cy, s, s * 0.4);
            Add("circle", "#FFFFFFEB", cx, cy, s * 0.38);
        }

        /// <summary>The track around the current position, magnified 2.3
        /// times and faded out towards the circle's edge, with a direction
        /// arrow in the centre.</summary>
        private void DrawRouteCircle(double[][] plot, Func<double[], double> x,
            Func<double[], double> y, double scale)
        {
            // Nothing is drawn without a position; the track is magnified 2.3 times around it with
            // the position at the circle centre.
            if (frame.Marker is not { Length: 2 } position) return;
            var cx = W / 2.0;
            var cy = H / 2.0;
            var radius = 46 * scale;
            // Same split as Halo: the remaining part and then the done part, each joined to the
            // position.
            var completed = Math.Clamp(frame.RouteCompletedPoints, 0, plot.Length);
            // Optional basemap image filling the circle's square, with an attribution line near
            // the bottom.
            if (frame.HasCircleBasemap)
            {
                Add("image", "#FFFFFF",
                    cx - radius, cy - radius, 2 * radius, 2 * radius, 1);
                Text("© OpenMapTiles · © OpenStreetMap", cx,
                    H * 0.945, H * 0.058, "#FFFFFF", 600, "center", true);
            }
            // Three faint overlapping arcs of decreasing width along the circle's edge.
            Add("arc", "#DAE6F009", cx, cy, radius, 10, 102, 3 * scale);
            Add("arc", "#DAE6F016", cx, cy, radius, 12, 98, 1.3 * scale);
            Add("arc", "#DAE6F035", cx, cy, radius, 15, 92, 0.6 * scale);
            Trace(plot.Skip(completed).Prepend(position).ToArray(), Ink, 1.8 * scale);
            Trace(plot.Take(completed).Append(position).ToArray(), "#24D8F0", 2.5 * scale);
            // Direction from the nearest distinct points ahead or behind.
            var ahead = plot.Skip(completed).FirstOrDefault(point =>
                Math.Abs(x(point) - x(position)) + Math.Abs(y(point) - y(position)) > 0.01);
            // Points within 0.01 of the position (summed x and y difference, in frame units) are
            // skipped, so a repeated point gives no direction.
            var behind = plot.Take(completed).LastOrDefault(point =>
                Math.Abs(x(point) - x(position)) + Math.Abs(y(point) - y(position)) > 0.01);
            // Direction prefers the first point ahead, then the last point behind; with neither it
            // is atan2(−1, 0) = −90°, toward negative y.
            var direction = ahead is not null
                ? x(ahead) - x(position) : behind is not null
                ? x(position) - x(behind) : 0;
            var angle = Math.Atan2(ahead is not null
                ? y(ahead) - y(position) : behind is not null
                ? y(position) - y(behind) : -1, direction);
            // Unit direction scaled by one size unit; Arrow rotates its local shape by it.
            double ux = Math.Cos(angle) * scale, uy = Math.Sin(angle) * scale;
            // Three arrows at 1.5×, 1.23× and 1×, giving a dark and a white border around the cyan
            // one.
            Arrow("#132333DD", 1.5);
            Arrow("#FFFFFF", 1.23);
            Arrow("#24D8F0", 1);

            // Offsets from the position magnified 2.3 times: a point 10 units to its right lands
            // 23 right of the centre.
            double LocalX(double[] point) => cx + 2.3 * (x(point) - x(position));

            double LocalY(double[] point) => cy + 2.3 * (y(point) - y(position));

            void Trace(double[][] points, string color, double width)
            {
                // A single point has no segment.
                if (points.Length < 2) return;
                var path = RoutePath(points, width, LocalX, LocalY);
                var fromX = path[1];
                var fromY = path[2];
                // Each interior point is the control point between the previous curve end and the
                // next midpoint; the quadratic curve is sampled at t = 1/6 … 1.
                for (var i = 3; i < path.Length - 2; i += 4)
                {
                    var startX = fromX;
                    var startY = fromY;
                    for (var step = 1; step <= 6; step++)
                    {
                        var t = step / 6.0;
                        var u = 1 - t;
                        Segment(u * u * startX + 2 * u * t * path[i] + t * t * path[i + 2],
                            u * u * startY + 2 * u * t * path[i + 1] + t * t * path[i + 3]);
                    }
                }
                // Straight last piece from the final midpoint to the last point.
                Segment(path[^2], path[^1]);

                // Short pieces faded by their distance from the centre, each
                // over a shadow.
                void Segment(double toX, double toY)
                {
                    var length = Math.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY));
                    // Segments are cut into pieces no longer than 7% of the radius so the fade can
                    // change along them.
                    var pieces = Math.Max(1, (int)Math.Ceiling(length / (radius * 0.07)));
                    for (var piece = 0; piece < pieces; piece++)
                    {
                        var from = (double)piece / pieces;
                        var to = (piece + 1.0) / pieces;
                        var x1 = fromX + (toX - fromX) * from;
                        var y1 = fromY + (toY - fromY) * from;
                        var x2 = fromX + (toX - fromX) * to;
                        var y2 = fromY + (toY - fromY) * to;
                        var offsetX = (x1 + x2) / 2 - cx;
                        var offsetY = (y1 + y2) / 2 - cy;
                        // Smoothstep of the distance from the centre: full within 68% of the
                        // radius and zero at the edge. Example: a piece at 0.84 of the radius
                        // gives edge 0.5, fade 0.5, ink alpha 80 and shadow alpha 32.
                        var edge = Math.Clamp((1 - Math.Sqrt(offsetX * offsetX + offsetY * offsetY) / radius) / 0.32, 0, 1);
                        var fade = edge * edge * (3 - 2 * edge);
                        // Nearly invisible pieces are skipped.
                        if (fade > 0.01)
                        {
                            var shadow = $"#091019{(int)Math.Round(100 * fade):X2}";
                            // A colour beginning with a #RRGGBB triple keeps those first seven
                            // characters; other colours use white. The fade becomes the alpha byte.
                            var rgb = color.StartsWith('#') && color.Length >= 7 ? color[..7] : "#FFFFFF";
                            var ink = $"{rgb}{(int)Math.Round(255 * fade):X2}";
                            // The shadow is 1.6 units wider and one unit lower than the ink.
                            Add("route", shadow, width + 1.6 * scale, x1, y1 + scale, x2, y2 + scale);
                            Add("route", ink, width, x1, y1, x2, y2);
                        }
                    }
                    // The next segment starts where this one ended; these variables belong to
                    // Trace, so each call starts at its own first point.
                    fromX = toX;
                    fromY = toY;
                }
            }

            // An arrow with slightly rounded corners, turned to the travel
            // direction.
            void Arrow(string color, double size)
            {
                (double X, double Y)[] corners = [(6, 0), (-4, 3.5), (-2, 0), (-4, -3.5)];
                // Each of the four corners becomes a five-point quadratic curve from 19% of the
                // way toward the previous corner to 19% toward the next, with the corner as
                // control: 20 points, 40 values. The shape is then rotated by (ux, uy) and scaled
                // by size around the centre.
                var coordinates = new double[corners.Length * 5 * 2];
                for (var index = 0; index < corners.Length; index++)
                {
                    var corner = corners[index];
                    var previous = corners[(index + corners.Length - 1) % corners.Length];
                    var next = corners[(index + 1) % corners.Length];
                    for (var step = 0; step <= 4; step++)
                    {
                        var t = step / 4.0;
                        var u = 1 - t;
                        var localX = corner.X + 0.19 * (u * u * (previous.X - corner.X) + t * t * (next.X - corner.X));
                        var localY = corner.Y + 0.19 * (u * u * (previous.Y - corner.Y) + t * t * (next.Y - corner.Y));
                        var at = (index * 5 + step) * 2;
                        coordinates[at] = cx + (localX * ux - localY * uy) * size;
                        coordinates[at + 1] = cy + (localX * uy + localY * ux) * size;
                    }
                }
                Add("polygon", color, coordinates);
            }
        }

        /// <summary>The widget's image, fitted and centred in the frame.</summary>
        public void Image()
        {
            // Written as !(x > 0) so NaN sizes also stop here.
            if (!(frame.ImageWidth > 0) || !(frame.ImageHeight > 0)) return;
            // The fit keeps the aspect ratio: a 400×200 image in a 100×100 frame scales by 0.25 to
            // 100×50 and is placed 25 units down.
            var visualScale = Math.Min(W / frame.ImageWidth, H / frame.ImageHeight);
            var width = frame.ImageWidth * visualScale;
            var height = frame.ImageHeight * visualScale;
            // Opacity is clamped into 0..1.
            Add("image", "#FFFFFF", (W - width) / 2, (H - height) / 2,
                width, height, Math.Clamp(frame.ImageOpacity, 0, 1));
        }
    }
}
