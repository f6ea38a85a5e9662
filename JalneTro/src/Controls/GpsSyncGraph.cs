/*
 * Draws a chart of (time, difference) samples as a line over a filled area on a dark grid, plus a
 * vertical cursor at CursorSeconds, and turns left-button presses and drags into Scrubbed events
 * carrying a time in seconds. Render maps time to X through Duration and maps difference to Y
 * against the largest finite difference, keeping 8 px margins at the top and bottom. A press
 * captures the pointer, so later moves keep raising Scrubbed until release, even outside the
 * control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace JalneTro.Controls;

public sealed class GpsSyncGraph : Control
{
    public IReadOnlyList<(double Time, double Difference)> Samples { get; set; } = Array.Empty<(double, double)>();
    public double Duration { get; set; } = 1;
    public double CursorSeconds { get; set; }
    public event Action<double>? Scrubbed;

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var w = Bounds.Width; var h = Bounds.Height;
        // The plot reserves 8 px above and below, so a height of 16 or less leaves no room to
        // draw.
        if (w <= 0 || h <= 16 || Samples.Count == 0) return;
        context.FillRectangle(new SolidColorBrush(Color.Parse("#101E2C")), new Rect(Bounds.Size));
        var grid = new Pen(new SolidColorBrush(Color.Parse("#24374B")));
        for (var i = 1; i < 4; i++) context.DrawLine(grid, new Point(0, h * i / 4), new Point(w, h * i / 4));
        for (var i = 1; i < 6; i++) context.DrawLine(grid, new Point(w * i / 6, 0), new Point(w * i / 6, h));
        // The scale starts at 1 so tiny differences are not stretched to full height, skips
        // non-finite values and adds 15% headroom: a peak of 4 gives max 4.6.
        var max = 1.0;
        foreach (var sample in Samples) if (double.IsFinite(sample.Difference)) max = Math.Max(max, sample.Difference);
        max *= 1.15;
        var geometry = new StreamGeometry();
        var fill = new StreamGeometry();
        using (var line = geometry.Open())
        using (var area = fill.Open())
        {
            // Thins the samples to about one per pixel column: 3000 samples at width 500 give
            // stride 6, while fewer samples than pixels give stride 1.
            var stride = Math.Max(1, Samples.Count / Math.Max(1, (int)w));
            var started = false;
            var lastX = 0.0;
            for (var i = 0; i < Samples.Count; i += stride)
            {
                var (time, difference) = Samples[i];
                if (!double.IsFinite(difference)) continue;
                // Duration below 1 counts as 1. Difference 0 lands at h-8 and difference equal to
                // max at y 8; with h=116 and half of max, y = 116-8-50 = 58.
                var p = new Point(Math.Clamp(time / Math.Max(1, Duration), 0, 1) * w, h - 8 - Math.Clamp(difference / max, 0, 1) * (h - 16));
                if (!started)
                {
                    line.BeginFigure(p, false);
                    // The fill figure starts on the bottom edge under the first point, so the area
                    // closes down to the baseline.
                    area.BeginFigure(new Point(p.X, h), true);
                    area.LineTo(p);
                    started = true;
                }
                else
                {
                    line.LineTo(p);
                    area.LineTo(p);
                }
                lastX = p.X;
            }
            if (started)
            {
                line.EndFigure(false);
                // Drops the fill from the last drawn point straight to the bottom edge before
                // closing the figure.
                area.LineTo(new Point(lastX, h));
                area.EndFigure(true);
            }
        }
        context.DrawGeometry(new SolidColorBrush(Color.Parse("#183F55")), null, fill);
        context.DrawGeometry(null, new Pen(new SolidColorBrush(Color.Parse("#62C4F2")), 2), geometry);
        // Uses the same time-to-X mapping as the samples, so the cursor lines up with the curve.
        var cursorX = Math.Clamp(CursorSeconds / Math.Max(1, Duration), 0, 1) * w;
        // A 10 px band centred on the cursor, with its left edge held at 0.
        context.FillRectangle(new SolidColorBrush(Color.Parse("#263F4E")), new Rect(Math.Max(0, cursorX - 5), 0, Math.Min(10, w), h));
        var cursorBrush = new SolidColorBrush(Color.Parse("#92E7CE"));
        context.DrawLine(new Pen(cursorBrush, 2), new Point(cursorX, 0), new Point(cursorX, h));
        context.DrawEllipse(cursorBrush, null, new Point(cursorX, 5), 4, 4);
    }

    private void Scrub(PointerEventArgs e)
    {
        // Inverts the X mapping: with width 600, x 150 and Duration 120, this raises 30 s. The
        // fraction is clamped, but Duration is used as is here.
        Scrubbed?.Invoke(Math.Clamp(e.GetPosition(this).X / Math.Max(1, Bounds.Width), 0, 1) * Duration);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Capture routes later moves to this control, which is what OnPointerMoved tests for.
        e.Pointer.Capture(this);
        Scrub(e);
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Scrubs only while this control holds the capture, which means after a left press on it.
        if (ReferenceEquals(e.Pointer.Captured, this)) Scrub(e);
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (ReferenceEquals(e.Pointer.Captured, this)) e.Pointer.Capture(null);
    }
}
