/*
 * Previews how a bitmap, cropped by fractional insets and turned by a quarter-turn rotation, sits
 * inside a box on a target canvas of fixed pixel size. The box's offset, scale, angle, fill mode
 * and mirroring come from Framing, whose setter repaints and raises TransformChanged. A
 * left-button press records the starting Framing and picks rotate, resize or move from where it
 * lands. Each later move replaces Framing with a copy of that start, adjusted by how far the
 * pointer has travelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Alvilix.ME.Common;
using System;
using System.Linq;

namespace JalneTro.Controls;

/// <summary>Combined transform preview: drag the box to position, corners to scale, handle to rotate.</summary>
public sealed class VideoTransformPreview : Control
{
    private static readonly Pen Outline = new(Brushes.CornflowerBlue, 1.5);
    /// <summary>
    /// Owned by the control; SetFrame and ClearFrame dispose the previous bitmap.
    /// </summary>
    private WriteableBitmap? image;
    private PixelSize canvas;
    private Thickness insets;
    private int rotation;
    /// <summary>
    /// Setting it raises TransformChanged on every drag step, not only on release.
    /// </summary>
    internal VideoFraming Framing
    {
        get => framing;
        set
        {
            framing = value;
            InvalidateVisual();
            TransformChanged?.Invoke();
        }
    }

    private VideoFraming framing = VideoFraming.Default;
    /// <summary>
    /// Framing at press time; each move derives from it rather than from the previous move.
    /// </summary>
    private VideoFraming initial = VideoFraming.Default;
    private IPointer? pointer;
    private Point start;
    /// <summary>
    /// Box center at press time, the pivot for resize and rotate.
    /// </summary>
    private Point center;
    private DragMode mode;

    internal event Action? TransformChanged;

    internal void SetFrame(WriteableBitmap bitmap, PixelSize size, Thickness crop, int degrees)
    {
        image?.Dispose();
        image = bitmap;
        canvas = size;
        insets = crop;
        rotation = degrees;
        InvalidateVisual();
    }

    internal void ClearFrame()
    {
        pointer?.Capture(null);
        image?.Dispose();
        image = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (image is null)
        {
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            return;
        }

        var frame = GetCanvas();
        if (frame.Width <= 0 || frame.Height <= 0) return;
        var box = GetBox(frame);
        var flipX = Framing.FlipHorizontal ? -1 : 1;
        var flipY = Framing.FlipVertical ? -1 : 1;
        var quarter = rotation is 90 or 270;
        // Oriented size swaps width and height on quarter turns, and the source size keeps only
        // the cropped part.
        var orientedWidth = quarter ? image.Size.Height : image.Size.Width;
        var orientedHeight = quarter ? image.Size.Width : image.Size.Height;
        var sourceWidth = orientedWidth *
            (1 - insets.Left - insets.Right);
        var sourceHeight = orientedHeight *
            (1 - insets.Top - insets.Bottom);
        // Fill covers the box, fit lies inside it. Example: a 200×100 box and a 400×400 source
        // give 0.5 (200×200, overflowing) for fill and 0.25 (100×100) for fit.
        var scale = Framing.Fill ? Math.Max(box.Width / sourceWidth, box.Height / sourceHeight) :
            Math.Min(box.Width / sourceWidth, box.Height / sourceHeight);
        var media = new Rect(
            box.Center.X - sourceWidth * scale / 2,
            box.Center.Y - sourceHeight * scale / 2,
            sourceWidth * scale, sourceHeight * scale);
        // The whole oriented image, placed so its cropped region lands exactly on media by
        // shifting back the scaled left and top insets.
        var fullCanvas = new Rect(
            media.X - orientedWidth * scale * insets.Left,
            media.Y - orientedHeight * scale * insets.Top,
            orientedWidth * scale, orientedHeight * scale);
        // Unrotated draw size, which the orientation matrix turns back into fullCanvas's shape.
        var midpointWidth = quarter ? fullCanvas.Height : fullCanvas.Width;
        var midpointHeight = quarter ? fullCanvas.Width : fullCanvas.Height;
        // Mirroring here comes from Framing, not from SetFrame.
        var orientation = Matrix.CreateRotation(rotation * Math.PI / 180) * Matrix.CreateScale(flipX, flipY);
        var around = Matrix.CreateRotation(Framing.Angle * Math.PI / 180);

        context.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        // Everything is clipped to the canvas and turned by the framing angle around the box
        // center; the inner clip shows only the cropped media inside the box, leaving black where
        // fit mode leaves gaps.
        using (context.PushClip(frame))
        using (context.PushTransform(Around(around, box.Center)))
        {
            context.FillRectangle(Brushes.Black, box);
            using (context.PushClip(box.Intersect(media)))
            using (context.PushTransform(Around(orientation, fullCanvas.Center)))
                context.DrawImage(image, new Rect(
                    fullCanvas.Center.X - midpointWidth / 2, fullCanvas.Center.Y - midpointHeight / 2,
                    midpointWidth, midpointHeight));
        }

        // Outline and handles are drawn after the canvas clip ends, so they stay visible past the
        // canvas edge while still turning with the box.
        using var boxState = context.PushTransform(Around(around, box.Center));
        context.DrawRectangle(null, Outline, box);
        foreach (var corner in Corners(box))
            context.DrawRectangle(Brushes.White, Outline,
                new Rect(corner.X - 4, corner.Y - 4, 8, 8));
        context.DrawEllipse(Brushes.White, Outline, RotationHandle(box), 9, 9);
        var handle = RotationHandle(box);
        context.DrawEllipse(null, Outline, handle, 4, 4);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (image is null || pointer is not null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var frame = GetCanvas();
        var box = GetBox(frame);
        start = e.GetPosition(this);
        center = box.Center;
        initial = Framing;
        // Undoes the box rotation around its center so hit tests can use the unrotated box,
        // corners and handle.
        var local = start * Around(Matrix.CreateRotation(-initial.Angle * Math.PI / 180), center);
        // Priority is handle, then corners, then anywhere in the box or canvas; presses elsewhere
        // start nothing.
        if (Distance(local, RotationHandle(box)) <= 12) mode = DragMode.Rotate;
        else if (Corners(box).Any(corner => Distance(local, corner) <= 12)) mode = DragMode.Resize;
        else if (box.Contains(local) || frame.Contains(start)) mode = DragMode.Move;
        else return;
        pointer = e.Pointer;
        pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (pointer != e.Pointer) return;
        var point = e.GetPosition(this);
        var change = point - start;
        // A move shifts X and Y by the pointer offset as a fraction of canvas size, clamped to
        // −1..1: dragging 100 pixels across a 400-wide canvas adds 0.25.
        var frame = GetCanvas();
        // Resize multiplies the scale by current over starting distance from the center, clamped
        // to 0.25–2, with Max(1, …) avoiding division by a press at the center. Example: scale 1,
        // pressed 50 pixels out, now 75 gives 1.5.
        if (mode == DragMode.Resize)
            Framing = initial with { Scale = Math.Clamp(initial.Scale * Distance(point, center) / Math.Max(1, Distance(start, center)), 0.25, 2) };
        else if (mode == DragMode.Rotate)
        {
            var delta = initial.Angle + (Math.Atan2(point.Y - center.Y, point.X - center.X) - Math.Atan2(start.Y - center.Y, start.X - center.X)) * 180 / Math.PI;
            // Wraps to −180..180: 200 becomes (740 % 360) − 180 = −160.
            delta = (delta + 540) % 360 - 180;
            var snap = Math.Round(delta / 15) * 15;
            // Snaps to 15° steps with Shift or within 2° of one, otherwise whole degrees: 44.2
            // gives 45, 40 stays 40.
            Framing = initial with { Angle = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || Math.Abs(snap - delta) < 2 ? snap : Math.Round(delta) };
        }
        else if (frame.Width > 0 && frame.Height > 0)
            Framing = initial with
            {
                X = Math.Clamp(initial.X + change.X / frame.Width, -1, 1),
                Y = Math.Clamp(initial.Y + change.Y / frame.Height, -1, 1)
            };
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (pointer != e.Pointer) return;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Clearing the pointer lets a new press start a drag.
        if (pointer == e.Pointer) pointer = null;
    }

    private Rect GetCanvas()
    {
        // 12-pixel margin each side; Max(0, …) keeps the size non-negative when the bounds are
        // smaller than the margin.
        var scale = Math.Max(0, Math.Min((Bounds.Width - 24) / canvas.Width, (Bounds.Height - 24) / canvas.Height));
        var size = new Size(canvas.Width * scale, canvas.Height * scale);
        return new Rect(new Point((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2), size);
    }

    /// <summary>
    /// The box is centered in the canvas at Framing.Scale of its size, then offset by X and Y in
    /// canvas fractions. Example: Scale 0.5 and X 0 on a 400-wide canvas put the left edge 100
    /// pixels in.
    /// </summary>
    private Rect GetBox(Rect frame) => new(
        frame.X + frame.Width * ((1 - Framing.Scale) / 2 + Framing.X),
        frame.Y + frame.Height * ((1 - Framing.Scale) / 2 + Framing.Y),
        frame.Width * Framing.Scale,
        frame.Height * Framing.Scale);

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static Point[] Corners(Rect box) => [box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight];

    private static Point RotationHandle(Rect box) => new(box.Center.X, box.Bottom - 15);

    /// <summary>
    /// Moves the pivot to the origin, applies the transform and moves back, so the transform acts
    /// around center.
    /// </summary>
    private static Matrix Around(Matrix transform, Point center) => Matrix.CreateTranslation(-center.X, -center.Y) * transform * Matrix.CreateTranslation(center.X, center.Y);

    private enum DragMode { Move, Resize, Rotate }
}
