/*
 * Serializable shape of a saved timeline, holding the playhead, total duration, optional history
 * stacks, active plans, tracks and video cut segments; each TrackSaveModel stores one track's
 * name, clips, height and base-video flag.
 */
namespace JalneTro.ViewModels
{
    using System;
    using System.Collections.Generic;
    using JalneTro.Models;

    public class TimelineSaveModel
    {
        public TimeSpan Playhead { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public bool InitialTotalDurationSet { get; set; }
        /// <summary>
        /// History and plans may be null, while the lists start empty, so a new model serializes
        /// empty arrays for them.
        /// </summary>
        public List<TimelineSnapshot>? UndoHistory { get; set; }
        public List<TimelineSnapshot>? RedoHistory { get; set; }
        public StoryPlan? ActiveStoryPlan { get; set; }
        public TelemetrySpeedPlan? ActiveSpeedPlan { get; set; }
        public List<TrackSaveModel> Tracks { get; set; } = [];
        public List<Segment> VideoCutSegments { get; set; } = [];
    }

    public class TrackSaveModel
    {
        public string Name { get; set; } = "";
        public List<ClipSaveModel> Clips { get; set; } = [];
        public bool IsBaseVideo { get; set; } = false;
        public double Height { get; set; }
    }
}
