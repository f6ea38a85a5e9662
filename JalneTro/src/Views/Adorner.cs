/*
 * Shows selection chrome for one overlay control on a canvas: eight resize thumbs, a full-size
 * drag thumb, a rotate handle and a horizontal rotation guide, all placed on the template's
 * canvas. The Canvas coordinates of the thumbs hold the layout. Drag handlers shift thumb
 * coordinates, GetRect rebuilds the bounding rect from the four corners, and UpdateDrag and
 * UpdateControl copy that rect onto the drag thumb, the rotate handle and the adorned control.
 * IsOutOfBounds checks moves and resizes against the letterboxed video picture. Rotation writes
 * the widget's config, the view and a RotateTransform shared by the template canvas.
 * UpdatePosition rebuilds the same layout from stored config through CalculateWidgetRect, and
 * everything depends on OnApplyTemplate having found the parts first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalneTro.Helpers;
using JalneTro.Rendering;
using Alvilix.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views;

public class Adorner : TemplatedControl
{
    /// <summary>
    /// The adorned overlay control. Handlers read it on every event, and a null value means there
    /// is no control to position or resize.
    /// </summary>
    public static readonly StyledProperty<Control?> ControlProperty = AvaloniaProperty.Register<Adorner, Control?>(nameof(Control));
    /// <summary>
    /// One-pixel pen that Render uses to draw the centre-alignment guides while a widget is being
    /// dragged.
    /// </summary>
    private static readonly Pen MoveGuidePen = new(new SolidColorBrush(Color.Parse("#7DE8FF"), 1), 1);
    public Control? Control { get => GetValue(ControlProperty); set => SetValue(ControlProperty, value); }

    private Canvas? _canvas;
    private Thumb? _drag;
    private Thumb? _top;
    private Thumb? _bottom;
    private Thumb? _left;
    private Thumb? _right;
    private Thumb? _topLeft;
    private Thumb? _topRight;
    private Thumb? _bottomLeft;
    private Thumb? _bottomRight;
    private Border? _rotate;
    private Border? _rotationGuide;
    /// <summary>
    /// Set during a drag of a WidgetView and cleared when the drag completes or capture is lost.
    /// Render draws guides only while it is true.
    /// </summary>
    private bool _showMoveGuides;
    private double _leftOffset;
    private double _topOffset;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // If the adorned element is not a Canvas, no parts are looked up and no events are wired,
        // so the adorner stays inert and the selection state is not applied to any part.
        if (GetValue(AdornerLayer.AdornedElementProperty) is not Canvas)
            return;

        _canvas = e.NameScope.Find<Canvas>("PART_Canvas");
        _drag = e.NameScope.Find<Thumb>("PART_Drag");
        _top = e.NameScope.Find<Thumb>("PART_Top");
        _bottom = e.NameScope.Find<Thumb>("PART_Bottom");
        _left = e.NameScope.Find<Thumb>("PART_Left");
        _right = e.NameScope.Find<Thumb>("PART_Right");
        _topLeft = e.NameScope.Find<Thumb>("PART_TopLeft");
        _topRight = e.NameScope.Find<Thumb>("PART_TopRight");
        _bottomLeft = e.NameScope.Find<Thumb>("PART_BottomLeft");
        _bottomRight = e.NameScope.Find<Thumb>("PART_BottomRight");
        _rotate = e.NameScope.Find<Border>("PART_Rotate");
        _rotationGuide = e.NameScope.Find<Border>("PART_RotationGuide");

        // The rotate handle is a Border rather than a Thumb, so the rotation gesture tracks
        // pointer capture itself across press, move, release and capture loss.
        if (_rotate != null)
        {
            _rotate.PointerPressed += OnRotatePressed;
            _rotate.PointerMoved += OnRotateMoved;
            _rotate.PointerReleased += OnRotateReleased;
            _rotate.PointerCaptureLost += OnRotationCaptureLost;
            _rotate.KeyDown += OnRotateKeyDown;
        }

        // Register drag delta event handlers
        if (_top != null) _top.DragDelta += OnDragDeltaTop;
        if (_bottom != null) _bottom.DragDelta += OnDragDeltaBottom;
        if (_left != null) _left.DragDelta += OnDragDeltaLeft;
        if (_right != null) _right.DragDelta += OnDragDeltaRight;
        if (_topLeft != null) _topLeft.DragDelta += OnDragDeltaTopLeft;
        if (_topRight != null) _topRight.DragDelta += OnDragDeltaTopRight;
        if (_bottomLeft != null) _bottomLeft.DragDelta += OnDragDeltaBottomLeft;
        if (_bottomRight != null) _bottomRight.DragDelta += OnDragDeltaBottomRight;

        if (_drag != null)
        {
            _drag.DragDelta += OnDragDeltaDrag;
            _drag.DragStarted += OnClicked;
            // Both completion and capture loss clear the guides, so they disappear however the
            // gesture ends.
            _drag.DragCompleted += (_, _) => ClearMoveGuides();
            _drag.PointerCaptureLost += (_, _) => ClearMoveGuides();
        }

        // The initial layout comes from the control's Canvas position and its Width and Height.
        // The same rect seeds the thumbs, the drag area, the rotation and the control.
        if (Control != null)
        {
            var left = Canvas.GetLeft(Control);
            var top = Canvas.GetTop(Control);
            _leftOffset = left;
            _topOffset = top;
            var rect = new Rect(left, top, Control.Width, Control.Height);
            UpdateThumbs(rect);
            UpdateDrag(rect);
            UpdateControl(Control, rect, false);

            // The template canvas is placed and sized to the starting rect, while the thumbs
            // inside it keep using the same rect coordinates.
            if (_canvas != null)
            {
                Canvas.SetLeft(_canvas, rect.Left);
                Canvas.SetTop(_canvas, rect.Top);

                _canvas.Width = rect.Width;
                _canvas.Height = rect.Height;
            }
        }

        // Selection can be set before the template exists, so the stored flag is reapplied once
        // the parts have been found.
        SetSelection(_isSelected);
    }

    /// <summary>
    /// Used as the template canvas's render transform and also to rotate drag vectors in
    /// OnDragDeltaDrag, so both always use the same angle.
    /// </summary>
    private readonly RotateTransform _selectionRotation = new();

    /// <summary>
    /// Builds a context menu with a single Delete entry. It also keeps the main view model's modal
    /// flag raised while the menu is open.
    /// </summary>
    public Adorner()
    {
        var menu = new ContextMenu();
        var delete = new MenuItem { Header = "Delete" };
        MainWindowViewModel? modalOwner = null;
        var wasModalOpen = false;

        menu.Items.Add(delete);
        ContextMenu = menu;
        menu.Opening += (_, args) =>
        {
            // The menu opens only when the control sits in a Panel, which is the same condition
            // the Delete handler needs to remove it.
            if (Control?.Parent is not Panel)
            {
                args.Cancel = true;
                return;
            }

            // The previous modal state is saved here and restored in Closed, so a modal that was
            // already open stays open after the menu closes.
            modalOwner = App.ViewModel;
            wasModalOpen = modalOwner?.IsModalOpen ?? false;
            if (modalOwner != null)
                modalOwner.IsModalOpen = true;
        };
        menu.Closed += (_, _) =>
        {
            if (modalOwner != null)
            {
                modalOwner.IsModalOpen = wasModalOpen;
                modalOwner = null;
            }
        };

        delete.Click += (_, _) =>
        {
            try
            {
                var control = Control;
                if (control?.Parent is not Panel panel)
                    return;

                // Widget configs with a TimelineId are removed from config only, and their control
                // stays in the panel. Any other control is also removed from the panel.
                var isOverlayNode = false;
                if (control is WidgetView view)
                {
                    var config = App.ViewModel?.WidgetConfigs;
                    // An ID outside the config list aborts before anything is removed. The finally
                    // block still closes the menu.
                    if (config == null || view.ID < 0 || view.ID >= config.Count)
                        return;

                    isOverlayNode = config[view.ID].TimelineId != null;
                    view.RemoveFromConfig();
                }

                if (!isOverlayNode)
                    panel.Children.Remove(control);
                (Parent as Panel)?.Children.Remove(this);
                (TopLevel.GetTopLevel(this) as MainWindow)?.SelectOverlay(null);
            }
            catch (Exception ex)
            {
                App.Log.Error("Could not delete the selected widget.", ex);
            }
            finally
            {
                // The menu is closed on success, early return or exception alike, which runs the
                // Closed handler that restores the modal flag.
                menu.Close();
            }
        };
    }

    /// <summary>
    /// Returns the axis-aligned bounds of the four corner thumbs' Canvas coordinates. For example,
    /// TL (10,20), TR (110,20), BL (10,70) and BR (110,70) give Rect(10,20,100,50). Taking min and
    /// max keeps the result valid even if corners cross.
    /// </summary>
    private Rect GetRect()
    {
        var pointTL = new Point(Canvas.GetLeft(_topLeft), Canvas.GetTop(_topLeft));
        var pointTR = new Point(Canvas.GetLeft(_topRight), Canvas.GetTop(_topRight));
        var pointBL = new Point(Canvas.GetLeft(_bottomLeft), Canvas.GetTop(_bottomLeft));
        var pointBR = new Point(Canvas.GetLeft(_bottomRight), Canvas.GetTop(_bottomRight));
        var minX = Math.Min(Math.Min(pointTL.X, pointTR.X), Math.Min(pointBL.X, pointBR.X));
        var minY = Math.Min(Math.Min(pointTL.Y, pointTR.Y), Math.Min(pointBL.Y, pointBR.Y));
        var maxX = Math.Max(Math.Max(pointTL.X, pointTR.X), Math.Max(pointBL.X, pointBR.X));
        var maxY = Math.Max(Math.Max(pointTL.Y, pointTR.Y), Math.Max(pointBL.Y, pointBR.Y));
        var width = Math.Abs(maxX - minX);
        var height = Math.Abs(maxY - minY);
        return new Rect(minX, minY, width, height);
    }

    /// <summary>
    /// Copies the rect onto the control's Canvas position and size. A WidgetView also gets SetCavas
    /// with the isResized flag, which is false from drag handlers and true from UpdatePosition.
    /// </summary>
    private void UpdateControl(Control control, Rect rect, bool isResized)
    {
        var view = control as WidgetView;

        Canvas.SetLeft(control, rect.Left);
        Canvas.SetTop(control, rect.Top);
        control.Width = rect.Width;
        control.Height = rect.Height;

        if (view == null)
            return;

        view.SetCavas(rect, isResized);
    }

    /// <summary>
    /// Each thumb's Canvas coordinate is set exactly to a corner or edge midpoint of the rect,
    /// which is what GetRect and the resize handlers read back.
    /// </summary>
    private void UpdateThumbs(Rect rect)
    {
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetTop(_top, rect.Top);

        Canvas.SetLeft(_bottom, rect.Center.X);
        Canvas.SetTop(_bottom, rect.Bottom);

        Canvas.SetLeft(_left, rect.Left);
        Canvas.SetTop(_left, rect.Center.Y);

        Canvas.SetLeft(_right, rect.Right);
        Canvas.SetTop(_right, rect.Center.Y);

        Canvas.SetLeft(_topLeft, rect.Left);
        Canvas.SetTop(_topLeft, rect.Top);

        Canvas.SetLeft(_topRight, rect.Right);
        Canvas.SetTop(_topRight, rect.Top);

        Canvas.SetLeft(_bottomLeft, rect.Left);
        Canvas.SetTop(_bottomLeft, rect.Bottom);

        Canvas.SetLeft(_bottomRight, rect.Right);
        Canvas.SetTop(_bottomRight, rect.Bottom);
    }

    /// <summary>
    /// Returns the pointer's angle in degrees around the rect centre, measured in this control's
    /// coordinates. Y grows downward, so a pointer straight below the centre gives Atan2(d, 0) =
    /// 90. If _canvas is null or translation fails, the untranslated centre is used.
    /// </summary>
    private double PointerAngle(PointerEventArgs e)
    {
        var center = _canvas?.TranslatePoint(GetRect().Center, this) ?? GetRect().Center;
        var delta = e.GetPosition(this) - center;
        return Math.Atan2(delta.Y, delta.X) * 180d / Math.PI;
    }

    /// <summary>
    /// State of the current rotation gesture: the capturing pointer, plus the pointer angle and
    /// config rotation when the press happened.
    /// </summary>
    private IPointer? _rotationPointer;
    private double _rotationStartPointerAngle;
    private double _rotationStartAngle;
    private void OnRotatePressed(object? sender, PointerPressedEventArgs e)
    {
        // A rotation starts only on a left-button press over a WidgetView that has a config at its
        // ID. ElementAtOrDefault yields null for an out-of-range ID.
        if (_rotate == null || !e.GetCurrentPoint(_rotate).Properties.IsLeftButtonPressed ||
            Control is not WidgetView view ||
            App.ViewModel?.WidgetConfigs.ElementAtOrDefault(view.ID) is not WidgetConfig config)
            return;

        // Focus lets the arrow keys reach OnRotateKeyDown after a click on the handle.
        _rotate.Focus();
        _rotationStartPointerAngle = PointerAngle(e);
        _rotationStartAngle = config.Rotation;
        _rotationPointer = e.Pointer;
        // Capturing the pointer keeps move events coming while the pointer travels outside the
        // small handle.
        e.Pointer.Capture(_rotate);
        e.Handled = true;
    }

    private void OnRotateMoved(object? sender, PointerEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _rotationPointer))
            return;

        // The new angle is the start rotation plus the pointer's swing. For example, a start of
        // 30° with the pointer moving from 0° to 45° gives 75°, which is then passed through
        // SnapToAxis and stored as an absolute value.
        var angle = _rotationStartAngle + PointerAngle(e) - _rotationStartPointerAngle;
        RotateOverlay(OverlayRotation.SnapToAxis(angle), absolute: true);
        e.Handled = true;
    }

    private void OnRotateReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _rotationPointer))
            return;

        // Releasing capture triggers OnRotationCaptureLost, which ends the gesture and saves.
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnRotationCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Ends a rotation however capture was lost: it clears the pointer so moves are ignored,
        // hides the guide and saves all widget configs.
        _rotationPointer = null;
        if (_rotationGuide != null)
            _rotationGuide.IsVisible = false;
        WidgetHelper.ConfigSave(App.ViewModel?.WidgetConfigs, true);
    }

    private void OnRotateKeyDown(object? sender, KeyEventArgs e)
    {
        // Left and Down rotate by −1 step, Right and Up by +1, and other keys are ignored. Shift
        // makes a step 15° instead of 1°.
        var direction = e.Key switch
        {
            Key.Left or Key.Down => -1,
            Key.Right or Key.Up => 1,
            _ => 0
        };
        if (direction == 0)
            return;

        RotateOverlay(direction * (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 15 : 1), absolute: false);
        WidgetHelper.ConfigSave(App.ViewModel?.WidgetConfigs, true);
        e.Handled = true;
    }

    private void RotateOverlay(double angle, bool absolute = false)
    {
        if (Control is not WidgetView view ||
            App.ViewModel?.WidgetConfigs.ElementAtOrDefault(view.ID) is not WidgetConfig config)
            return;

        // Relative steps are wrapped by IEEERemainder into −180..180. For example, 175 + 15 = 190
        // is stored as −170. Absolute angles from the pointer are stored unchanged.
        config.Rotation = absolute ? angle : Math.IEEERemainder(config.Rotation + angle, 360);
        // The animation is refreshed, then the view's rotation, then the selection chrome, all
        // from the newly stored value.
        view.widget?.RefreshAnimation();
        view.SetRotation(config.Rotation);
        UpdateRotation(config.Rotation, GetRect());
    }

    /// <summary>
    /// Rotates the template canvas about the rect centre, given as an absolute origin. Callers pass
    /// the new bounds so the centre does not depend on thumbs that are still being updated.
    /// </summary>
    internal void UpdateRotation(double angle, Rect? bounds = null)
    {
        if (_canvas == null)
            return;

        var center = (bounds ?? GetRect()).Center;
        _canvas.RenderTransformOrigin = new RelativePoint(center, RelativeUnit.Absolute);
        _canvas.RenderTransform = _selectionRotation;
        _selectionRotation.Angle = angle;

        if (_rotationGuide != null)
        {
            var targetBounds = bounds ?? GetRect();
            // The guide extends 16 px past each side of the rect at the centre's height. It shows
            // only during a pointer rotation at an exact multiple of 90°: 90 or −180 shows it,
            // 89.5 does not.
            _rotationGuide.Width = targetBounds.Width + 32;
            Canvas.SetLeft(_rotationGuide, targetBounds.Left - 16);
            Canvas.SetTop(_rotationGuide, center.Y);
            _rotationGuide.IsVisible = _rotationPointer != null && angle % 90 == 0;
        }
    }

    /// <summary>
    /// Reapplies the stored rotation around the new rect, centres the rotate handle 8 px below the
    /// bottom edge, and stretches the drag thumb over the whole rect.
    /// </summary>
    private void UpdateDrag(Rect rect)
    {
        if (Control is WidgetView view)
        {
            var config = App.ViewModel?.WidgetConfigs.ElementAtOrDefault(view.ID);
            if (config != null)
                UpdateRotation(config.Rotation, rect);
        }

        if (_rotate != null)
        {
            Canvas.SetLeft(_rotate, rect.Center.X - _rotate.Width / 2);
            Canvas.SetTop(_rotate, rect.Bottom + 8);
        }

        if (_drag != null)
        {
            Canvas.SetLeft(_drag, rect.Left);
            Canvas.SetTop(_drag, rect.Top);
            _drag.Width = rect.Width;
            _drag.Height = rect.Height;
        }
    }

    private bool _isSelected;

    /// <summary>
    /// Stores the flag and toggles the drag thumb's "selected" class. The rotate handle appears
    /// only for a selected WidgetView, and resize thumbs only when selected.
    /// </summary>
    internal void SetSelection(bool selected)
    {
        _isSelected = selected;
        _drag?.Classes.Set("selected", selected);
        if (_rotate != null)
            _rotate.IsVisible = selected && Control is WidgetView;
        foreach (var thumb in new[] { _top, _bottom, _left, _right, _topLeft, _topRight, _bottomLeft, _bottomRight })
        {
            if (thumb != null)
                thumb.IsVisible = selected;
        }
    }

    /// <summary>
    /// Starting a drag selects the widget in the main window.
    /// </summary>
    private void OnClicked(object? sender, VectorEventArgs e)
    {
        if (Control is WidgetView view)
            (TopLevel.GetTopLevel(this) as MainWindow)?.SelectOverlay(view);
    }

    private void ClearMoveGuides()
    {
        _showMoveGuides = false;
        InvalidateVisual();
    }

    /// <summary>
    /// While a drag is in progress, draws a vertical and/or horizontal line through the centre of
    /// the displayed picture when the widget's centre is within 6 px of it on that axis.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!_showMoveGuides)
            return;

        var media = App.ViewModel?.MediaElement;
        // A zero natural video size would divide by zero in the scale calculation below.
        if (media == null || media.NaturalVideoWidth <= 0 || media.NaturalVideoHeight <= 0)
            return;

        var mediaCenter = media.TranslatePoint(new Rect(media.Bounds.Size).Center, this);
        var widgetCenter = _canvas?.TranslatePoint(GetRect().Center, this);
        if (mediaCenter == null || widgetCenter == null)
            return;

        var mediaCenterPoint = mediaCenter.Value;
        var widgetCenterPoint = widgetCenter.Value;
        // Fit scale of the video inside the element. For example, bounds 1000×500 with 1920×1080
        // video give min(0.521, 0.463) = 0.463, so the guides span about ±444 by ±250 px.
        var scale = Math.Min(media.Bounds.Width / media.NaturalVideoWidth, media.Bounds.Height / media.NaturalVideoHeight);
        var halfWidth = media.NaturalVideoWidth * scale / 2;
        var halfHeight = media.NaturalVideoHeight * scale / 2;

        if (Math.Abs(widgetCenterPoint.X - mediaCenterPoint.X) <= 6)
            context.DrawLine(MoveGuidePen, new Point(mediaCenterPoint.X, mediaCenterPoint.Y - halfHeight), new Point(mediaCenterPoint.X, mediaCenterPoint.Y + halfHeight));
        if (Math.Abs(widgetCenterPoint.Y - mediaCenterPoint.Y) <= 6)
            context.DrawLine(MoveGuidePen, new Point(mediaCenterPoint.X - halfWidth, mediaCenterPoint.Y), new Point(mediaCenterPoint.X + halfWidth, mediaCenterPoint.Y));
    }

    private void OnDragDeltaDrag(object? sender, VectorEventArgs e)
    {
        // The drag vector is rotated by the selection transform so movement in the rotated frame
        // maps onto canvas axes. The synthetic args below have no Source, so IsOutOfBounds treats
        // them as a move.
        var transformPoint = _selectionRotation.Value.Transform(new Point(e.Vector.X, e.Vector.Y));
        var vector = new Vector(transformPoint.X, transformPoint.Y);
        if (IsOutOfBounds(new VectorEventArgs { Vector = vector }))
            return;

        // All eight thumbs shift by the same vector, so the rect keeps its size and GetRect
        // returns it at its new position.
        Canvas.SetLeft(_top, Canvas.GetLeft(_top) + vector.X);
        Canvas.SetLeft(_bottom, Canvas.GetLeft(_bottom) + vector.X);
        Canvas.SetLeft(_left, Canvas.GetLeft(_left) + vector.X);
        Canvas.SetLeft(_right, Canvas.GetLeft(_right) + vector.X);
        Canvas.SetLeft(_topLeft, Canvas.GetLeft(_topLeft) + vector.X);
        Canvas.SetLeft(_bottomLeft, Canvas.GetLeft(_bottomLeft) + vector.X);
        Canvas.SetLeft(_topRight, Canvas.GetLeft(_topRight) + vector.X);
        Canvas.SetLeft(_bottomRight, Canvas.GetLeft(_bottomRight) + vector.X);

        Canvas.SetTop(_top, Canvas.GetTop(_top) + vector.Y);
        Canvas.SetTop(_bottom, Canvas.GetTop(_bottom) + vector.Y);
        Canvas.SetTop(_left, Canvas.GetTop(_left) + vector.Y);
        Canvas.SetTop(_right, Canvas.GetTop(_right) + vector.Y);
        Canvas.SetTop(_topLeft, Canvas.GetTop(_topLeft) + vector.Y);
        Canvas.SetTop(_topRight, Canvas.GetTop(_topRight) + vector.Y);
        Canvas.SetTop(_bottomLeft, Canvas.GetTop(_bottomLeft) + vector.Y);
        Canvas.SetTop(_bottomRight, Canvas.GetTop(_bottomRight) + vector.Y);

        var rect = GetRect();
        UpdateDrag(rect);
        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }

        // Guides are shown only for widgets, and InvalidateVisual makes Render draw them.
        _showMoveGuides = Control is WidgetView;
        InvalidateVisual();
    }

    /// <summary>
    /// The bottom edge stays fixed. The new height is the old height minus the vertical delta,
    /// clamped to the widget's MinHeight. For example, top 100, bottom 300 and delta −20 give
    /// height 220 and top 80. With MinHeight 50, a delta of +180 gives 20, which is clamped to 50,
    /// so the top goes to 250.
    /// </summary>
    private void OnDragDeltaTop(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var top = Canvas.GetTop(_bottom) - Canvas.GetTop(_top) - e.Vector.Y;
        var height = Math.Max(top, view.widget.MinHeight);

        Canvas.SetTop(_top, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topLeft, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topRight, Canvas.GetTop(_bottom) - height);
        var rect = GetRect();
        // The side thumbs are re-centred vertically because their midpoint moves when the top edge
        // moves.
        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// Same as the top handle, but with the top edge fixed. The height is the old height plus the
    /// delta, clamped to MinHeight.
    /// </summary>
    private void OnDragDeltaBottom(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var bottom = Canvas.GetTop(_bottom) - Canvas.GetTop(_top) + e.Vector.Y;
        var height = Math.Max(bottom, view.widget.MinHeight);

        Canvas.SetTop(_bottom, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomLeft, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomRight, Canvas.GetTop(_top) + height);
        var rect = GetRect();
        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// The right edge stays fixed. The width is the old width minus the horizontal delta, clamped
    /// to MinWidth, and the top and bottom thumbs are re-centred.
    /// </summary>
    private void OnDragDeltaLeft(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var left = Canvas.GetLeft(_right) - Canvas.GetLeft(_left) - e.Vector.X;
        var width = Math.Max(left, view.widget.MinWidth);

        Canvas.SetLeft(_left, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_topLeft, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_bottomLeft, Canvas.GetLeft(_right) - width);
        var rect = GetRect();
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// The left edge stays fixed. The width grows by the horizontal delta, clamped to MinWidth.
    /// </summary>
    private void OnDragDeltaRight(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var right = Canvas.GetLeft(_right) - Canvas.GetLeft(_left) + e.Vector.X;
        var width = Math.Max(right, view.widget.MinWidth);

        Canvas.SetLeft(_right, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_topRight, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_bottomRight, Canvas.GetLeft(_left) + width);
        var rect = GetRect();
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// Combines the left and top cases, anchored at the right and bottom edges. The top-left thumb
    /// is written by both passes and ends at the new corner.
    /// </summary>
    private void OnDragDeltaTopLeft(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var left = Canvas.GetLeft(_right) - Canvas.GetLeft(_left) - e.Vector.X;
        var width = Math.Max(left, view.widget.MinWidth);

        var top = Canvas.GetTop(_bottom) - Canvas.GetTop(_top) - e.Vector.Y;
        var height = Math.Max(top, view.widget.MinHeight);

        Canvas.SetLeft(_left, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_topLeft, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_bottomLeft, Canvas.GetLeft(_right) - width);

        Canvas.SetTop(_top, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topLeft, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topRight, Canvas.GetTop(_bottom) - height);

        var rect = GetRect();
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);

        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// Combines the right and top cases, anchored at the left and bottom edges.
    /// </summary>
    private void OnDragDeltaTopRight(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var right = Canvas.GetLeft(_right) - Canvas.GetLeft(_left) + e.Vector.X;
        var width = Math.Max(right, view.widget.MinWidth);

        var top = Canvas.GetTop(_bottom) - Canvas.GetTop(_top) - e.Vector.Y;
        var height = Math.Max(top, view.widget.MinHeight);

        Canvas.SetLeft(_right, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_topRight, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_bottomRight, Canvas.GetLeft(_left) + width);

        Canvas.SetTop(_top, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topLeft, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topRight, Canvas.GetTop(_bottom) - height);

        var rect = GetRect();
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);

        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// Combines the left and bottom cases, anchored at the right and top edges.
    /// </summary>
    private void OnDragDeltaBottomLeft(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var left = Canvas.GetLeft(_right) - Canvas.GetLeft(_left) - e.Vector.X;
        var width = Math.Max(left, view.widget.MinWidth);

        var bottom = Canvas.GetTop(_bottom) - Canvas.GetTop(_top) + e.Vector.Y;
        var height = Math.Max(bottom, view.widget.MinHeight);

        Canvas.SetLeft(_left, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_topLeft, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_bottomLeft, Canvas.GetLeft(_right) - width);

        Canvas.SetTop(_bottom, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomLeft, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomRight, Canvas.GetTop(_top) + height);

        var rect = GetRect();
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);

        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// Combines the right and bottom cases, anchored at the left and top edges. Each axis is
    /// clamped to the widget's minimum size on its own.
    /// </summary>
    private void OnDragDeltaBottomRight(object? sender, VectorEventArgs e)
    {
        var view = Control as WidgetView;
        if (IsOutOfBounds(e) || view?.widget == null) return;

        var right = Canvas.GetLeft(_right) - Canvas.GetLeft(_left) + e.Vector.X;
        var width = Math.Max(right, view.widget.MinWidth);

        var bottom = Canvas.GetTop(_bottom) - Canvas.GetTop(_top) + e.Vector.Y;
        var height = Math.Max(bottom, view.widget.MinHeight);

        Canvas.SetLeft(_right, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_topRight, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_bottomRight, Canvas.GetLeft(_left) + width);

        Canvas.SetTop(_bottom, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomLeft, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomRight, Canvas.GetTop(_top) + height);

        var rect = GetRect();
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);

        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);

        UpdateDrag(rect);

        if (Control != null)
        {
            UpdateControl(Control, rect, false);
        }
    }

    /// <summary>
    /// Tests the edge positions moved by the delta against the letterboxed picture. A resize handle
    /// moves only its own edges; a move shifts all four. The right and bottom limits mirror the
    /// left and top margins across the parent's bounds.
    /// </summary>
    private bool IsOutOfBounds(VectorEventArgs e)
    {
        var source = e.Source;
        var moveLeft = source == _left || source == _topLeft || source == _bottomLeft;
        var moveRight = source == _right || source == _topRight || source == _bottomRight;
        var moveTop = source == _top || source == _topLeft || source == _topRight;
        var moveBottom = source == _bottom || source == _bottomLeft || source == _bottomRight;
        // Any source that is not a resize thumb, including the drag thumb and args without a
        // Source, counts as a move.
        var isMove = !(moveLeft || moveRight || moveTop || moveBottom);
        // The limits are tested against the edge thumbs' coordinates, shifted only on the sides
        // this gesture moves.
        var x = Canvas.GetLeft(_left) + (isMove || moveLeft ? e.Vector.X : 0);
        var y = Canvas.GetTop(_top) + (isMove || moveTop ? e.Vector.Y : 0);
        var r = Canvas.GetLeft(_right) + (isMove || moveRight ? e.Vector.X : 0);
        var b = Canvas.GetTop(_bottom) + (isMove || moveBottom ? e.Vector.Y : 0);
        var media = App.ViewModel.MediaElement;
        // Letterbox offsets of the picture inside the media element. For example, 1000×500 bounds
        // and 1920×1080 video give scale 0.463, mediaLeft ≈ 55.6 and mediaTop 0.
        var scale = Math.Min(media.Bounds.Width / media.NaturalVideoWidth, media.Bounds.Height / media.NaturalVideoHeight);
        var mediaLeft = (media.Bounds.Width - media.NaturalVideoWidth * scale) / 2;
        var mediaTop = (media.Bounds.Height - media.NaturalVideoHeight * scale) / 2;
        var view = Parent as Visual;

        // An out-of-bounds delta is rejected entirely rather than clamped, so a fast drag can stop
        // short of the limit.
        if (x < mediaLeft || y < mediaTop)
            return true;
        if (r > view!.Bounds.Width - mediaLeft || b > view.Bounds.Height - mediaTop)
            return true;

        return false;
    }

    /// <summary>
    /// Updates the position of the Adorner from the widget's stored configuration.
    /// </summary>
    public void UpdatePosition()
    {
        // Needs the template applied and a WidgetView. Otherwise there are no thumbs or config to
        // work from.
        if (_left == null || Control is not WidgetView view)
            return;

        var configs = App.ViewModel?.WidgetConfigs;
        var player = App.ViewModel?.MediaElement;
        if (configs == null || player == null || view.ID < 0 || view.ID >= configs.Count)
            return;

        var config = configs[view.ID];
        // The first two PropValue entries hold the stored width and height as text. A missing or
        // unparseable value leaves the layout untouched.
        if (config.PropValue.Count < 2 ||
            !TryParseDouble(config.PropValue[0], out var width) ||
            !TryParseDouble(config.PropValue[1], out var height))
            return;

        // The source size prefers OriginalWidth/Height when positive, falls back to the natural
        // video size, and is overridden by the config's canvas reference size when that is set.
        double sourceWidth = player.OriginalWidth > 0 ? player.OriginalWidth : player.NaturalVideoWidth;
        double sourceHeight = player.OriginalHeight > 0 ? player.OriginalHeight : player.NaturalVideoHeight;
        sourceWidth = config.CanvasReferenceWidth ?? sourceWidth;
        sourceHeight = config.CanvasReferenceHeight ?? sourceHeight;
        var rect = CalculateWidgetRect(
            player.Bounds.Width,
            player.Bounds.Height,
            sourceWidth,
            sourceHeight,
            config.X,
            config.Y,
            width,
            height,
            config.Rate);
        // CalculateWidgetRect returns an empty rect for invalid input, and this check keeps the
        // previous layout in that case.
        if (rect.Width <= 0 || rect.Height <= 0)
            return;

        UpdateThumbs(rect);
        UpdateDrag(rect);
        UpdateControl(Control, rect, true);
    }

    /// <summary>
    /// Fits the source into the viewport with a uniform scale and centring. Position is a
    /// percentage of the source size, and size is rescaled from the design rate to the current
    /// scale. For example, viewport 1000×500 with source 1920×1080 gives scale ≈0.463 and left
    /// ≈55.6. X=10 then gives ≈144.4, and width 300 at rate 0.5 gives ≈277.8.
    /// </summary>
    internal static Rect CalculateWidgetRect(
        double viewportWidth,
        double viewportHeight,
        double sourceWidth,
        double sourceHeight,
        double normalizedX,
        double normalizedY,
        double storedWidth,
        double storedHeight,
        double designRate)
    {
        // Any non-positive dimension returns default, a zero-sized rect at the origin.
        if (viewportWidth <= 0 || viewportHeight <= 0 ||
            sourceWidth <= 0 || sourceHeight <= 0 ||
            storedWidth <= 0 || storedHeight <= 0)
            return default;

        var scale = Math.Min(viewportWidth / sourceWidth, viewportHeight / sourceHeight);
        var left = (viewportWidth - sourceWidth * scale) / 2;
        var top = (viewportHeight - sourceHeight * scale) / 2;
        var x = left + normalizedX * sourceWidth * scale / 100;
        var y = top + normalizedY * sourceHeight * scale / 100;
        // A non-positive design rate falls back to the current scale, so the stored size is used
        // as is. With rate 0, width 300 stays 300.
        var widgetScale = designRate > 0 ? designRate : scale;
        return new Rect(x, y, storedWidth / widgetScale * scale, storedHeight / widgetScale * scale);
    }

    /// <summary>
    /// Invariant culture is tried first, so "1.5" parses everywhere. The current culture is the
    /// fallback, for text written in a local format.
    /// </summary>
    private static bool TryParseDouble(string value, out double parsed) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out parsed) ||
        double.TryParse(value, out parsed);

    private void OnDeleteItem(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CxMessageBox.Show("deleted!");
    }
}
