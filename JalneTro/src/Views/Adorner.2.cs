/*
 * Provides the selection frame placed over a widget on a canvas: eight resize thumbs, one move
 * thumb covering the widget body, and a right-click menu to delete the widget. The corner thumbs'
 * canvas positions are the working geometry. Drag handlers shift thumbs, GetRect reads the
 * bounding box back from the four corners, and UpdateDrag and UpdateControl copy that box to the
 * move thumb and the widget. OnApplyTemplate must run first to find the template parts and wire
 * the handlers, while UpdatePosition rebuilds the box from the widget's stored config, scaled to
 * the current video area. Selection is shared across the adorners in the same adorner layer, so
 * showing one frame's handles first hides the others.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alvilix.Models;
using MsBox.Avalonia.Enums;
using JalneTro.Factories;
using JalneTro.Helpers;
using JalneTro.ViewModels;
using System;
using System.Globalization;
using System.Linq;
using Alvilix.ME;

namespace JalneTro.Views;

public class Adorner : TemplatedControl
{
    /// <summary>
    /// Template part that is positioned and sized to the widget's box once, in OnApplyTemplate; the
    /// drag handlers do not move it.
    /// </summary>
    private Canvas? _canvas;
    /// <summary>
    /// Edge thumbs sit at side midpoints and corner thumbs at corners. Their Canvas.Left/Top values
    /// are read back to size the widget, so after every change they must stay consistent with each
    /// other.
    /// </summary>
    private Thumb? _drag, 
        _top, _bottom, _left, _right, 
        _topLeft, _topRight, _bottomLeft, _bottomRight;
    /// <summary>
    /// Canvas offsets of Control, as read when the template was applied.
    /// </summary>
    private double _leftOffset, _topOffset;
    
    /// <summary>
    /// The widget this frame edits; its Canvas.Left/Top and Width/Height are rewritten on every
    /// move or resize.
    /// </summary>
    public static readonly StyledProperty<Control?> ControlProperty =
        AvaloniaProperty.Register<Adorner, Control?>(nameof(Control));

    public Control? Control
    {
        get => GetValue(ControlProperty);
        set => SetValue(ControlProperty, value);
    }
    
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Wiring only happens when the adorned element is a Canvas. Otherwise the parts stay null
        // and no handler is hooked, so the frame reacts to nothing.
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
        
        // Each handle is optional in the template; a missing one is simply not wired.
        if(_top != null)
            _top.DragDelta += OnDragDeltaTop;
        if(_bottom != null)
            _bottom.DragDelta += OnDragDeltaBottom;
        if(_left != null)
            _left.DragDelta += OnDragDeltaLeft;
        if(_right != null)
            _right.DragDelta += OnDragDeltaRight;
        
        if(_topLeft != null)
            _topLeft.DragDelta += OnDragDeltaTopLeft;
        if(_topRight != null)
            _topRight.DragDelta += OnDragDeltaTopRight;
        if(_bottomLeft != null)
            _bottomLeft.DragDelta += OnDragDeltaBottomLeft;
        if(_bottomRight != null)
            _bottomRight.DragDelta += OnDragDeltaBottomRight;

        // The move thumb both moves the widget and, when a drag starts on it, selects the widget
        // and loads its properties.
        if (_drag != null)
        {
            _drag.DragDelta += OnDragDeltaDrag;
            _drag.DragStarted += OnClicked;
        }

        // Queued on the UI thread rather than called inline, so the selection change runs after
        // template application has returned.
        Dispatcher.UIThread.InvokeAsync(SetSelected);

        // Seeds the thumbs, move thumb, widget and template canvas from the widget's current
        // canvas position and size; isResized is false because nothing has been resized yet.
        if (Control is not null)
        {
            _leftOffset = Canvas.GetLeft(Control);
            _topOffset = Canvas.GetTop(Control);

            var rect = new Rect(_leftOffset, _topOffset, Control.Width, Control.Height);
            
            UpdateThumbs(rect);
            UpdateDrag(rect);
            UpdateControl(Control, rect, false);
            if (_canvas != null)
            {
                Canvas.SetLeft(_canvas, rect.Left);
                Canvas.SetTop(_canvas, rect.Top);
                _canvas.Width = rect.Width;
                _canvas.Height = rect.Height;
            }
        }
        // Tunnel routing with handledEventsToo set lets this see pointer releases even after a
        // thumb has already handled them.
        this.AddHandler(InputElement.PointerReleasedEvent, MouseUp, RoutingStrategies.Tunnel, true);
    }
    /// <summary>
    /// Right-button releases open a one-button Delete flyout at the sender. Every release, whatever
    /// the button, is marked handled.
    /// </summary>
    private void MouseUp(object? sender, PointerReleasedEventArgs e)
    {
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased ||
            properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            //Context menu to delete
            var flyout = new Flyout();
            var panel = new Panel();
            panel.Width = 55;

            var button = new Button() { Content = "Delete", Height = 25, FontSize = 11, };
            // sender is the element the handler was added to, this adorner, and OnDelete needs it
            // to reach the canvas and the widget.
            button.Click += (_, _) => OnDelete(sender, flyout);

            panel.Children.Add(button);
            flyout.Content = panel;
            // IsModalOpen stays true for exactly as long as the flyout is open.
            flyout.Opening += delegate { App.ViewModel.IsModalOpen = true; };
            flyout.Closed += delegate { App.ViewModel.IsModalOpen = false; };
            flyout.ShowAt(sender as Control, true);
        }
        e.Handled =true;
    }
     /// <summary>
     /// Work is queued on the UI thread. The widget is removed from the adorner's parent canvas,
     /// the frame from the adorner layer, then the widget's config entry and the property panel are
     /// reset. The flyout is hidden even when the parent is not a Canvas, but not when sender is
     /// not an Adorner.
     /// </summary>
     private void OnDelete(object? sender, Flyout flyout)
     {
         Dispatcher.UIThread.InvokeAsync(() =>
         {
             if(sender is Adorner adorner)
             {
                 var parent = adorner.Parent as Canvas;
                 if (parent != null)
                 {
                     var view = adorner.Control as WidgetView;
                     var adornerLayer = AdornerLayer.GetAdornerLayer(parent);
                     parent.Children.Remove(adorner.Control);
                     adornerLayer?.Children.Remove(adorner);
                     view?.RemoveFromConfig();
                     App.ViewModel?.WidgetProps.ResetWidgetProps();
                 }

                 flyout.Hide();
             }
         });
     }
    /// <summary>
    /// Bounding box of the four corner thumbs. For example, corners at (10,20), (110,20), (10,80)
    /// and (110,80) give Rect(10,20,100,60). Taking min and max means the result does not depend on
    /// which corner holds which value.
    /// </summary>
    private Rect GetRect()
    {
        var topLeft = new Point(Canvas.GetLeft(_topLeft), Canvas.GetTop(_topLeft));
        var topRight = new Point(Canvas.GetLeft(_topRight), Canvas.GetTop(_topRight));
        var bottomLeft = new Point(Canvas.GetLeft(_bottomLeft), Canvas.GetTop(_bottomLeft));
        var bottomRight = new Point(Canvas.GetLeft(_bottomRight), Canvas.GetTop(_bottomRight));
        
        double minX = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X));
        double minY = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y));
        double maxX = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X));
        double maxY = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y));

        // Max is never below min here, so width and height come out non-negative.
        double width = Math.Abs(maxX - minX);
        double height = Math.Abs(maxY - minY);
        return new Rect(minX, minY, width, height);
    }
    /// <summary>
    /// Moves and sizes the widget on its canvas, then lets a WidgetView lay out its own content for
    /// the new box; isResized is passed through unchanged.
    /// </summary>
    private void UpdateControl(Control control, Rect rect, bool isResized)
    {
        var widget = control as WidgetView;
        Canvas.SetLeft(control, rect.Left);
        Canvas.SetTop(control, rect.Top);
        control.Width = rect.Width;
        control.Height = rect.Height;
        
        // Controls that are not WidgetView only get position and size.
        if (widget == null) return;
        widget.SetCavas(rect, isResized);
    }

    /// <summary>
    /// For Rect(10,20,100,60), top goes to (60,20), right to (110,50) and bottomRight to (110,80).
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
    /// The move thumb covers the whole box, so pressing anywhere on the widget starts a move.
    /// </summary>
    private void UpdateDrag(Rect rect)
    {
        if (_drag != null)
        {
            Canvas.SetLeft(_drag, rect.Left);
            Canvas.SetTop(_drag, rect.Top);

            _drag.Width = rect.Width;
            _drag.Height = rect.Height;
        }
    }
    /// <summary>
    /// Hides the first visual child, taken as a Rectangle, of all eight thumbs of each Adorner in
    /// this frame's adorner layer, including this one.
    /// </summary>
    public void UnslectAll()
    {
        var adornerLayer = AdornerLayer.GetAdornerLayer(Parent as Canvas);
        var allAdorners = adornerLayer?.Children;
        if (allAdorners != null)
        {
            foreach (var item in allAdorners)
            {
                ((item as Adorner)?._top?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._bottom?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._topRight?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._topLeft?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._left?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._right?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._bottomRight?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
                ((item as Adorner)?._bottomLeft?.GetVisualChildren().First() as Rectangle)!.IsVisible = false;
            }
        }
    }
    /// <summary>
    /// Hides every frame's handles, then shows this frame's eight. First() throws when a thumb has
    /// no visual child yet; the empty catch discards that, and any handles after the failing one
    /// keep their previous visibility.
    /// </summary>
    private void SetSelected()
    {
        try
        {
            UnslectAll();

            {
                //top
                (_top?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //bottom
                (_bottom?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //topRight
                (_topRight?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //topLeft
                (_topLeft?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //left
                (_left?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //right
                (_right?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //bottom right
                (_bottomRight?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
                //bottomleft
                (_bottomLeft?.GetVisualChildren().First() as Rectangle)!.IsVisible = true;
            }
        }
        catch { }
    }
    /// <summary>
    /// Raised when a drag starts on the move thumb, so even a plain click selects the widget and
    /// hands the WidgetProperties control named WidgetProps to the view.
    /// </summary>
    private void OnClicked(object? sender, VectorEventArgs e)
    {
        SetSelected();
        if(Control is WidgetView view)
            view.SetProps(this.FindControl<WidgetProperties>("WidgetProps")!);
    }
    /// <summary>
    /// Moves the widget by shifting all eight thumbs by the event vector and then deriving the box
    /// from the corners. A step that IsOutOfBounds rejects is dropped whole, not clamped to the
    /// edge.
    /// </summary>
    private void OnDragDeltaDrag(object? sender, VectorEventArgs e)
    {
        if (IsOutOfBounds(e)) return;
        
        Canvas.SetLeft(_top!, Canvas.GetLeft(_top) + e.Vector.X);
        Canvas.SetLeft(_bottom!, Canvas.GetLeft(_bottom) + e.Vector.X);
        Canvas.SetLeft(_left!, Canvas.GetLeft(_left) + e.Vector.X);
        Canvas.SetLeft(_right!, Canvas.GetLeft(_right) + e.Vector.X);
        Canvas.SetLeft(_topLeft!, Canvas.GetLeft(_topLeft) + e.Vector.X);
        Canvas.SetLeft(_bottomLeft!, Canvas.GetLeft(_bottomLeft) + e.Vector.X);
        Canvas.SetLeft(_topRight!, Canvas.GetLeft(_topRight) + e.Vector.X);
        Canvas.SetLeft(_bottomRight!, Canvas.GetLeft(_bottomRight) + e.Vector.X);
        
        Canvas.SetTop(_top!, Canvas.GetTop(_top) + e.Vector.Y);
        Canvas.SetTop(_bottom!, Canvas.GetTop(_bottom) + e.Vector.Y);
        Canvas.SetTop(_left!, Canvas.GetTop(_left) + e.Vector.Y);
        Canvas.SetTop(_right!, Canvas.GetTop(_right) + e.Vector.Y);
        Canvas.SetTop(_topLeft!, Canvas.GetTop(_topLeft) + e.Vector.Y);
        Canvas.SetTop(_topRight!, Canvas.GetTop(_topRight) + e.Vector.Y);
        Canvas.SetTop(_bottomLeft!, Canvas.GetTop(_bottomLeft) + e.Vector.Y);
        Canvas.SetTop(_bottomRight!, Canvas.GetTop(_bottomRight) + e.Vector.Y);
        
        // The box is rebuilt from the corner thumbs rather than from the vector, so the widget
        // lands exactly where the thumbs ended up.
        var rect = GetRect();
        UpdateDrag(rect);
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Resizes from the top edge while the bottom stays fixed. With bottom at 200, top at 100 and
    /// Vector.Y of -10, the height is 110 and the top moves to 90. With Vector.Y of 95 and
    /// MinHeight 20, the height clamps to 20 and the top goes to 180.
    /// </summary>
    private void OnDragDeltaTop(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        // Content of type GPSPath cannot be resized. The top and bottom handlers check only
        // GPSPath, while the side and corner handlers also block Altimeter.
        if (IsOutOfBounds(e) || widget.Content is GPSPath) return;
        
        var height = Math.Max(Canvas.GetTop(_bottom) - Canvas.GetTop(_top) - e.Vector.Y, widget.widget.MinHeight);
        
        Canvas.SetTop(_top, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topLeft, Canvas.GetTop(_bottom) - height);
        Canvas.SetTop(_topRight, Canvas.GetTop(_bottom) - height);

        // Only the side thumbs need to be re-centred vertically: the moved edge's corners were set
        // above, and the horizontal midpoints do not change.
        var rect = GetRect();
        
        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);
        
        UpdateDrag(rect);
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Mirror of the top handler: the top stays fixed, and the bottom becomes top plus the larger
    /// of the old height plus Vector.Y and MinHeight.
    /// </summary>
    private void OnDragDeltaBottom(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath) return;
        
        var height = Math.Max(Canvas.GetTop(_bottom) - Canvas.GetTop(_top) + e.Vector.Y, widget.widget.MinHeight);
        
        Canvas.SetTop(_bottom, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomLeft, Canvas.GetTop(_top) + height);
        Canvas.SetTop(_bottomRight, Canvas.GetTop(_top) + height);

        var rect = GetRect();
        
        Canvas.SetTop(_left, rect.Center.Y);
        Canvas.SetTop(_right, rect.Center.Y);
        
        UpdateDrag(rect);
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Resizes from the left edge while the right stays fixed. With left at 50, right at 250 and
    /// Vector.X of 30, the width is 170 and the left moves to 80, unless MinWidth is larger.
    /// </summary>
    private void OnDragDeltaLeft(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath || widget.Content is Altimeter) return;
        
        var width = Math.Max(Canvas.GetLeft(_right) - Canvas.GetLeft(_left) - e.Vector.X, widget.widget.MinWidth);
        
        Canvas.SetLeft(_left, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_topLeft, Canvas.GetLeft(_right) - width);
        Canvas.SetLeft(_bottomLeft, Canvas.GetLeft(_right) - width);

        var rect = GetRect();
        
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);
        
        UpdateDrag(rect);
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Mirror of the left handler: the left stays fixed, and the right becomes left plus the
    /// clamped width.
    /// </summary>
    private void OnDragDeltaRight(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath || widget.Content is Altimeter) return;
        
        var width = Math.Max(Canvas.GetLeft(_right) - Canvas.GetLeft(_left) + e.Vector.X, widget.widget.MinWidth);
        
        Canvas.SetLeft(_right, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_topRight, Canvas.GetLeft(_left) + width);
        Canvas.SetLeft(_bottomRight, Canvas.GetLeft(_left) + width);

        var rect = GetRect();
        
        Canvas.SetLeft(_top, rect.Center.X);
        Canvas.SetLeft(_bottom, rect.Center.X);
        
        UpdateDrag(rect);
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Combines the left and top handlers. The right and bottom edges stay fixed, both sizes are
    /// clamped to the widget minimums, and then all four edge thumbs are re-centred on the new box.
    /// </summary>
    private void OnDragDeltaTopLeft(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath || widget.Content is Altimeter) return;
        
        var width = Math.Max(Canvas.GetLeft(_right) - Canvas.GetLeft(_left) - e.Vector.X, widget.widget.MinWidth);
        var height = Math.Max(Canvas.GetTop(_bottom) - Canvas.GetTop(_top) - e.Vector.Y, widget.widget.MinHeight);
        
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
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Right edge grows with Vector.X and top edge follows Vector.Y, anchored on the left and
    /// bottom.
    /// </summary>
    private void OnDragDeltaTopRight(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath || widget.Content is Altimeter) return;
        
        var width = Math.Max(Canvas.GetLeft(_right) - Canvas.GetLeft(_left) + e.Vector.X, widget.widget.MinWidth);
        var height = Math.Max(Canvas.GetTop(_bottom) - Canvas.GetTop(_top) - e.Vector.Y, widget.widget.MinHeight);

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
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Left edge follows Vector.X and bottom edge grows with Vector.Y, anchored on the right and
    /// top.
    /// </summary>
    private void OnDragDeltaBottomLeft(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath || widget.Content is Altimeter) return;
        
        var width = Math.Max(Canvas.GetLeft(_right) - Canvas.GetLeft(_left) - e.Vector.X, widget.widget.MinWidth);
        var height = Math.Max(Canvas.GetTop(_bottom) - Canvas.GetTop(_top) + e.Vector.Y, widget.widget.MinHeight);
        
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
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    /// <summary>
    /// Anchored on the left and top; the width and height grow by the vector, each clamped to its
    /// minimum.
    /// </summary>
    private void OnDragDeltaBottomRight(object? sender, VectorEventArgs e)
    {
        var widget = Control as WidgetView;  
        if (IsOutOfBounds(e) || widget?.Content is GPSPath || widget.Content is Altimeter) return;
        
        var width = Math.Max(Canvas.GetLeft(_right) - Canvas.GetLeft(_left) + e.Vector.X, widget.widget.MinWidth);
        var height = Math.Max(Canvas.GetTop(_bottom) - Canvas.GetTop(_top) + e.Vector.Y, widget.widget.MinHeight);
        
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
        
        if(Control != null)
            UpdateControl(Control, rect, false);
    }
    
    // Checks whether the widget would leave the video area
    private bool IsOutOfBounds(VectorEventArgs e)
    {
        
        // Tests the box as if shifted by the whole vector, even for resize handles, taking the
        // left and top thumbs as the current left and top edges.
        double newLeft = Canvas.GetLeft(_left!) + e.Vector.X;
        double newTop = Canvas.GetTop(_top!) + e.Vector.Y;
        
        var viewModel = App.ViewModel;
        var mediaElement = viewModel.MediaElement;
        
        // Letterbox margins of the fitted video. A 960x720 element showing 1920x1080 video gives
        // scale 0.5, mediaX 0 and mediaY 90, so any newTop below 90 is out of bounds.
        double scaleFactor = Math.Min(
             mediaElement.Bounds.Width / mediaElement.NaturalVideoWidth,
             mediaElement.Bounds.Height / mediaElement.NaturalVideoHeight
        );

        double mediaX = (mediaElement.Bounds.Width - (mediaElement.NaturalVideoWidth * scaleFactor)) / 2;
        double mediaY = (mediaElement.Bounds.Height - (mediaElement.NaturalVideoHeight * scaleFactor)) / 2;
        
        var parent = (Parent as Visual);
        
        if (newLeft < mediaX || newTop < mediaY)
        {
            return true;
        }
        
        // The right and bottom limits use the parent's bounds minus the same margins, together
        // with the control's current size.
        if (newLeft + Control.Width > parent.Bounds.Width - mediaX || newTop + Control.Height > parent.Bounds.Height - mediaY)
        {
            return true;
        }
        
        return false;
    }
    /// <summary>
    /// Re-places the frame and widget from the widget's stored config at the current media size. It
    /// returns without change when the template part is missing, the control is not a WidgetView,
    /// or its ID does not index WidgetConfigs.
    /// </summary>
    public void UpdatePosition()
    {
        if (_left == null || Control is not WidgetView widgetView)
        {
            return;
        }

        var widgetConfigs = App.ViewModel?.WidgetConfigs;
        var mediaElement = App.ViewModel?.MediaElement;

        if (widgetConfigs == null || mediaElement == null || widgetView.ID < 0 || widgetView.ID >= widgetConfigs.Count)
        {
            return;
        }

        // PropValue[0] and PropValue[1] hold width and height as text; fewer than two entries, or
        // values that do not parse, leave the frame unchanged.
        var widget = widgetConfigs[widgetView.ID];
        if (widget.PropValue.Count < 2 ||
            !TryParseDouble(widget.PropValue[0], out var storedWidth) ||
            !TryParseDouble(widget.PropValue[1], out var storedHeight))
        {
            return;
        }

        // A zero or negative OriginalWidth/OriginalHeight falls back to the natural video size.
        var sourceWidth = mediaElement.OriginalWidth > 0
            ? mediaElement.OriginalWidth
            : mediaElement.NaturalVideoWidth;
        var sourceHeight = mediaElement.OriginalHeight > 0
            ? mediaElement.OriginalHeight
            : mediaElement.NaturalVideoHeight;

        var rect = CalculateWidgetRect(
            mediaElement.Bounds.Width,
            mediaElement.Bounds.Height,
            sourceWidth,
            sourceHeight,
            widget.X,
            widget.Y,
            storedWidth,
            storedHeight,
            widget.Rate);
        // Non-positive inputs make CalculateWidgetRect return an empty Rect, which stops the
        // update here.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        UpdateThumbs(rect);
        UpdateDrag(rect);
        // isResized is true here, unlike in the drag handlers.
        UpdateControl(Control, rect, true);
    }

    /// <summary>
    /// Maps stored config to viewport pixels. X and Y are percentages of the source size, placed
    /// inside the letterboxed video. For a 960x720 viewport, a 1920x1080 source, X 25 and Y 50, the
    /// scale is 0.5 and the margins are 0 and 90, giving left 240 and top 360. A stored width of
    /// 200 at designRate 0.25 becomes 200/0.25*0.5, which is 400.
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
        if (viewportWidth <= 0 || viewportHeight <= 0 ||
            sourceWidth <= 0 || sourceHeight <= 0 ||
            storedWidth <= 0 || storedHeight <= 0)
        {
            return default;
        }

        var scale = Math.Min(viewportWidth / sourceWidth, viewportHeight / sourceHeight);
        var mediaX = (viewportWidth - (sourceWidth * scale)) / 2;
        var mediaY = (viewportHeight - (sourceHeight * scale)) / 2;
        // A designRate of zero or less treats the stored size as already at the current scale, so
        // width equals storedWidth.
        var effectiveRate = designRate > 0 ? designRate : scale;

        return new Rect(
            mediaX + normalizedX * sourceWidth * scale / 100,
            mediaY + normalizedY * sourceHeight * scale / 100,
            (storedWidth / effectiveRate) * scale,
            (storedHeight / effectiveRate) * scale);
    }

    /// <summary>
    /// Tries the invariant culture first, so "1.5" parses everywhere, then falls back to the
    /// current culture's format.
    /// </summary>
    private static bool TryParseDouble(string value, out double parsed)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
               || double.TryParse(value, out parsed);
    }

    /// <summary>
    /// Shows a fixed message box with no icon.
    /// </summary>
    private void OnDeleteItem(object? sender, RoutedEventArgs e)
    {
        CxMessageBox.Show("deleted!", Icon.None);
    }
}
