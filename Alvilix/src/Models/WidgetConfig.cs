using System.Collections.Generic;
using System.Linq;

namespace Alvilix.Models
{
    public class WidgetConfig
    {
        public string? TimelineId { get; set; }
        public List<WidgetTimeRange>? VisibilityRanges { get; set; }
        public string? Type { get; set; }
        public List<string>? PropName { get; set; }
        public List<string>? PropValue { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Rate { get; set; }
        public List<string>? Shapes { get; set; }
        public bool IsDeleted { get; set; }
        public double? Opacity { get; set; }
        public double Rotation { get; set; }
        public double? VisibleFromSeconds { get; set; }
        public double? VisibleUntilSeconds { get; set; }
        public double? CanvasReferenceWidth { get; set; }
        public double? CanvasReferenceHeight { get; set; }
        public string AnimationIn { get; set; } = "none";
        public string AnimationOut { get; set; } = "none";
        public double AnimationInDuration { get; set; } = 0.3;
        public double AnimationOutDuration { get; set; } = 0.3;
        public string AnimationInDirection { get; set; } = "up";
        public string AnimationOutDirection { get; set; } = "up";

        /// <summary>
        /// Returns true if this widget is active at the given timeline position.
        /// When VisibilityRanges is populated it is the authoritative source.
        /// When VisibilityRanges is null, falls back to the legacy VisibleFromSeconds
        /// / VisibleUntilSeconds single-window behavior for backwards compatibility.
        /// </summary>
        public bool IsVisibleAt(double timelineSeconds)
        {
            // Deletion overrides every range.
            if (IsDeleted) return false;

            // An empty but non-null list hides the widget at every time; only null falls back to
            // the legacy window. Each range includes its start and excludes its end, so Start 2,
            // End 5 shows at 2.0 and hides at 5.0.
            if (VisibilityRanges != null)
                return VisibilityRanges.Any(r =>
                    timelineSeconds >= r.Start && timelineSeconds < r.End);

            // Legacy fallback — single global window.
            if (VisibleFromSeconds.HasValue && timelineSeconds < VisibleFromSeconds.Value)
                return false;
            // The legacy end bound is also exclusive, matching the ranges.
            if (VisibleUntilSeconds.HasValue && timelineSeconds >= VisibleUntilSeconds.Value)
                return false;

            // With neither legacy bound set, the widget shows for the whole timeline.
            return true;
        }
    }
}
