/*
 * Converts a WidgetFrame into a Scene whose mark list is filled in drawing order. An invalid size
 * yields no marks. The "Altimeter" kind draws a vertical fill track with six labelled ticks and a
 * caption. Any other kind draws a circular dial, which needs Max above zero. The local helpers
 * share the mark list, the frame color and the centre cx/cy; Pt reads cx/cy, so it is only usable
 * after the dial path sets them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalneTro.Rendering;

/// <summary>
/// Projects widget state into marks (tick count, segment angles, sizing, fonts).
/// Pure: no clock, no platform.
/// </summary>
public static class WidgetScene
{
    public static Scene Build(WidgetFrame f)
    {
        var scene = new Scene(f.Width, f.Height, new List<Mark>());
        // NaN, infinite, zero or negative sizes return the Scene with its dimensions but an empty
        // mark list.
        if (!double.IsFinite(f.Width) || !double.IsFinite(f.Height) || f.Width <= 0 || f.Height <= 0)
        {
            return scene;
        }

        var marks = scene.Marks;
        string color = f.Color;
        double cx = 0, cy = 0;

        void Rr(string op, string c, params double[] p)
            => marks.Add(new Mark(op, p, c));
        // Each text is emitted twice: a translucent dark shadow offset by 1.2 in x and y, then the
        // real text in the frame color. The third parameter carries the weight, 600 for bold and
        // 400 otherwise.
        void Txt(string text, double x, double y, double size, string align = "left",
            bool bold = false)
        {
            int weight = bold ? 600 : 400;
            marks.Add(new Mark("text", new[] { x + 1.2, y + 1.2, weight },
                "#00000078", text, size, align));
            marks.Add(new Mark("text", new[] { x, y, weight }, color, text, size, align));
        }
        (double X, double Y) Pt(double r, double a)
            => (cx + r * Math.Cos(a * Math.PI / 180), cy + r * Math.Sin(a * Math.PI / 180));

        if (f.Kind == "Altimeter")
        {
            bool flat = f.Style == "Flat", glass = f.Style == "Glass";
            double trackW = f.Style == "Modern" ? f.AltimeterTrackWidth : 18;
            double trackX = f.Width - 14 - trackW;
            int topPad = flat ? 30 : 36;
            // The floor of 1 keeps the track height positive; a Flat frame 40 high gives 40-30-14
            // = -4, which becomes 1.
            double trackH = Math.Max(1, f.Height - topPad - 14);

            double? av = f.Value;
            // A null value reads as Min, so the fill is 0. The span is divided by at least 1, and
            // the result is clamped to 0..1. With Min 0, Max 1000 and Value 250, the fill is 0.25.
            double fill = Math.Clamp(((av ?? f.Min) - f.Min) / Math.Max(1, f.Max - f.Min), 0, 1);
            // Y grows downward, so a full fill reaches topPad and an empty one sits at the track
            // bottom.
            double fillY = topPad + trackH - fill * trackH;

            Rr("roundStroke", glass ? "#ffffff40" : "#4a5160", trackX, topPad, trackW, trackH, 0, 1);
            if (fill > 0)
            {
                marks.Add(new Mark("round", new[] { trackX, fillY, trackW, fill * trackH, 0 },
                    flat ? "#2196f3" : glass ? "#aeefff80" : "#0288d1",
                    Gradient: flat ? null : (glass ? "#ffffff40" : "#4fc3f7")));
            }
            // The highlight is inset by 2 at each end, so it is drawn only when the fill is tall
            // enough to leave it a positive height.
            if (!flat && fill * trackH > 4)
            {
                Rr("rect", glass ? "#ffffff50" : "#ffffff40", trackX + 2, fillY + 2, 3, fill * trackH - 4);
            }
            if (!flat)
            {
                Rr("circle", color, trackX - 10, fillY, 4);
                Rr("circleStroke", glass ? "#ffffffff" : color, trackX - 10, fillY, 4, 2);
            }
            // Six major ticks run bottom to top at fifths of the range; Min 0 and Max 1000 label
            // 0, 200, …, 1000.
            for (int i = 0; i <= 5; i++)
            {
                double ly = topPad + trackH - i * trackH / 5;
                var labelColor = flat ? color : (glass ? "#ffffff60" : "#ffffff80");
                Rr("line", labelColor, trackX - 16, ly, trackX - 4, ly, 1);
                Txt($"{Num(f.Min + (f.Max - f.Min) * i / 5)}", trackX - 16, ly, 11, align: "rightCenter");
                // Between majors, Flat draws three minor ticks (quarters) and other styles draw
                // one (the half).
                int sub = flat ? 4 : 2;
                if (i < 5)
                {
                    for (int k = 1; k < sub; k++)
                    {
                        double ty = topPad + trackH - (i + (double)k / sub) * trackH / 5;
                        Rr("line", labelColor, trackX - (flat ? 12 : 10), ty, trackX - 4, ty, 1);
                    }
                }
            }
            // A null value shows a dash in place of the number.
            Txt($"{(av.HasValue ? Num(av.Value) : "—")} {f.Units}",
                f.Width / 2 + 6, 0, 16, align: "centerTop", bold: true);
            return scene;
        }

        // The dial divides by Max, so a non-positive Max returns no marks.
        if (f.Max <= 0) return scene;

        // Sizes scale from a 200-pixel reference; a 300×200 frame gives unit 1.
        double unit = Math.Min(f.Width, f.Height) / 200;
        cx = f.Width / 2; cy = f.Height / 2;
        bool flatStyle = f.Style == "Flat";
        double outerR = Math.Min(f.Width, f.Height) / 2 - (flatStyle ? 8 : 10) * unit;
        double arcR = outerR * (flatStyle ? 0.92 : 0.82);
        double tickInner = outerR * (flatStyle ? 0.86 : 0.88);
        double labelR = outerR * (flatStyle ? 0.7 : 0.62);

        double? v = f.Value;
        // The needle fraction is Value/Max, ignoring Min, with null read as 0. Value 50 with Max
        // 100 gives 0.5, so ptr = 100 + 0.5·260 = 230.
        double norm = Math.Clamp((v ?? 0) / f.Max, 0, 1);
        double ptr = f.StartAngle + norm * f.SweepAngle + (flatStyle ? f.TickOffset : 0);

        if (flatStyle)
        {
            const int segments = 48;
            for (int i = 0; i < segments; i++)
            {
                // Each of the 48 slots draws only 72% of its width, leaving gaps. A segment is lit
                // blue when its end does not pass ptr, which includes TickOffset.
                double sa = f.StartAngle + i * f.SweepAngle / segments;
                double ss = f.SweepAngle / segments * 0.72;
                marks.Add(new Mark("arc", new[] { cx, cy, arcR, sa, ss, 6 * unit },
                    sa + ss <= ptr ? "#1e90ff" : "#ffffff5a"));
            }
            var (pipX, pipY) = Pt(arcR, ptr);
            Rr("circle", color, pipX, pipY, 5 * unit);
            Rr("circleStroke", color, pipX, pipY, 5 * unit, 2 * unit);
        }
        else
        {
            marks.Add(new Mark("arc", new[] { cx, cy, arcR, f.StartAngle, f.SweepAngle, 12 * unit },
                "#ffffff5a", Gradient: "#ffffff28"));
            marks.Add(new Mark("arc", new[] { cx, cy, arcR, f.StartAngle, norm * f.SweepAngle, 12 * unit },
                "#50a0ffdc"));
        }

        // The label step is Max/5 (Flat) or Max/4, rounded. Max 130 gives a step of 32 (32.5
        // rounds to even), so labels are 0 through 128, and 160 breaks the loop. Max 2 with Flat
        // rounds to 0 and falls back to Max.
        double step = Math.Round(f.Max / (flatStyle ? 5.0 : 4));
        if (step <= 0) step = f.Max;
        for (int i = 0; i <= 6; i++)
        {
            double value = i * step;
            if (value > f.Max + 1e-4) break;
            double tickAngle = f.StartAngle + value / f.Max * f.SweepAngle + (flatStyle ? f.TickOffset : 0);
            var (ix, iy) = Pt(tickInner, tickAngle);
            var (ox, oy) = Pt(tickInner - 3 * unit, tickAngle);
            Rr("line", color, ox, oy, ix, iy, 2 * unit);
            // Labels take LabelOffset while ticks take TickOffset, so the two can be shifted
            // independently.
            var (lx, ly) = Pt(labelR, f.StartAngle + value / f.Max * f.SweepAngle
                + (flatStyle ? f.LabelOffset : 0));
            Txt($"{Num(value)}", lx, ly, 12 * unit, align: "center", bold: true);
        }

        string speed = v.HasValue ? Num(v.Value) : "—";
        if (flatStyle)
        {
            // The needle tip lies pinR along the pointer; the base corners sit 0.3·pinR behind the
            // centre and 0.18·pinR to either side.
            double pinR = outerR * 0.36;
            double rad = ptr * Math.PI / 180;
            double dx = Math.Cos(rad), dy = Math.Sin(rad);
            Rr("triangle", "#dc143c",
                cx + dx * pinR, cy + dy * pinR,
                cx - dx * pinR * 0.3 + dy * pinR * 0.18, cy - dy * pinR * 0.3 - dx * pinR * 0.18,
                cx - dx * pinR * 0.3 - dy * pinR * 0.18, cy - dy * pinR * 0.3 + dx * pinR * 0.18,
                1.5 * unit);
            // The Flat readout is placed below and to the right of the centre, with the units 48
            // units under the value.
            double rx = cx + outerR * 0.25, ry = cy + outerR * 0.15;
            Txt(speed, rx, ry, 40 * unit, align: "leftTop", bold: true);
            Txt(f.Units, rx, ry + 48 * unit, 14 * unit, align: "leftTop", bold: true);
        }
        else
        {
            Txt(speed, cx, cy - 8 * unit, 48 * unit, align: "center", bold: true);
            Txt(f.Units, cx, cy + 18 * unit, 18 * unit, align: "centerTop", bold: true);
        }

        return scene;
    }

    /// <summary>Rounds half-to-even and formats with the invariant culture.</summary>
    internal static string Num(double n) => Math.Round(n).ToString("0", CultureInfo.InvariantCulture);
}
