/*
 * Shows a bitmap fitted inside the control with a 12-pixel margin, turned by a quarter-turn
 * rotation and optional mirroring, and lets the user edit a crop stored as fractional insets of
 * the oriented image. ShowFrame sets bitmap, orientation and crop together, while ReplaceFrame
 * swaps only the bitmap. A left-button press picks which edges to move from where it lands, and
 * each later pointer move recomputes the crop from the crop saved at the press. Arrow keys nudge
 * the crop using the edges from the last press, and every crop change goes through Crop, which
 * repaints.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace JalneTro.Controls;

/// <summary>Displays a source and lets the user choose its crop edges.</summary>
public sealed class SourceCropEditor : Control
{
    private static readonly IBrush Surface = new SolidColorBrush(Color.Parse("#17212B"));
    private static readonly IBrush Mask = new SolidColorBrush(Color.Parse("#99000000"));
    private static readonly Pen Outline = new(Brushes.White, 1);
    private static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);
    private static readonly Cursor HorizontalCursor = new(StandardCursorType.SizeWestEast);
    private static readonly Cursor VerticalCursor = new(StandardCursorType.SizeNorthSouth);
    private static readonly Cursor DiagonalDownCursor = new(StandardCursorType.TopLeftCorner);
    private static readonly Cursor DiagonalUpCursor = new(StandardCursorType.TopRightCorner);
    /// <summary>
    /// Owned by the control: replacing or clearing it disposes the previous bitmap.
    /// </summary>
    private WriteableBitmap? frame;
    private Matrix frameOrientation;
    /// <summary>
    /// True for 90 or 270 degrees, where the displayed width and height are the bitmap's height and
    /// width.
    /// </summary>
    private bool quarterTurn;

    /// <summary>
    /// Left, top, right and bottom insets as fractions of the oriented image size, so 0.1 on Left
    /// hides the leftmost tenth.
    /// </summary>
    private Thickness crop;

    internal Thickness Crop
    {
        get => crop;
        set
        {
            crop = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Crop and pointer position at press time; each move recomputes from these rather than from
    /// the previous move.
    /// </summary>
    private Thickness dragStart;
    private Point pointerStart;
    private IPointer? dragPointer;
    /// <summary>
    /// -1 for left or top, 1 for right or bottom, 0 for neither; both zero means the whole
    /// selection moves. They stay set after release, so arrow keys act on the last grabbed edges.
    /// </summary>
    private int horizontalEdge;
    private int verticalEdge;

    internal void ShowFrame(WriteableBitmap image, Thickness insets, int rotation, bool flipX, bool flipY)
    {
        ReplaceFrame(image);
        quarterTurn = rotation is 90 or 270;
        // Rotation combined with mirroring; Render applies it around the image center.
        frameOrientation = Matrix.CreateRotation(rotation * Math.PI / 180) *
            Matrix.CreateScale(flipX ? -1 : 1, flipY ? -1 : 1);
        Crop = insets;
    }

    internal void ReplaceFrame(WriteableBitmap image)
    {
        frame?.Dispose();
        // Orientation and crop stay as they were.
        frame = image;
        InvalidateVisual();
    }

    internal void ClearFrame()
    {
        // Releasing capture ends any drag, and zeroing the edges makes later arrow keys move the
        // whole selection.
        dragPointer?.Capture(null);
        horizontalEdge = 0;
        verticalEdge = 0;
        Cursor = null;
        frame?.Dispose();
        frame = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(frame is null ? Brushes.Transparent : Surface, new Rect(Bounds.Size));
        if (frame is null || GetImageRect() is not { } image) return;

        // The bitmap is drawn at its unrotated size centered on the image rect, then moved to the
        // origin, oriented and moved back, so after a quarter turn its swapped sides exactly fill
        // the image rect.
        var center = image.Center;
        var displayWidth = quarterTurn ? image.Height : image.Width;
        var displayHeight = quarterTurn ? image.Width : image.Height;
        using (context.PushTransform(Matrix.CreateTranslation(-center.X, -center.Y) * frameOrientation *
            Matrix.CreateTranslation(center.X, center.Y)))
            context.DrawImage(frame, new Rect(
                center.X - displayWidth / 2, center.Y - displayHeight / 2, displayWidth, displayHeight));
        var selection = GetSelection(image);

        // Top and bottom strips span the full image width, left and right strips only the
        // selection's height, so no area is darkened twice.
        context.FillRectangle(Mask, new Rect(image.X, image.Y, image.Width, selection.Y - image.Y));
        context.FillRectangle(Mask, new Rect(image.X, selection.Bottom, image.Width, image.Bottom - selection.Bottom));
        context.FillRectangle(Mask, new Rect(image.X, selection.Y, selection.X - image.X, selection.Height));
        context.FillRectangle(Mask, new Rect(selection.Right, selection.Y, image.Right - selection.Right, selection.Height));
        context.DrawRectangle(null, Outline, selection);

        // Edge bars are 24 pixels long but shrink to half the selection side on small crops so
        // each stays within its edge.
        var horizontalLength = Math.Min(24, selection.Width / 2);
        var verticalLength = Math.Min(24, selection.Height / 2);
        foreach (var y in new[] { selection.Top, selection.Bottom })
        {
            context.DrawEllipse(Brushes.White, null, new Point(selection.Left, y), 3.5, 3.5);
            context.DrawEllipse(Brushes.White, null, new Point(selection.Right, y), 3.5, 3.5);
            context.DrawRectangle(Brushes.White, null,
                new Rect(selection.Center.X - horizontalLength / 2, y - 2, horizontalLength, 4), 2, 2);
        }

        foreach (var x in new[] { selection.Left, selection.Right })
            context.DrawRectangle(Brushes.White, null,
                new Rect(x - 2, selection.Center.Y - verticalLength / 2, 4, verticalLength), 2, 2);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Ignores presses while another pointer drags, non-left buttons, or when there is no image
        // rect.
        if (dragPointer is not null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed ||
            GetImageRect() is not { } image) return;
        var point = e.GetPosition(this);
        var selection = GetSelection(image);
        // Presses up to 7 pixels outside the selection still grab it.
        if (!selection.Inflate(7).Contains(point)) return;

        (horizontalEdge, verticalEdge) = HitEdges(selection, point);
        pointerStart = point;
        dragStart = Crop;
        dragPointer = e.Pointer;
        // Focus lets arrow keys reach OnKeyDown; capture keeps moves arriving after the pointer
        // leaves the control.
        Focus();
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (GetImageRect() is not { } image) return;
        var point = e.GetPosition(this);

        if (dragPointer == e.Pointer)
        {
            var change = point - pointerStart;
            // Pixel offset from the press becomes a fraction of the image size: dragging 40 pixels
            // right on a 400-pixel-wide image adds 0.1.
            Adjust(dragStart, change.X / image.Width, change.Y / image.Height);
            e.Handled = true;
            return;
        }

        // Without a drag only the cursor changes, hinting what a press here would grab.
        var selection = GetSelection(image);
        var (horizontal, vertical) = HitEdges(selection, point);
        // Equal nonzero signs mean top-left or bottom-right and take the down-diagonal cursor;
        // mixed signs take the up-diagonal one.
        Cursor = !selection.Inflate(7).Contains(point) ? null :
            horizontal == 0 ? (vertical == 0 ? MoveCursor : VerticalCursor) :
            vertical == 0 ? HorizontalCursor :
            horizontal == vertical ? DiagonalDownCursor : DiagonalUpCursor;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (dragPointer == e.Pointer)
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Runs both after release and when capture is taken away, ending the drag either way.
        if (dragPointer == e.Pointer) dragPointer = null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Each arrow step is 1% of the image size; other keys fall through unhandled.
        var (horizontal, vertical) = e.Key switch
        {
            Key.Left => (-0.01, 0.0),
            Key.Right => (0.01, 0.0),
            Key.Up => (0.0, -0.01),
            Key.Down => (0.0, 0.01),
            _ => (0.0, 0.0)
        };
        if (frame is null || dragPointer is not null || horizontal == 0 && vertical == 0) return;
        Adjust(Crop, horizontal, vertical);
        e.Handled = true;
    }

    private Rect? GetImageRect()
    {
        // Null until both bounds exceed the 24-pixel total margin, which keeps the scale positive.
        if (frame is null || Bounds.Width <= 24 || Bounds.Height <= 24) return null;
        var imageWidth = quarterTurn ? frame.PixelSize.Height : frame.PixelSize.Width;
        var imageHeight = quarterTurn ? frame.PixelSize.Width : frame.PixelSize.Height;
        // Fits the oriented size with 12 pixels each side and centers it. Example: 424×324 bounds
        // and a 1920×1080 frame give scale min(400/1920, 300/1080) ≈ 0.208, a 400×225 rect at (12,
        // 49.5).
        var scale = Math.Min((Bounds.Width - 24) / imageWidth, (Bounds.Height - 24) / imageHeight);
        return new Rect(
            (Bounds.Width - imageWidth * scale) / 2,
            (Bounds.Height - imageHeight * scale) / 2,
            imageWidth * scale,
            imageHeight * scale);
    }

    private Rect GetSelection(Rect image) => new(image.X + crop.Left * image.Width,
        image.Y + crop.Top * image.Height,
        image.Width * (1 - crop.Left - crop.Right),
        image.Height * (1 - crop.Top - crop.Bottom));

    /// <summary>
    /// Left and top are tested first; the tolerance is 7 pixels but at most a third of the side, so
    /// on narrow selections the middle third still reads as 0 and moves the whole box.
    /// </summary>
    private static (int Horizontal, int Vertical) HitEdges(Rect selection, Point point)
    {
        var horizontal = Math.Abs(point.X - selection.Left) <= Math.Min(7, selection.Width / 3) ? -1 :
            Math.Abs(point.X - selection.Right) <= Math.Min(7, selection.Width / 3) ? 1 : 0;
        var vertical = Math.Abs(point.Y - selection.Top) <= Math.Min(7, selection.Height / 3) ? -1 :
            Math.Abs(point.Y - selection.Bottom) <= Math.Min(7, selection.Height / 3) ? 1 : 0;
        return (horizontal, vertical);
    }

    private void Adjust(Thickness start, double x, double y)
    {
        // For a move, each axis keeps its total inset, capped at 0.9, while the leading inset
        // slides between 0 and that total. Example: Left 0.1, Right 0.2 and x 0.3 give Left 0.3,
        // Right 0.
        if (horizontalEdge == 0 && verticalEdge == 0)
        {
            var horizontalInset = Math.Min(start.Left + start.Right, 0.9);
            var verticalInset = Math.Min(start.Top + start.Bottom, 0.9);
            var left = Math.Clamp(start.Left + x, 0, horizontalInset);
            var top = Math.Clamp(start.Top + y, 0, verticalInset);
            Crop = new Thickness(left, top, horizontalInset - left, verticalInset - top);
            return;
        }
        // Right and bottom subtract the offset because moving them right or down shrinks their
        // insets.
        Crop = new Thickness(
            horizontalEdge == -1 ? LimitEdge(start.Left + x, start.Right) : start.Left,
            verticalEdge == -1 ? LimitEdge(start.Top + y, start.Bottom) : start.Top,
            horizontalEdge == 1 ? LimitEdge(start.Right - x, start.Left) : start.Right,
            verticalEdge == 1 ? LimitEdge(start.Bottom - y, start.Top) : start.Bottom);
    }

    /// <summary>
    /// The upper bound is 0.9 minus the opposite inset, floored at 0. Example: opposite 0.3 caps
    /// the inset at 0.6, so at least a tenth of that axis stays selected.
    /// </summary>
    private static double LimitEdge(double inset, double opposite) => Math.Clamp(inset, 0, Math.Max(0, 0.9 - opposite));
}
