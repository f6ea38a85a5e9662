/*
 * Models one clip on the editing timeline: a start, a duration and a max duration that raise
 * change notifications, plus source-relative bounds and a list of thumbnails. The thumbnail list
 * is filled in one of two ways. RegenerateThumbnailTimeline spreads empty time slots evenly across
 * a pixel width. LoadTimelineThumbnails copies images from timeline items that fall inside the
 * clip's source window. The constructor sets SourceEnd to the initial duration and loads
 * thumbnails from the application's timeline, if one exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;
using JalneTro.Models;

namespace JalneTro.ViewModels
{
	public class ClipViewModel : ReactiveObject
	{
		public string Name { get; }

		public ObservableCollection<ThumbnailViewModel> Thumbnails { get; } = new();

		public string SourcePath { get; set; } = "";

		public TimeSpan SourceDuration { get; set; }
		public TimeSpan SourceStart { get; set; }
		public TimeSpan SourceEnd { get; set; }
		public string ColorHex { get; }

		private double _thumbsTransformX;
		public double ThumbsTransformX
		{
			get => _thumbsTransformX;
			set => this.RaiseAndSetIfChanged(ref _thumbsTransformX, value);
		}
		
		private TimeSpan _start;
		public TimeSpan Start
		{
			get => _start;
			set => this.RaiseAndSetIfChanged(ref _start, value);
		}

		private TimeSpan _duration;
		public TimeSpan Duration
		{
			get => _duration;
			set => this.RaiseAndSetIfChanged(ref _duration, value);
		}

		public TimeSpan End => Start + Duration;

		public bool IsTrimmedAtBeginning => Start > TimeSpan.Zero;
		/// <summary>
		/// SourceDuration defaults to zero and is assigned from outside, so until it is set this is
		/// always false.
		/// </summary>
		public bool IsTrimmedAtEnd => End < SourceDuration;
		public bool IsMiddlePiece => IsTrimmedAtBeginning && IsTrimmedAtEnd;
		
		private TimeSpan _maxDuration;
		public TimeSpan MaxDuration
		{
			get => _maxDuration;
			set => this.RaiseAndSetIfChanged(ref _maxDuration, value);
		}
		public TimeSpan OriginalDuration { get; set; }

		private bool _isSelected;
		public bool IsSelected
		{
			get => _isSelected;
			set => this.RaiseAndSetIfChanged(ref _isSelected, value);
		}

		public void RegenerateThumbnailTimeline(
			double clipWidthPx,
			double desiredThumbCellWidthPx)
		{
			// Example: a width of 300 px with 80 px cells gives 3.75, which rounds up to 4. A cell
			// width below 1 px is treated as 1 to avoid dividing by zero.
			int maxThumbs = (int)Math.Ceiling(clipWidthPx / Math.Max(1.0, desiredThumbCellWidthPx));
			// A zero or negative clip width makes the ceiling 0 or less, so at least one slot is
			// forced.
			if (maxThumbs < 1) maxThumbs = 1;

			Thumbnails.Clear();

			// The list is cleared first, so a clip with no positive duration ends up with no
			// thumbnails.
			if (Duration <= TimeSpan.Zero)
				return;

			if (maxThumbs == 1)
			{
				Thumbnails.Add(new ThumbnailViewModel
				{
					SourceTime = Start + TimeSpan.FromTicks(SourceDuration.Ticks / 2)
				});
				return;
			}

			// Integer tick division: 10 s over 4 slots gives a spacing of about 3.33 s, so the
			// slots sit at Start, +3.33, +6.67 and +10 s, with the last one at or just short of
			// End.
			long spacingTicks = Duration.Ticks / (maxThumbs - 1);

			for (int i = 0; i < maxThumbs; i++)
			{
				var t = Start + TimeSpan.FromTicks(spacingTicks * i);

				Thumbnails.Add(new ThumbnailViewModel
				{
					SourceTime = t
				});
			}
		}
        public void LoadTimelineThumbnails(IEnumerable<TimelineItem> timelineItems)
{
    Thumbnails.Clear();

    // The window starts at SourceStart and spans Duration, both converted to milliseconds to match
    // TimelineItem.TimeStamp.
    double sourceStartMs = SourceStart.TotalMilliseconds;
    double sourceEndMs = (SourceStart + Duration).TotalMilliseconds;

    foreach (var item in timelineItems)
    {
        if (item.TimeStamp < sourceStartMs)
            continue;

        // Stopping at the first late item assumes timelineItems are in ascending TimeStamp order.
        if (item.TimeStamp > sourceEndMs)
            break;

        Thumbnails.Add(new ThumbnailViewModel
        {
            SourceTime = TimeSpan.FromMilliseconds(item.TimeStamp - sourceStartMs),
            Img = item.Img
        });
    }
}

public ClipViewModel(string name, TimeSpan start, TimeSpan duration, string colorHex)
{
    Name = name;
    _start = start;
    _duration = duration;
    _maxDuration = duration;
    OriginalDuration = duration;
    SourceEnd = duration;

    ColorHex = colorHex;

    // ToList takes a snapshot of the timeline. With no app view model or timeline, an empty list
    // is used and no thumbnails are loaded.
    var timeline =
        App.ViewModel?.Timelines?.ToList()
        ?? new List<TimelineItem>();

    LoadTimelineThumbnails(timeline);
}
}
}
