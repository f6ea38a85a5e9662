/*
 * Code-behind for the timeline control. The constructor wires playhead scrubbing, click-to-seek,
 * smart-cuts title edits and rescaling when the smart-cuts ranges resize. Cut markers start as
 * thin hit targets and widen into an "Add transition" caption on hover, on focus or while their
 * menu is open. The marker's flyout menu applies a transition kind, a duration or a removal
 * through the view model's SetCutTransition. On attaching to the visual tree, the control restores
 * its collapsed preference and keeps its pixels-per-second scale in step with the content grid's
 * size.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using JalneTro.Classes;
using JalneTro.Controls;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views
{
    public partial class Timeline : UserControl
    {
        /// <summary>
        /// Static, so every timeline instance shares the same two cursor objects.
        /// </summary>
        private static readonly Cursor TrimCursor = new(StandardCursorType.SizeWestEast);        private static readonly Cursor RangeCursor = new(StandardCursorType.Hand);

        public Timeline()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            AttachedToVisualTree += OnAttachedToVisualTree;
            // The playhead is dragged to scrub; a click elsewhere on the timeline seeks there.
            _playhead = Playhead;
            Playhead.PointerPressed += OnPlayheadPointerPressed;
            Playhead.PointerMoved += OnPlayheadPointerMoved;
            Playhead.PointerReleased += OnPlayheadPointerReleased;
            PointerPressed += Timeline_OnPointerPressed;
            // Each edit passes the box's current text, which may be null, to UpdateSmartCutsTitle.
            SmartCutsTitleBox.TextChanged += (_, _) => UpdateSmartCutsTitle(SmartCutsTitleBox.Text);
            // Avalonia's GetObservable emits the current bounds on subscribe, so the scale is
            // built once here and again on every resize.
            SmartCutsRanges.GetObservable(BoundsProperty).Subscribe(BuildSmartCutsRuler);
        }

        /// <summary>
        /// Styles a button as the marker for one cut at track position x. Hover and menu state live
        /// in captured locals shared by the handlers below. UpdateMarker recomputes the marker's
        /// content, width and left edge from that state.
        /// </summary>
        private static void ConfigurePlainCutMarker(Button marker, double x, double trackWidth, TimelineViewModel timeline, TimelineViewModel.CutBoundary cut)
        {
            var caption = new Border
            {
                Background = Brush.Parse("#142235"),
                BorderBrush = Brush.Parse("#607B98"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Child = new TextBlock
                {
                    Text = "Add transition",
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush.Parse("#F5F8FF"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var pointerOver = false;
            var menuOpen = false;

            marker.Cursor = new Cursor(StandardCursorType.Hand);
            marker.BorderThickness = new Thickness(0);
            marker.Background = Brushes.Transparent;
            marker.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            marker.VerticalContentAlignment = VerticalAlignment.Stretch;
            AutomationProperties.SetName(marker, "Add transition");

            marker.PointerEntered += (_, _) =>
            {
                pointerOver = true;
                UpdateMarker();
            };
            marker.PointerExited += (_, _) =>
            {
                pointerOver = false;
                UpdateMarker();
            };
            // Focus needs no flag of its own, because UpdateMarker reads marker.IsFocused
            // directly.
            marker.GotFocus += (_, _) => UpdateMarker();
            marker.LostFocus += (_, _) => UpdateMarker();
            marker.Click += (_, _) =>
            {
                // A new menu is built on each click, so its check marks show the cut's transition
                // as it is at that moment.
                var menu = CreateTransitionMenu(timeline, cut);
                // The Closed handler clears menuOpen, so the marker collapses once the menu is
                // dismissed, unless it is still hovered or focused.
                menu.Closed += (_, _) =>
                {
                    menuOpen = false;
                    UpdateMarker();
                };
                menuOpen = true;
                UpdateMarker();
                menu.ShowAt(marker);
            };
            // Sets the collapsed width and position before the marker is first shown.
            UpdateMarker();

            void UpdateMarker()
            {
                var expanded = pointerOver || menuOpen || marker.IsFocused;
                marker.Content = expanded ? caption : null;
                // Centred on its cut and kept on the track; it widens while its caption shows.
                marker.Width = expanded ? 98 : 16;
                // Example: a marker at x=5, 16 wide, gives 5-8=-3, which clamps to 0. At x=390 on
                // a 400-wide track, expanded to 98, 390-49=341 clamps to 302. Math.Max keeps the
                // upper bound at 0 when the track is narrower than the marker.
                Canvas.SetLeft(marker, Math.Clamp(x - marker.Width / 2, 0, Math.Max(0, trackWidth - marker.Width)));
            }
        }

        /// <summary>
        /// Lists one item per CutTransitionKind in enum order and checks the cut's current kind.
        /// Choosing a kind keeps the existing duration, or uses 0.5 s when the cut has none.
        /// </summary>
        private static MenuFlyout CreateTransitionMenu(TimelineViewModel timeline, TimelineViewModel.CutBoundary cut)
        {
            var menu = new MenuFlyout();
            foreach (var kind in Enum.GetValues<CutTransitionKind>())
            {
                var item = new MenuItem { Header = CutTransition.Name(kind) };
                if (cut.Transition?.Kind == kind)
                {
                    item.Icon = new TextBlock { Text = "✓" };
                }
                item.Click += (_, _) => timeline.SetCutTransition(cut, kind, cut.Transition?.Seconds ?? 0.5);
                menu.Items.Add(item);
            }

            // The Duration and Remove entries appear only when the cut already has a transition.
            var transition = cut.Transition;
            if (transition is not null)
            {
                var duration = new MenuItem { Header = "Duration" };
                foreach (var seconds in new[] { 0.2, 0.35, 0.5, 0.75, 1.0, 1.5 })
                {
                    // Presets longer than the cut allows are skipped; a 0.6 s maximum leaves 0.2,
                    // 0.35 and 0.5.
                    if (seconds > cut.MaximumLength.TotalSeconds)
                    {
                        continue;
                    }
                    var option = new MenuItem { Header = $"{seconds:0.##} s" };
                    // Exact comparison, so a duration that matches no preset gets no check mark.
                    if (seconds == transition.Seconds)
                    {
                        option.Icon = new TextBlock { Text = "✓" };
                    }
                    option.Click += (_, _) => timeline.SetCutTransition(cut, transition.Kind, seconds);
                    duration.Items.Add(option);
                }

                var remove = new MenuItem { Header = "Remove transition" };
                remove.Click += (_, _) => timeline.SetCutTransition(cut, null, 0);

                menu.Items.Add(new Separator());
                // If every preset exceeds the maximum, the Duration submenu is left out, but the
                // separator and Remove still appear.
                if (duration.Items.Count > 0)
                {
                    menu.Items.Add(duration);
                }
                menu.Items.Add(remove);
            }
            return menu;
        }

        /// <summary>
        /// The bounds argument is not read; the scale is recomputed from the control's current
        /// state.
        /// </summary>
        private void BuildSmartCutsRuler(Rect bounds)
        {
            UpdateSmartCutsScale();
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Reapplied on every attach, so the control always reflects the stored preference.
            ApplyTimelineCollapsed(UserPreferences.TimelineCollapsed);
            _contentGrid = this.FindControl<Grid>("ContentGrid");
            if (_contentGrid is not null)
            {
                _contentGrid.GetObservable(BoundsProperty).Subscribe(_ => UpdatePixelsPerSecond());
            }
            // Runs even when ContentGrid is not found, so a scale is still computed.
            UpdatePixelsPerSecond();
        }

        /// <summary>
        /// Recomputes pixels per second; the bounds argument is not read.
        /// </summary>
        private void OnContentGridBoundsChanged(Rect bounds)
        {
            UpdatePixelsPerSecond();
        }
    }
}
