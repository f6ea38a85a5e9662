/*
 * Draws a spinner entirely in Render: six dots placed on a circle by the time elapsed since the
 * timer started, with no template or child controls. A DispatcherTimer ticks about 30 times a
 * second and only invalidates the visual, so each frame recomputes dot positions from the clock
 * instead of stepping stored state. The timer runs only while IsActive is true and the control is
 * attached to a visual tree. Attaching and IsActive changes go through UpdateTimer, and detaching
 * stops the timer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;

namespace JalneTro.Classes
{
    /// <summary>
    /// A busy spinner: a ring of dots in Foreground, turning while IsActive. EllipseOffset is the
    /// gap between the dots and the control's edge.
    /// </summary>
    public class ProgressRing : Control
    {
        /// <summary>
        /// Spacing and fade are both fractions of this count, so changing it changes them too.
        /// </summary>
        private const int DotCount = 6;

        public static readonly StyledProperty<IBrush?> ForegroundProperty =
            TemplatedControl.ForegroundProperty.AddOwner<ProgressRing>();

        public static readonly StyledProperty<bool> IsActiveProperty =
            AvaloniaProperty.Register<ProgressRing, bool>(nameof(IsActive), true);

        public static readonly StyledProperty<double> EllipseOffsetProperty =
            AvaloniaProperty.Register<ProgressRing, double>(nameof(EllipseOffset));

        // One turn a second.
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(1000.0 / 30) };
        /// <summary>
        /// Reset on each start so the leading dot begins at the top of the ring.
        /// </summary>
        private DateTime _started = DateTime.UtcNow;

        static ProgressRing()
        {
            // Foreground and EllipseOffset need no handler of their own, because a change only has
            // to trigger a redraw, and this registration does that.
            AffectsRender<ProgressRing>(ForegroundProperty, IsActiveProperty, EllipseOffsetProperty);
        }

        public ProgressRing()
        {
            _timer.Tick += (_, _) => InvalidateVisual();
        }

        public IBrush? Foreground
        {
            get => GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public bool IsActive
        {
            get => GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public double EllipseOffset
        {
            get => GetValue(EllipseOffsetProperty);
            set => SetValue(EllipseOffsetProperty, value);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            UpdateTimer();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _timer.Stop();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsActiveProperty)
                UpdateTimer();
        }

        private void UpdateTimer()
        {
            // VisualRoot is null before attachment. Setting IsActive on a detached control
            // therefore leaves the timer stopped until OnAttachedToVisualTree calls this again.
            if (IsActive && VisualRoot is not null)
            {
                _started = DateTime.UtcNow;
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        public override void Render(DrawingContext context)
        {
            if (!IsActive || Foreground is null)
                return;

            var size = Math.Min(Bounds.Width, Bounds.Height);
            var dot = Math.Max(2, size / 8);
            // Keeps whole dots inside the bounds. For 40 by 40 with offset 0, dot is 5 and radius
            // is 20 - 2.5 = 17.5. An offset that is too large makes radius zero or less, and
            // nothing is drawn.
            var radius = size / 2 - EllipseOffset - dot / 2;
            if (radius <= 0)
                return;

            var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
            // Fraction of the current revolution, from 0 up to 1, where 0 is the top of the
            // circle.
            var turn = (DateTime.UtcNow - _started).TotalSeconds % 1.0;
            // Dot i trails the leader by i/12 of a turn, 30 degrees each, so the six dots span 150
            // degrees while opacity falls 1, 5/6, down to 1/6.
            for (var i = 0; i < DotCount; i++)
            {
                // The leading dot is fully opaque, each one behind it fainter.
                var angle = (turn - i / (double)(DotCount * 2)) * 2 * Math.PI;
                // x uses sine and y subtracts cosine, so angle 0 points straight up and growing
                // angles move clockwise on a screen whose y axis grows downward.
                var position = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
                using (context.PushOpacity(1.0 - i / (double)DotCount))
                {
                    context.DrawEllipse(Foreground, null, position, dot / 2, dot / 2);
                }
            }
        }
    }
}
