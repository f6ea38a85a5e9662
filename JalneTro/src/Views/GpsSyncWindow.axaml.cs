/*
 * Lets the user match a video to its GPS track by choosing a time offset. The player's position
 * drives the video cursor, and while linked the GPS cursor follows it through the draft offset.
 * Moving the GPS cursor by hand unlinks the two, so a matching moment can be picked and aligned.
 * Offset edits go through Change, which cancels any running video-assisted suggestion. Seeks are
 * merged into one running task that Play and Save wait on, and Save passes the draft offset to the
 * caller's callback before closing with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalneTro.Models;

namespace JalneTro.Views;

public partial class GpsSyncWindow : Window
{
    private readonly Alvilix.ME.MediaElement media; private readonly Func<double, Task> save;
    private readonly string sourcePath; private readonly double duration;
    private readonly GpsSyncDraft draft = new(0); private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private IReadOnlyList<(double Seconds, double Speed)> samples = [];
    /// <summary>
    /// While linked is true, Refresh moves the GPS cursor to the mapped video time. The updating
    /// flag is set during those programmatic cursor writes so the Changed handlers ignore them.
    /// </summary>
    private bool linked = true, updating;
    private bool busy, closed;
    /// <summary>
    /// pendingSeek holds only the newest requested position, and seekTask is the single loop that
    /// serves it.
    /// </summary>
    private double? pendingSeek;
    private Task seekTask = Task.CompletedTask;
    private CancellationTokenSource? syncAnalysis;
    private IDisposable? previewBinding;
    public GpsSyncWindow() => InitializeComponent();
    /// <summary>
    /// Opens on the given player and video with the current offset. The GPS track is the loaded
    /// telemetry: seconds on the GPS clock (video time plus offset) and speed in km/h. save gets
    /// the chosen offset; the window closes with true once it succeeds.
    /// </summary>
    public GpsSyncWindow(Alvilix.ME.MediaElement media, string sourcePath, double duration, double offset, Func<double, Task> save) : this()
    {
        this.media = media; this.sourcePath = sourcePath; this.duration = duration; this.save = save;
        draft = new GpsSyncDraft(offset);
        var telemetry = Alvilix.Metrics.Telemetry.Instance;
        // Points without a time are dropped, and the rest are sorted by seconds, because SpeedAt
        // relies on that order for its binary search.
        samples = (telemetry.TelemetryData ?? []).Where(point => point.Time.HasValue)
            .Select(point => ((telemetry.GetVideoTime(point) + telemetry.EffectiveSyncOffset).TotalSeconds, point.GroundSpeed))
            .OrderBy(sample => sample.Item1).ToArray();
        VideoCursor.Maximum = Math.Max(1, duration);
        // The range is at least 1 second, so an empty track still gives the slider a usable range.
        GpsCursor.Maximum = Math.Max(1, samples.Count > 0 ? samples[^1].Seconds : 1);
        SpeedGraph.Samples = samples.Select(sample => (sample.Seconds, sample.Speed)).ToArray();
        SpeedGraph.Duration = GpsCursor.Maximum;
        SpeedGraph.Scrubbed += seconds => GpsCursor.Value = seconds;
        // A suggestion needs at least two samples to compare against.
        SuggestSyncButton.IsEnabled = samples.Count > 1;
        if (samples.Count == 0) Status.Text = "Import GPS data for this video first.";
        // The player's picture is shown as it changes; the timer keeps cursors and labels current.
        previewBinding = Observable.Interval(TimeSpan.FromMilliseconds(40))
            .Subscribe(_ => Dispatcher.UIThread.Post(() => Preview.Source = media.ViewModel?.BitmapImage));
        timer.Tick += (_, _) => Refresh();
        Opened += (_, _) => { timer.Start(); Refresh(); };
        Closed += (_, _) => { closed = true; timer.Stop(); syncAnalysis?.Cancel(); previewBinding?.Dispose(); };
    }
    private static string Clock(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\.f");
    /// <summary>
    /// This is a lower-bound search: it returns the speed of the first sample at or after the given
    /// second, or of the last sample if none is later. For samples at 0, 1 and 2 s, a query of 1.5
    /// ends with low = 2. The caller must ensure samples is not empty.
    /// </summary>
    private double SpeedAt(double seconds)
    {
        var low = 0; var high = samples.Count - 1;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (samples[middle].Seconds < seconds) low = middle + 1; else high = middle;
        }
        return samples[low].Speed;
    }
    private void Refresh()
    {
        if (media is null || closed || samples.Count == 0) return;
        updating = true;
        // The video cursor is only updated from the player when no seek is in flight, so it does
        // not jump back to a stale position while the user drags.
        if (seekTask.IsCompleted) VideoCursor.Value = media.ActualPosition?.TotalSeconds ?? 0;
        var mapped = draft.GpsTime(VideoCursor.Value);
        if (linked) GpsCursor.Value = Math.Clamp(mapped, 0, GpsCursor.Maximum);
        updating = false;
        VideoTime.Text = "Video " + Clock(VideoCursor.Value);
        GpsTime.Text = "GPS " + Clock(GpsCursor.Value);
        LinkLabel.Text = linked ? "Linked preview" : "Choose a matching GPS moment";
        SpeedGraph.CursorSeconds = GpsCursor.Value;
        SpeedGraph.InvalidateVisual();
        Preview.InvalidateVisual();
        PlayButton.Content = media.IsPlaying ? "Pause" : "Play";
        // When linked and the mapped time falls outside the track, no speed is shown, since the
        // clamped cursor would report an edge sample.
        SpeedLabel.Text = !linked || (mapped >= 0 && mapped <= samples[^1].Seconds) ? $"{SpeedAt(GpsCursor.Value):0.0} km/h" : "No GPS at this moment";
        AlignmentLabel.Text = Math.Abs(draft.Offset) < 0.0005 ? "GPS starts with the video" : $"GPS events appear {Math.Abs(draft.Offset):0.0}s {(draft.Offset > 0 ? "earlier" : "later")}";
    }
    private void VideoCursor_Changed(object? sender, RoutedEventArgs e)
    {
        if (updating || media is null || closed) return;
        pendingSeek = VideoCursor.Value;
        // Only one seek loop runs at a time. For example, dragging to 10, 11 and 12 while the seek
        // to 10 is awaited leaves only 12 to seek next.
        if (seekTask.IsCompleted) seekTask = SeekPendingAsync();
    }
    private async Task SeekPendingAsync()
    {
        try
        {
            await media.Pause();
            while (pendingSeek is { } seconds && !closed)
            {
                pendingSeek = null;
                await media.Seek(TimeSpan.FromSeconds(seconds));
            }
        }
        catch (Exception ex)
        {
            Status.Text = "Could not seek the video. Try again.";
            App.Log.Error("GPS sync seek failed.", ex);
        }
    }
    private async void GpsCursor_Changed(object? sender, RoutedEventArgs e)
    {
        if (updating || media is null) return;
        // Unlinking stops Refresh from pulling the GPS cursor back, and pausing keeps the video on
        // the frame being matched.
        linked = false; Refresh();
        try { if (media.IsPlaying) await media.Pause(); } catch (Exception ex) { App.Log.Error("Could not pause while matching GPS.", ex); }
    }
    private async void Play_Click(object? sender, RoutedEventArgs e)
    {
        if (media is null) return;
        try
        {
            // This waits for pending seeks so that playback starts from the last scrubbed
            // position.
            await seekTask;
            if (media.IsPlaying) await media.Pause(); else await media.Play();
        }
        catch (Exception ex) { Status.Text = "Playback could not start. Try scrubbing the video."; App.Log.Error("GPS sync playback failed.", ex); }
    }
    private void Change(Action change)
    {
        try
        {
            // A running suggestion is cancelled so its result cannot overwrite this manual edit.
            syncAnalysis?.Cancel();
            change();
            linked = true;
            Status.Text = "";
            Refresh();
        }
        catch (ArgumentOutOfRangeException) { Status.Text = "These moments are too far apart. Choose points within seven days."; }
    }
    private void Align_Click(object? sender, RoutedEventArgs e) => Change(() => draft.Align(VideoCursor.Value, GpsCursor.Value));
    /// <summary>
    /// A positive nudge matches the label's "earlier" wording for a positive offset.
    /// </summary>
    private void Earlier_Click(object? sender, RoutedEventArgs e) => Change(() => draft.Nudge(0.1));
    private void Later_Click(object? sender, RoutedEventArgs e) => Change(() => draft.Nudge(-0.1));
    private async void SuggestSync_Click(object? sender, RoutedEventArgs e)
    {
        // A non-null syncAnalysis marks a suggestion in progress, which blocks a second run.
        if (sourcePath is null || syncAnalysis is not null || busy) return;
        using var analysis = new CancellationTokenSource();
        syncAnalysis = analysis;
        SuggestSyncButton.IsEnabled = false;
        Status.Text = "Checking the video against your GPS track…";
        // The offset is read on the UI thread before the background work starts. Speeds are
        // divided by 3.6 to turn km/h into m/s.
        var offset = draft.Offset;
        try
        {
            var suggestion = await Task.Run(() => JalneTro.Helpers.VideoGpsSync.Suggest(sourcePath, duration, samples.Select(sample => (sample.Seconds, sample.Speed / 3.6)).ToArray(), offset, analysis.Token));
            // The result is discarded if the window closed or a manual edit or Save cancelled this
            // run.
            if (closed || analysis.IsCancellationRequested) return;
            if (suggestion is double value)
            {
                draft.SetOffset(value);
                linked = true;
                Refresh();
                Status.Text = "Suggested sync is ready. Preview it, then choose Save sync to apply it.";
            }
            else Status.Text = "No clear match nearby. Align a recognizable moment, then try again.";
        }
        catch (OperationCanceledException) when (analysis.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!closed && !analysis.IsCancellationRequested)
            {
                Status.Text = "Video-assisted sync could not finish. You can still align it manually.";
                App.Log.Error("Video-assisted GPS sync failed.", ex);
            }
        }
        finally
        {
            // This is cleared before the using disposes the token source, so later Cancel calls
            // never reach a disposed source.
            syncAnalysis = null;
            if (!closed) SuggestSyncButton.IsEnabled = true;
        }
    }
    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || save is null) return;
        // Cancelling first stops a late suggestion from changing the offset after it has been
        // saved. busy also blocks Cancel_Click and a second save.
        syncAnalysis?.Cancel();
        busy = true; SaveButton.IsEnabled = false;
        try
        {
            await seekTask;
            await media.Pause();
            await save(draft.Offset);
            busy = false;
            Close(true);
        }
        catch (Exception ex) { Status.Text = "Sync could not be saved. Please try again."; App.Log.Error("GPS sync save failed.", ex); }
        finally { busy = false; SaveButton.IsEnabled = true; }
    }
    /// <summary>
    /// Closing is refused while a save is in progress.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) { if (!busy) Close(false); }
}
