using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
namespace JalneTro.ViewModels
{
    /// <summary>
    /// A clip on the timeline. Start and Duration place it on the timeline, while SourceStart,
    /// SourceEnd and SourceDuration locate its frames in the source file.
    /// </summary>
    public class ClipViewModel : ReactiveObject
    {
        private TimeSpan _start;
        private TimeSpan _duration;
        private TimeSpan _maxDuration;
        private bool _isSelected;
        private string _name;
        private string _overlayColor;
        public JalneTro.Rendering.ClipAudioSettings Audio { get; set; }
        public string WidgetId { get; set; }
        public Models.VideoEffectSettings VideoEffect { get; set; }
        public string Name
        {
            get => _name;
            internal set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public string OverlayColor
        {
            get => _overlayColor;
            internal set => this.RaiseAndSetIfChanged(ref _overlayColor, value);
        }
        public string ColorHex { get; }

        private double _thumbsTransformX;
        public double ThumbsTransformX
        {
            get => _thumbsTransformX;
            set => this.RaiseAndSetIfChanged(ref _thumbsTransformX, value);
        }
        public string SourcePath { get; set; } = "";
        public ObservableCollection<ThumbnailViewModel> Thumbnails { get; } = new();
        public TimeSpan OriginalDuration { get; set; }
        public TimeSpan Start
        {
            get => _start;
            set
            {
                this.RaiseAndSetIfChanged(ref _start, value);
            }
        }

        public TimeSpan Duration
        {
            get => _duration;
            set
            {
                this.RaiseAndSetIfChanged(ref _duration, value);
            }
        }

        public TimeSpan End => Start + Duration;


        public TimeSpan MaxDuration
        {
            get => _maxDuration;
            set => this.RaiseAndSetIfChanged(ref _maxDuration, value);
        }
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        // Where this clip's frames come from in the source file.
        // For a freshly-imported clip these equal [0, OriginalDuration] — the whole file.
        // A Split greys out the parent and gives the remainder its own (start, end).
        public TimeSpan SourceDuration { get; set; }
        public TimeSpan SourceStart { get; set; }
        public TimeSpan SourceEnd { get; set; }

        // Grows/shrinks this clip by trimming from whichever side the drag
        // rectangle's edge is on. trimLeft=true removes time from the START
        // (the "left-attached" rule: the clip stays anchored to its right
        // edge, all further-right clips don't move); trimLeft=false removes
        // from the END.
        //
        // Both directions block at the same place: once the clip has no
        // more source material in the direction being dragged, it stops
        // shrinking - there is nothing left to remove. There is no longer
        // a "max" stretch ceiling; the user can grow all the way back to
        // the file's true length from their current state.
        internal TimeSpan VideoSourceLength =>
            SourceDuration > TimeSpan.Zero ? SourceDuration : OriginalDuration;

        public bool IsTrimmedAtBeginning => Start > TimeSpan.Zero;

        /// <summary>
        /// When SourceDuration is still zero this is false for any clip.
        /// </summary>
        public bool IsTrimmedAtEnd => End < SourceDuration;

        public bool IsMiddlePiece => IsTrimmedAtBeginning && IsTrimmedAtEnd;

        /// <summary>
        /// Example of a right trim: source length 10s, start 2s, duration 5s, delta +1s gives
        /// duration 6s at start 2s (limit 8s). Example of a left trim: end 7s, delta -3s gives a
        /// raw 8s, clamped to 7s, so start becomes 0s.
        /// </summary>
        internal (TimeSpan SourceStart, TimeSpan Duration) GetVideoTrim(
            TimeSpan initialSourceStart,
            TimeSpan initialDuration,
            TimeSpan delta,
            TimeSpan minimum,
            bool trimLeft)
        {
            var sourceLength = VideoSourceLength;
            var initialSourceEnd = initialSourceStart + initialDuration;
            // BeginClipSize may have recorded an explicit end further right than expected for pipeline.
            if (sourceLength > TimeSpan.Zero && initialSourceEnd > sourceLength)
                initialSourceEnd = sourceLength;

            // Growing outwards (delta > 0): limited by however much source
            // material exists in that direction. Shrinking (delta <= 0):
            // limited by `minimum` on either edge.
            var headroom = trimLeft
                ? initialSourceEnd
                : sourceLength > TimeSpan.Zero
                    ? sourceLength - initialSourceStart
                    : initialDuration;
            // Negative headroom occurs when the start lies past the source length; it becomes zero
            // so the clip cannot grow.
            var growLimit = headroom < TimeSpan.Zero ? TimeSpan.Zero : headroom;
            // Keeps the lower bound at or below the upper one, because Math.Clamp throws when min
            // exceeds max.
            var minLimit = minimum < growLimit ? minimum : growLimit;

            var rawDuration = trimLeft ? initialDuration - delta : initialDuration + delta;
            var newDuration = TimeSpan.FromTicks(
                Math.Clamp(rawDuration.Ticks, minLimit.Ticks, growLimit.Ticks));

            // Left trim keeps the tail fixed; right trim keeps the head fixed.
            var newSourceStart = trimLeft
                ? initialSourceEnd - newDuration
                : initialSourceStart;

            return (newSourceStart, newDuration);
        }
        /// <summary>
        /// Count is ceil(width / cell width), with the cell width taken as at least 1px. For
        /// example, 250px with 100px cells gives 3 thumbnails at Start, Start+D/2 and Start+D.
        /// </summary>
        public void RegenerateThumbnailTimeline(double clipWidthPx, double desiredThumbCellWidthPx)
        {
            int requestedThumbnails = (int)Math.Ceiling(clipWidthPx / Math.Max(1.0, desiredThumbCellWidthPx));
            if (requestedThumbnails < 1) requestedThumbnails = 1;

            // Cleared before the duration check, so a zero-length clip ends with no thumbnails.
            Thumbnails.Clear();

            if (Duration <= TimeSpan.Zero)
                return;

            if (requestedThumbnails == 1)
            {
                Thumbnails.Add(new ThumbnailViewModel
                {
                    SourceTime = Start + TimeSpan.FromTicks(SourceDuration.Ticks / 2)
                });
                return;
            }

            // Divide by N-1 intervals so the last thumbnail lands on the end
            long tickInterval = Duration.Ticks / (requestedThumbnails - 1);

            // Generate normally spaced thumbnails
            for (int i = 0; i < requestedThumbnails; i++)
            {
                TimeSpan relativeOffset = Start + TimeSpan.FromTicks(tickInterval * i);

                Thumbnails.Add(new ThumbnailViewModel
                {
                    SourceTime = relativeOffset,
                });
            }
        }

        /// <summary>
        /// Timestamps are in milliseconds, and each SourceTime is stored relative to the clip's
        /// source start. Example: SourceStart 2s with Duration 4s selects items from 2000 to 6000
        /// ms and targets 4000 ms.
        /// </summary>
        public void LoadTimelineThumbnails(IEnumerable<Models.TimelineItem> timelineItems)
        {
            var newThumbnails = new List<ThumbnailViewModel>();
            double sourceStart = SourceStart.TotalMilliseconds;
            double sourceEnd = (SourceStart + Duration).TotalMilliseconds;
            double targetMs = (sourceStart + sourceEnd) / 2.0;

            Models.TimelineItem nearest = null;
            foreach (var tl in timelineItems)
            {
                if (tl.Img != null && (nearest == null ||
                    Math.Abs(tl.TimeStamp - targetMs) < Math.Abs(nearest.TimeStamp - targetMs)))
                    nearest = tl;

                if (tl.TimeStamp >= sourceStart && tl.TimeStamp <= sourceEnd)
                    newThumbnails.Add(new ThumbnailViewModel
                    {
                        SourceTime = TimeSpan.FromMilliseconds(tl.TimeStamp - sourceStart),
                        Img = tl.Img
                    });

                // Relies on the items being in ascending TimeStamp order. Items after this point
                // are never examined, not even as the nearest image.
                if (tl.TimeStamp > sourceEnd) break;
            }

            // When nothing in range has an image, the closest imaged item is shown at offset zero
            // so a clip with real length is not left blank.
            if (nearest != null && newThumbnails.All(thumb => thumb.Img == null) && Duration > TimeSpan.Zero)
                newThumbnails.Insert(0, new ThumbnailViewModel { SourceTime = TimeSpan.Zero, Img = nearest.Img });

            // Guard against the LoadTimelineThumbnails() → ClipsCollectionView
            // AttachedToLogicalTree → LoadTimelineThumbnails() loop: a second pass
            // must not rebuild the collection when nothing is about to change.
            if (newThumbnails.Count == Thumbnails.Count &&
                newThumbnails.Zip(Thumbnails).All(pair =>
                    pair.Item1.SourceTime == pair.Item2.SourceTime &&
                    ReferenceEquals(pair.Item1.Img, pair.Item2.Img)))
                return;

            // The collection is only rebuilt when the set of thumbnails has actually changed.
            Thumbnails.Clear();
            foreach (var item in newThumbnails)
                Thumbnails.Add(item);

        }


        /// <summary>
        /// Fields are assigned directly, so construction raises no change notifications.
        /// SourceDuration stays zero, which makes VideoSourceLength fall back to OriginalDuration.
        /// </summary>
        public ClipViewModel(string name, TimeSpan start, TimeSpan duration, string colorHex)
        {
            Name = name;
            _start = start;
            _duration = duration;
            _maxDuration = duration;
            OriginalDuration = duration;
            SourceEnd = duration;
            ColorHex = colorHex;
            // With no App.ViewModel the list is empty and the clip starts without thumbnails.
            // Thumbnails are computed with SourceStart still zero, so a caller that sets
            // SourceStart afterwards must reload them.
            var Timelines = App.ViewModel?.Timelines?.ToList() ?? new List<Models.TimelineItem>();
            LoadTimelineThumbnails(Timelines);
        }
    }
}
