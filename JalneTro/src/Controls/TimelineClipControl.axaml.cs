/*
 * Draws one timeline clip and lets the user select it, drag overlay clips along the time axis and
 * trim either edge with the mouse. A press on the clip picks the mode (left edge, right edge or
 * body drag) and records the anchors that the later pointer-move events read. Each move rewrites
 * the clip's Start, Duration and, for base-video left trims, SourceStart, then asks the enclosing
 * TimelineTrackPanel to re-arrange. The release ends the gesture and hands the final layout, edit
 * notification and save to the Timeline view model. The control keeps a subscription to its clip's
 * IsSelected so the border follows selection changes made elsewhere.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using JalneTro.ViewModels;
using JalneTro.Views;
using System;
using System.ComponentModel;
using System.Linq;

namespace JalneTro.Controls
{
    public partial class TimelineClipControl : UserControl
    {
        /// <summary>
        /// Set only by a press on the body of a clip that is not on the base video track; cleared
        /// on release.
        /// </summary>
        private bool _isDraggingBody = false;
        /// <summary>
        /// Pointer X at the press, in ContentGrid coordinates rather than this control's, because
        /// the control itself moves while it is dragged.
        /// </summary>
        private double _dragStartPointerX;
        /// <summary>
        /// Clip Start at the press; each move adds the whole pointer delta to this value instead of
        /// to the current Start, so small steps do not accumulate error.
        /// </summary>
        private double _dragStartStartSeconds;
        /// <summary>
        /// The clip currently bound as DataContext, kept so its PropertyChanged handler can be
        /// detached when the context changes.
        /// </summary>
        private ClipViewModel? _clip;
        /// <summary>
        /// Edge chosen on press; None both when idle and during a body drag, which is how
        /// OnPointerMoved and OnPointerReleased tell the gestures apart.
        /// </summary>
        private ResizeEdge _resizeEdge = ResizeEdge.None;
        private double _initialStartSeconds;
        private double _initialDurationSeconds;
        private double _fixedRightSeconds;
        private double _dragStartX;

        /// <summary>
        /// Defaults to 80; in the shown code it feeds only ThumbsTransformX, while drag and trim
        /// maths use the view model's PixelsPerSecond.
        /// </summary>
        public static readonly StyledProperty<double> PixelsPerSecondProperty =
            AvaloniaProperty.Register<TimelineClipControl, double>(
                nameof(PixelsPerSecond), 80.0);
        public double PixelsPerSecond
        {
            get => GetValue(PixelsPerSecondProperty);
            set => SetValue(PixelsPerSecondProperty, value);
        }

        /// <summary>
        /// True for a clip of the base video (its track's IsBaseVideo, or the Smart Cuts source
        /// strip); false for overlay clips.
        /// </summary>
        public static readonly StyledProperty<bool> IsVideoClipProperty =
            AvaloniaProperty.Register<TimelineClipControl, bool>(nameof(IsVideoClip));
        public bool IsVideoClip
        {
            get => GetValue(IsVideoClipProperty);
            set => SetValue(IsVideoClipProperty, value);
        }

        public TimelineClipControl()
        {
            InitializeComponent();
            // Handlers are attached after InitializeComponent so RootBorder exists when the first
            // selection update runs.
            DataContextChanged += OnDataContextChanged;
            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
        }

        /// <summary>
        /// Moves the IsSelected subscription from the previous clip to the new one, so a control
        /// given a different clip no longer repaints for the old one.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (_clip != null)
                _clip.PropertyChanged -= OnClipPropertyChanged;

            _clip = DataContext as ClipViewModel;

            if (_clip != null)
                _clip.PropertyChanged += OnClipPropertyChanged;

            UpdateSelectionVisual();
        }

        private void OnClipPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ClipViewModel.IsSelected))
                UpdateSelectionVisual();
        }

        /// <summary>
        /// Shows a thick light border for a selected clip only while the base video track holds
        /// more than one clip; otherwise, or when not selected, a faint 1px border. Does nothing
        /// until both RootBorder and a clip are present.
        /// </summary>
        private void UpdateSelectionVisual()
        {
            if (RootBorder == null || _clip == null)
                return;

            int baseVideoClipCount = 0;
            var tl = this.FindAncestorOfType<Timeline>()?.ViewModel;
            if (tl != null)
            {
                var bv = tl.Tracks.Where(x => x.IsBaseVideo).First();
                if (bv != null)
                    baseVideoClipCount = bv.Clips.Count;
            }

            if (_clip.IsSelected && baseVideoClipCount > 1)
            {
                RootBorder.BorderBrush = new SolidColorBrush(Colors.WhiteSmoke);
                RootBorder.BorderThickness = new Avalonia.Thickness(2);
            }
            else
            {
                RootBorder.BorderBrush = new SolidColorBrush(Color.Parse("#55FFFFFF"));
                RootBorder.BorderThickness = new Avalonia.Thickness(1);
            }
        }

        /// <summary>
        /// Selects this clip alone and decides the gesture from where the left button went down.
        /// Right and middle presses are ignored, and no capture is taken for a base-video body
        /// click.
        /// </summary>
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_clip == null)
                return;

            var container = this.FindAncestorOfType<Timeline>();
            var vm = container?.ViewModel;
            if (vm == null)
                return;

            var props = e.GetCurrentPoint(this).Properties;

            if (!props.IsLeftButtonPressed)
                return;

            container.Focus();
            var pointerPos = e.GetPosition(this);
            var clipWidth = Bounds.Width;

            bool isClipOnBaseVideoTrack = vm.IsClipOnBaseVideoTrack(_clip);

            // Narrow clips have no body zone: at a width of 12, a press at X 5 (≤ 6) trims left
            // and one at X 7 trims right. Wider clips use 8px edge zones, so at a width of 200 a
            // press at X 195 (≥ 192) trims right.
            if (clipWidth <= 16)
            {
                var halfWidth = clipWidth / 2;
                _resizeEdge = pointerPos.X <= halfWidth
                    ? ResizeEdge.Left
                    : ResizeEdge.Right;
            }
            else if (pointerPos.X <= 8)
            {
                _resizeEdge = ResizeEdge.Left;
            }
            else if (pointerPos.X >= Bounds.Width - 8)
            {
                _resizeEdge = ResizeEdge.Right;
            }
            else
            {
                _resizeEdge = ResizeEdge.None;
            }

            vm.ClearSelection();
            // Chained assignment: the clip becomes selected and the view model's CanDelete becomes
            // true.
            vm.CanDelete = _clip.IsSelected = true;

            if (_resizeEdge != ResizeEdge.None)
            {
                if (_resizeEdge == ResizeEdge.Left)
                {
                    _initialStartSeconds = _clip.Start.TotalSeconds;
                    _initialDurationSeconds = _clip.Duration.TotalSeconds;
                    _fixedRightSeconds = _initialStartSeconds + _initialDurationSeconds;
                    _dragStartX = pointerPos.X;
                }

                // Undo state push for resize.
                vm.PushUndoState();

                _isDraggingBody = false;
                // Capture keeps move and release events coming to this control after the pointer
                // leaves its bounds.
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
            else if (!isClipOnBaseVideoTrack)
            {
                // Body drag for clips that are not on the base video track
                _isDraggingBody = true;
                _dragStartPointerX = e.GetPosition(container.ContentGrid).X;
                _dragStartStartSeconds = _clip.Start.TotalSeconds;
                vm.PushUndoState();
                e.Pointer.Capture(this);
                e.Handled = true;
            }
            else
            {
                // Base-video body click: do not let the event bubble to the scrollviewer
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Applies the gesture chosen on press. Every path ends by invalidating the track panel's
        /// arrange so the new Start and Duration are laid out.
        /// </summary>
        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (_clip == null)
                return;

            var container = this.FindAncestorOfType<Timeline>();
            var vm = container?.ViewModel;
            if (vm == null)
                return;

            if (_isDraggingBody)
            {
                if (vm.PixelsPerSecond <= 0)
                    return;
                var p2 = e.GetPosition(container.ContentGrid);
                // At 80 px/s, a pointer that has moved 160px since the press gives +2 seconds.
                double deltaSeconds = (p2.X - _dragStartPointerX) / vm.PixelsPerSecond;

                double newStart = _dragStartStartSeconds + deltaSeconds;

                double contentEnd = vm.ContentEnd.TotalSeconds;
                double clipDuration = _clip.Duration.TotalSeconds;

                // Clamp to the timeline content bounds when known
                if (contentEnd > 0)
                {
                    // The clip must end by ContentEnd: with ContentEnd 30 and a 5 s clip, Start is
                    // kept within 0 to 25; Math.Max stops the upper bound going negative for a
                    // clip longer than the content.
                    newStart = Math.Clamp(newStart, 0.0, Math.Max(0.0, contentEnd - clipDuration));
                }
                else
                {
                    newStart = Math.Max(0, newStart);
                }

                _clip.Start = TimeSpan.FromSeconds(newStart);

                // Trigger re-layout
                var panel = this.FindAncestorOfType<TimelineTrackPanel>();
                panel?.InvalidateArrange();
                return;
            }

            if (_resizeEdge == ResizeEdge.None)
                return;

            if (vm.PixelsPerSecond <= 0)
                return;

            bool isClipOnBaseVideoTrack = vm.IsClipOnBaseVideoTrack(_clip);
            var p = e.GetPosition(container.ContentGrid);
            // The pointer's ContentGrid X is read directly as a timeline time, which puts time
            // zero at the grid's left edge.
            double rawPointerSeconds = p.X / vm.PixelsPerSecond;

            // Resizing configuration
            double minDurationPixels = 24.0; // Minimum manageable size in pixels
            double minDurationSeconds = vm.PixelsPerSecond > 0 ? minDurationPixels / vm.PixelsPerSecond : 0.2;
            // The minimum length is 24 pixels, but never under 0.2 s: at 80 px/s that is 0.3 s, at
            // 200 px/s 0.12 s rises to 0.2 s.
            double absoluteMinDuration = Math.Max(0.2, minDurationSeconds);

            double maxSourceDuration = _clip.MaxDuration.TotalSeconds;
            double currentStart = _clip.Start.TotalSeconds;
            double currentEnd = currentStart + _clip.Duration.TotalSeconds;

            if (_resizeEdge == ResizeEdge.Left)
            {
                // A base-video left trim keeps the right edge fixed and moves SourceStart by the
                // same offset as Start, so the source frame at the right edge stays put. A pointer
                // left of zero falls to the general branch instead.
                if (isClipOnBaseVideoTrack && rawPointerSeconds >= 0)
                {
                    double fixedEdge = currentEnd;
                    double targetStart = rawPointerSeconds;
                    
                    double newDuration = fixedEdge - targetStart;

                    // Clamp to source limits and absolute minimum
                    if (newDuration < absoluteMinDuration)
                    {
                        newDuration = absoluteMinDuration;
                        targetStart = fixedEdge - newDuration;
                    }
                    else if (newDuration > maxSourceDuration)
                    {
                        newDuration = maxSourceDuration;
                        targetStart = fixedEdge - newDuration;
                    }

                    double startOffset = targetStart - currentStart; 
                    // SourceStart cannot go below zero: with Start 10, end 15, SourceStart 1 and
                    // the pointer at 8, the offset -2 is cut to -1, giving Start 9, Duration 6 and
                    // SourceStart 0.
                    if (_clip.SourceStart.TotalSeconds + startOffset < 0)
                    {
                        startOffset = -_clip.SourceStart.TotalSeconds;
                        targetStart = currentStart + startOffset;
                        newDuration = fixedEdge - targetStart;
                    }
                    _clip.SourceStart += TimeSpan.FromSeconds(startOffset);
                    if (_clip.SourceStart < TimeSpan.Zero)
                    {
                        _clip.SourceStart = TimeSpan.Zero;
                    }
                    
                    _clip.Start = TimeSpan.FromSeconds(targetStart);
                    _clip.Duration = TimeSpan.FromSeconds(newDuration);

                    // Set to the new Start in pixels, negated, using this control's own
                    // PixelsPerSecond.
                    _clip.ThumbsTransformX = -(_clip.Start.TotalSeconds * PixelsPerSecond);
                }
                else
                {
                    // General left trim: Start and Duration change while SourceStart is left
                    // alone, and Start never goes below zero.
                    double fixedEdge = currentEnd;
                    double targetStart = rawPointerSeconds;
                    
                    // Do not start before zero
                    if (targetStart < 0.0) targetStart = 0.0;

                    double newDuration = fixedEdge - targetStart;

                    if (newDuration < absoluteMinDuration)
                    {
                        newDuration = absoluteMinDuration;
                        targetStart = fixedEdge - newDuration;
                        // If the fixed right edge is itself nearer zero than the minimum, Start
                        // stays at zero and the clip ends up shorter: an end of 0.1 with a 0.3
                        // minimum gives Start 0, Duration 0.1.
                        if (targetStart < 0.0)
                        {
                            targetStart = 0.0;
                            newDuration = fixedEdge - targetStart;
                        }
                    }

                    _clip.Start = TimeSpan.FromSeconds(targetStart);
                    _clip.Duration = TimeSpan.FromSeconds(newDuration);
                }
            }
            else if (_resizeEdge == ResizeEdge.Right)
            {
                // A base-video right trim is held to MaxDuration and shifts the following clips.
                // A clip without a known MaxDuration goes to the general branch.
                if (isClipOnBaseVideoTrack && maxSourceDuration > 0)
                {
                    // Start stays fixed and Duration is held between the minimum and MaxDuration;
                    // with Start 4, old end 10, pointer at 12 and MaxDuration 7, Duration becomes
                    // 7 and the end moves by +1.
                    double fixedEdge = currentStart;
                    double targetEnd = rawPointerSeconds;
                    
                    double newDuration = targetEnd - fixedEdge;

                    // Clamp to source limits and absolute minimum
                    if (newDuration < absoluteMinDuration)
                    {
                        newDuration = absoluteMinDuration;
                        targetEnd = fixedEdge + newDuration;
                    }
                    else if (newDuration > maxSourceDuration)
                    {
                        newDuration = maxSourceDuration;
                        targetEnd = fixedEdge + newDuration;
                    }

                    double originalEnd = currentEnd;
                    double endShift = targetEnd - originalEnd;

                    _clip.Duration = TimeSpan.FromSeconds(newDuration);

                    // Following base-video clips are moved by exactly the change in this clip's
                    // end; changes under a microsecond are skipped.
                    if (Math.Abs(endShift) > 1e-6)
                    {
                        vm.ShiftFollowingClipsOnBaseVideo(_clip, TimeSpan.FromSeconds(endShift));
                    }
                }
                else
                {
                    // General right trim: the end is held to ContentEnd when that is known, and a
                    // pointer left of Start gives the minimum length.
                    double fixedEdge = currentStart;
                    double targetEnd = rawPointerSeconds;
                    
                    // Clamp to the timeline content end when known
                    double contentEnd = vm.ContentEnd.TotalSeconds;
                    if (contentEnd > 0 && targetEnd > contentEnd) targetEnd = contentEnd;
                    if (targetEnd < fixedEdge) targetEnd = fixedEdge + absoluteMinDuration;

                    double newDuration = targetEnd - fixedEdge;

                    if (newDuration < absoluteMinDuration)
                    {
                        newDuration = absoluteMinDuration;
                        targetEnd = fixedEdge + newDuration;
                        // ContentEnd wins over the minimum: Start 29.9, ContentEnd 30 and a 0.3
                        // minimum give an end of 30 and Duration 0.1.
                        if (contentEnd > 0 && targetEnd > contentEnd)
                        {
                            targetEnd = contentEnd;
                            newDuration = targetEnd - fixedEdge;
                        }
                    }

                    _clip.Duration = TimeSpan.FromSeconds(newDuration);
                }
            }

            var panel2 = this.FindAncestorOfType<TimelineTrackPanel>();
            panel2?.InvalidateArrange();
        }

        /// <summary>
        /// Ends whichever gesture is active and releases the capture taken on press; a release with
        /// no active gesture returns untouched.
        /// </summary>
        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_isDraggingBody)
            {
                _isDraggingBody = false;
                e.Pointer.Capture(null);
                e.Handled = true;

                if (_clip != null)
                {
                    var container = this.FindAncestorOfType<Timeline>();
                    var vm = container?.ViewModel;

                    // For non-base-video clips, finalize to prevent overlaps
                    if (vm != null && !vm.IsClipOnBaseVideoTrack(_clip))
                    {
                        // Overlay layout is recomputed only on release, so clips can overlap while
                        // being dragged.
                        vm.AutoLayoutOverlayTracks();
                        vm.AutoSave();
                    }
                }
                return;
            }

            if (_resizeEdge == ResizeEdge.None)
                return;

            e.Pointer.Capture(null);
            e.Handled = true;

            if (_clip != null)
            {
                var container = this.FindAncestorOfType<Timeline>();
                var vm = container?.ViewModel;
                if (vm != null)
                {
                    // After a trim, a base-video clip's track is normalized around that clip while
                    // overlay tracks are laid out again, then the edit is reported and saved.
                    if (vm.IsClipOnBaseVideoTrack(_clip))
                    {
                        vm.NormalizeTrackForClip(_clip);
                    }
                    else
                    {
                        vm.AutoLayoutOverlayTracks();
                    }

                    var panel2 = this.FindAncestorOfType<TimelineTrackPanel>();
                    panel2?.InvalidateArrange();

                    vm.ClipEdit();
                    vm.AutoSave();
                }
            }

            // Cleared last so the release path above still sees which edge was being trimmed.
            _resizeEdge = ResizeEdge.None;
        }

        /// <summary>
        /// Selects only this clip before deleting, so the menu item removes this clip and not any
        /// earlier selection.
        /// </summary>
        private void OnDeleteMenuItemClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_clip == null)
                return;

            var vm = this.FindAncestorOfType<Timeline>()?.ViewModel;
            if (vm == null)
                return;

            vm.ClearSelection();
            _clip.IsSelected = true;
            vm.DeleteSelectedClips();
        }

        /// <summary>
        /// Selects the clip for the context menu; when the view model refuses deletion for this
        /// clip, the request is marked handled and goes no further.
        /// </summary>
        private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            if (_clip == null)
                return;

            var vm = this.FindAncestorOfType<Timeline>()?.ViewModel;
            if (vm == null)
                return;

            vm.ClearSelection();
            vm.CanDelete = _clip.IsSelected = true;
            if (!vm.CanDeleteClip(_clip))
            {
                e.Handled = true;
                return;
            }
        }

        private enum ResizeEdge
        {
            None,
            Left,
            Right
        }
    }
}
