using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using JalneTro.Helpers;

namespace JalneTro.Controls
{
    /// <summary>
    /// Draws the ranges of a Smart Cuts review over the source filmstrip: skipped ranges dimmed,
    /// kept ranges outlined, the selected one highlighted, a handle on each boundary between two
    /// ranges. The source duration spans the control's width; ToX and ToSourceTime map between the
    /// two.
    /// </summary>
    public class SmartCutsRangesControl : Control
    {
        private static readonly IBrush SkippedBrush = new SolidColorBrush(Color.Parse("#B30E141B"));
        private static readonly IPen KeptPen = new Pen(new SolidColorBrush(Color.Parse("#8054749C")), 1);
        private static readonly IPen SelectedPen = new Pen(new SolidColorBrush(Color.Parse("#F7D569")), 2);
        private static readonly IBrush BoundaryBrush = new SolidColorBrush(Color.Parse("#ECF5FF"));

        private IReadOnlyList<SmartCutRange> _ranges = [];
        private TimeSpan _duration;
        private int _selected = -1;

        /// <summary>
        /// Shows these ranges of a source of the given duration, with the range at index selected
        /// (none when out of range).
        /// </summary>
        internal void Display(IReadOnlyList<SmartCutRange> ranges, TimeSpan duration, int selected)
        {
            _ranges = ranges;
            _duration = duration;
            _selected = selected;
            InvalidateVisual();
        }

        /// <summary>
        /// The x of a source time; 0 before anything is displayed.
        /// </summary>
        public double ToX(TimeSpan sourceTime)
        {
            return _duration <= TimeSpan.Zero ? 0 : sourceTime.TotalSeconds / _duration.TotalSeconds * Bounds.Width;
        }

        /// <summary>
        /// The source time at an x, held within the source.
        /// </summary>
        public TimeSpan ToSourceTime(double x)
        {
            return Bounds.Width <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Clamp(x / Bounds.Width, 0, 1) * _duration.TotalSeconds);
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            // The transparent fill makes the whole strip take the pointer.
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            var height = Bounds.Height;
            for (var i = 0; i < _ranges.Count; i++)
            {
                var range = _ranges[i];
                var left = ToX(range.Start);
                var rect = new Rect(left, 0, Math.Max(0, ToX(range.End) - left), height);
                if (range.Keep)
                    context.DrawRectangle(null, KeptPen, rect.Deflate(0.5));
                else
                    context.FillRectangle(SkippedBrush, rect);
                if (i > 0)
                    context.FillRectangle(BoundaryBrush, new Rect(left - 1, 0, 2, height));
            }

            if (_selected >= 0 && _selected < _ranges.Count)
            {
                var range = _ranges[_selected];
                var left = ToX(range.Start);
                context.DrawRectangle(null, SelectedPen, new Rect(left, 0, Math.Max(0, ToX(range.End) - left), height).Deflate(1));
            }
        }
    }
}
