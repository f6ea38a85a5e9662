using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Alvilix.ME;
using Alvilix.ME.Common;
using static Alvilix.ME.Utilities;
using Alvilix.Metrics;
using Alvilix.MP4Reader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using Avalonia.Fonts.Inter;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Rendering;
using JalneTro.ViewModels;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net.Http;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

#if WINDOWS
using Avalonia.Controls.Presenters;
using Microsoft.Win32;
#else
using Avalonia.Platform;
using System.Threading.Channels;
#endif

namespace JalneTro.Views;

public partial class MainWindow : Window
{
    private void UpdateStoryOverlayBounds(StoryTitlePosition? titlePosition = null)
    {
        var element = App.ViewModel?.MediaElement;

        if (element is null || element.Bounds.Width <= 0 || element.Bounds.Height <= 0)
            return;

        int naturalWidth = element.NaturalVideoWidth;
        int naturalHeight = element.NaturalVideoHeight;

        if (naturalWidth <= 0 || naturalHeight <= 0)
            return;

        var containerWidth = element.Bounds.Width;
        var containerHeight = element.Bounds.Height;

        // Player uses Stretch="Uniform", preserving aspect ratio.
        var scale = Math.Min(containerWidth / naturalWidth, containerHeight / naturalHeight);

        var videoWidth = naturalWidth * scale;
        var videoHeight = naturalHeight * scale;

        var contentLeft = (containerWidth - videoWidth) / 2;
        var contentTop = (containerHeight - videoHeight) / 2;

        StoryFadeOverlay.HorizontalAlignment = HorizontalAlignment.Left;
        StoryFadeOverlay.VerticalAlignment = VerticalAlignment.Top;
        StoryFadeOverlay.Width = videoWidth;
        StoryFadeOverlay.Height = videoHeight;
        StoryFadeOverlay.Margin = new Thickness(contentLeft, contentTop, 0, 0);

        double inset = videoWidth * 0.045;
        double verticalInset = videoHeight * 0.075;

        var position = titlePosition
            ?? App.ViewModel?.TL?.ViewModel?.ActiveStoryPlan?.Treatment.TitlePosition
            ?? StoryTitlePosition.BottomLeft;
        bool left = position is StoryTitlePosition.TopLeft or StoryTitlePosition.MiddleLeft or StoryTitlePosition.BottomLeft;
        bool right = position is StoryTitlePosition.TopRight or StoryTitlePosition.MiddleRight or StoryTitlePosition.BottomRight;
        bool top = position is StoryTitlePosition.TopLeft or StoryTitlePosition.TopCenter or StoryTitlePosition.TopRight;
        bool bottom = position is StoryTitlePosition.BottomLeft or StoryTitlePosition.BottomCenter or StoryTitlePosition.BottomRight;

        StoryTitleOverlay.HorizontalAlignment = left ? HorizontalAlignment.Left : right ? HorizontalAlignment.Right : HorizontalAlignment.Center;
        StoryTitleOverlay.VerticalAlignment = top ? VerticalAlignment.Top : bottom ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        StoryTitleOverlay.Margin = new Thickness(
            left ? contentLeft + inset : 0,
            top ? contentTop + verticalInset : 0,
            right ? contentLeft + inset : 0,
            bottom ? contentTop + verticalInset : 0);
        StoryTitleOverlay.MaxWidth = Math.Max(180, videoWidth * 0.72);
    }

    private void OnMediaStateChanged(object? sender, MediaStateChangedEventArgs e)
    {
        var player = sender as MediaElement;
        var viewModel = App.ViewModel;
        viewModel.PlaybackProgressState = e.MediaState switch
        {
            MediaPlaybackState.Close or MediaPlaybackState.Stop =>
                TaskbarItemProgressState.None,
            MediaPlaybackState.Manual or MediaPlaybackState.Pause =>
                TaskbarItemProgressState.Paused,
            MediaPlaybackState.Play =>
                player.IsSeekable ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.Indeterminate,
            _ => TaskbarItemProgressState.None
        };
    }

    private void OnMediaFailed(object? sender, MediaFailedEventArgs e)
    {
        string category = e.ErrorException is TimeoutException ? "Timeout" : "General";
        CxMessageBox.Show($"Media Failed ({category}): {e.ErrorException.GetType()}\r\n{e.ErrorException.Message}", MsBox.Avalonia.Enums.Icon.Error);
    }

    private void InitializeSpeedEnhancementSuggestion()
    {
        Media.MediaOpened += (_, _) => Dispatcher.UIThread.Post(RefreshSpeedEnhancementSuggestion);
        Media.MediaClosed += (_, _) => Dispatcher.UIThread.Post(RefreshSpeedEnhancementSuggestion);
        Loaded += (_, _) =>
        {
            if (speedSuggestionViewModel is not null || App.ViewModel is not { } viewModel) return;
            speedSuggestionViewModel = viewModel;
            viewModel.PropertyChanged += SpeedSuggestionProjectChanged;
            Telemetry.Instance.OnStaticValuesChanged += SpeedSuggestionTelemetryChanged;
            RefreshSpeedEnhancementSuggestion();
        };
        Unloaded += (_, _) =>
        {
            if (speedSuggestionViewModel is { } viewModel)
            {
                viewModel.PropertyChanged -= SpeedSuggestionProjectChanged;
                Telemetry.Instance.OnStaticValuesChanged -= SpeedSuggestionTelemetryChanged;
                speedSuggestionViewModel = null;
            }

            ClearSpeedEnhancementSuggestion();
        };
    }

    private void SpeedSuggestionProjectChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.SelectedGalleryItem) or nameof(MainWindowViewModel.IsExporting))
            Dispatcher.UIThread.Post(RefreshSpeedEnhancementSuggestion);
    }

    private void SpeedSuggestionTelemetryChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(RefreshSpeedEnhancementSuggestion);
    }

    private void ClearSpeedEnhancementSuggestion()
    {
        speedSuggestionAnalysis?.Cancel();
        speedSuggestionAnalysis = null;
        analyzedTelemetry = null;
        suggestedSpeedGaps = null;
        SpeedEnhancementSuggestion.IsVisible = false;
    }

    private TelemetrySuggestionInput? CurrentTelemetrySuggestionInput()
    {
        if (speedSuggestionViewModel is not { } project || project.SelectedGalleryItem is not { } item ||
            project.IsExporting || VideoSwitchCover.IsVisible || !Media.IsOpen || !Media.HasVideo ||
            Telemetry.Instance.EstimatedSpeedGapCount > 0)
            return null;

        var duration = Media.NaturalDuration is { } naturalDuration
            ? naturalDuration.TotalSeconds
            : item.DurationSeconds;
        if (!double.IsFinite(duration) || duration <= 0) return null;

        try
        {
            string originalPath = item.VideoFilePath;
            string editedPath = item.EffectiveVideoFilePath;
            var telemetry = Telemetry.Instance;
            if (telemetry.HasTelemetry)
            {
                var source = telemetry.GetSpeedEnhancementSource();
                if (source is null || !SamePath(originalPath, source.VideoPath) && !SamePath(editedPath, source.VideoPath))
                    return null;
                if (telemetry.TelemetryData.Any(VideoTravelEvidence.IsUsableFix))
                    return new TelemetrySuggestionInput(item, source.VideoPath, duration, source);
            }
            if (duration >= 3 && File.Exists(editedPath))
                return new TelemetrySuggestionInput(item, Path.GetFullPath(editedPath), duration, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            App.Log.Warn("Could not read the video or GPS source for telemetry suggestions.", ex);
        }
        return null;
    }

    /// <summary>Same file after normalising; case is ignored except on Linux.</summary>
    private static bool SamePath(string? first, string? second) =>
        first is not null && second is not null && string.Equals(Path.GetFullPath(first), Path.GetFullPath(second),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    /// <summary>An analysis result still applies only if its input is the one being analysed and still current.</summary>
    private bool IsCurrentSpeedSuggestion(TelemetrySuggestionInput input) =>
        input == analyzedTelemetry && input == CurrentTelemetrySuggestionInput();

    internal void RefreshSpeedEnhancementSuggestion()
    {
        var input = CurrentTelemetrySuggestionInput();
        if (input == analyzedTelemetry) return;

        ClearSpeedEnhancementSuggestion();
        if (input is null) return;

        analyzedTelemetry = input;
        _ = AnalyzeSpeedEnhancementAsync(input, Telemetry.Instance.TelemetryData);
    }

    private async Task AnalyzeSpeedEnhancementAsync(TelemetrySuggestionInput input, IReadOnlyList<KLV> points)
    {
        using var operation = new CancellationTokenSource();
        try
        {
            speedSuggestionAnalysis = operation;
            var source = input.Gps;
            if (source is null)
            {
                if (await Task.Run(() => TelemetryActions.HasUsefulEmbeddedTravelEvidence(points)) &&
                    IsCurrentSpeedSuggestion(input))
                {
                    bool replace = input.Item.TelemetryOrigin is
                        TelemetryOrigin.Bundled or TelemetryOrigin.Archive or
                        TelemetryOrigin.Imported;
                    ShowTelemetrySuggestion(replace ? "Replace GPS track" : "Add GPS track",
                        "Import a GPX or FIT file from this trip to use GPS overlays.");
                }
                return;
            }

            if (points is null) return;
            var offset = Telemetry.Instance.EffectiveSyncOffset.TotalSeconds;
            var gaps = await Task.Run(() => VideoSpeedGapEstimator.Estimate(input.Path, input.DurationSeconds,
                VideoSpeedGapEstimator.FindGaps(points, offset, input.DurationSeconds), operation.Token));
            if (gaps.Length == 0 || !IsCurrentSpeedSuggestion(input)) return;
            suggestedSpeedGaps = gaps;
            ShowTelemetrySuggestion(gaps.Length == 1 ? "Fill 1 GPS gap" : $"Fill {gaps.Length} GPS gaps",
                "Fill short GPS gaps with speed values marked Estimated.");
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            App.Log.Warn("Could not analyze the video for telemetry suggestions.", ex);
        }
        finally
        {
            if (speedSuggestionAnalysis == operation)
                speedSuggestionAnalysis = null;
        }
    }

    private void ShowTelemetrySuggestion(string label, string tip)
    {
        SpeedEnhancementLabel.Text = label;
        AutomationProperties.SetName(SpeedEnhancementSuggestion, label);
        ToolTip.SetTip(SpeedEnhancementSuggestion, tip);
        SpeedEnhancementSuggestion.IsVisible = true;
    }

    private void ApplySpeedEnhancement_Click(object? sender, RoutedEventArgs e)
    {
        var input = CurrentTelemetrySuggestionInput();
        if (!SpeedEnhancementSuggestion.IsVisible || input is null || input != analyzedTelemetry)
        {
            RefreshSpeedEnhancementSuggestion();
            return;
        }

        if (input.Gps is null)
        {
            importGPX.ImportGpsTrack();
            return;
        }

        var gaps = suggestedSpeedGaps;
        if (gaps is not { Length: > 0 }) return;

        var telemetry = Telemetry.Instance;
        try
        {
            if (!telemetry.SetSpeedEstimates(input.Gps, gaps)) return;

            suggestedSpeedGaps = null;
            SpeedEnhancementSuggestion.IsVisible = false;
            telemetry.ComputeAt(Media.ActualPosition ?? TimeSpan.Zero);
            importGPX.UpdateTelemetryState();
        }
        catch (Exception ex)
        {
            App.Log.Error("Could not apply speed estimates.", ex);
            CxMessageBox.Show("Speed estimates could not be applied.", MsBox.Avalonia.Enums.Icon.Error);
        }
    }

    private void InitializeTimelineDrop()
    {
        TimelineHolder.AddHandler(DragDrop.DragOverEvent, OnTimelineVideoDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        TimelineHolder.AddHandler(DragDrop.DropEvent, OnTimelineVideoDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private GalleryItem? GetDraggedVideo(DragEventArgs e)
    {
        var id = e.DataTransfer.TryGetValue(GalleryView.VideoDragFormat);
        return App.ViewModel?.GalleryItems.FirstOrDefault(item =>
            item.ProjectId == id && !item.IsInProgress && !item.IsMissing && File.Exists(item.VideoFilePath));
    }

    private void OnTimelineVideoDragOver(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        e.DragEffects = !_addingTimelineVideo && GetDraggedVideo(e) is not null
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnAdjustTransform(object? sender, RoutedEventArgs e)
    {
        if (TransformPreview.IsVisible) await CommitVideoTransformAsync();
        else await LoadVideoTransformFrameAsync(opening: true);
    }

    private void SyncTransformFields()
    {
        syncingTransformFields = true;
        TransformScale.Value = (decimal)Math.Round(TransformPreview.Framing.Scale * 100, 2);
        TransformAngle.Value = (decimal)TransformPreview.Framing.Angle;
        syncingTransformFields = false;
    }

    private void OnVideoTransformValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (syncingTransformFields || transformItem is null || e.NewValue is not { } value) return;
        var framing = TransformPreview.Framing;
        TransformPreview.Framing = sender == TransformScale
            ? framing with { Scale = (double)value / 100 }
            : framing with { Angle = (double)value };
    }

    private void OnResetVideoTransform(object? sender, RoutedEventArgs e)
        => TransformPreview.Framing = TransformPreview.Framing with
        {
            Scale = 1, Angle = 0, X = 0, Y = 0
        };

    private async void OnDoneVideoTransform(object? sender, RoutedEventArgs e) => await CommitVideoTransformAsync();

    private async Task CommitVideoTransformAsync()
    {
        if (!TransformPreview.IsVisible) return;
        var item = transformItem;
        var framing = TransformPreview.Framing;
        CloseVideoTransform();
        if (item is not null && item == App.ViewModel?.SelectedGalleryItem)
            await ApplyDesktopFramingAsync(framing);
    }

    private void CloseVideoTransform()
    {
        if (!TransformPreview.IsVisible) return;
        transformRequest?.Cancel();
        transformRequest = null;
        transformItem = null;
        TransformActions.IsEnabled = false;
        TransformPreviewLoading.IsVisible = false;
        TransformPreview.IsVisible = false;
        TransformPreview.TransformChanged -= SyncTransformFields;
        TransformPreview.ClearFrame();
        transformVideoButton.Classes.Set("active", false);
    }

    private void ResetTransitionPreview()
    {
        transitionPreparation?.Cancel();
        transitionPreparation = null;
        transitionSource = null;
        preparingCut = null;
        previewingCut = null;
        lastRenderedTransition = default;
        preparedCuts.Clear();
    }

    private async void PrepareCutTransition(string path, TimedCutTransition cut, Avalonia.PixelSize size)
    {
        transitionPreparation?.Cancel();
        using var request = new CancellationTokenSource();
        transitionPreparation = request;
        preparingCut = cut;
        try
        {
            try
            {
                var prepared = await Task.Run(() => new PreparedCut(
                    cut,
                    ReadTransitionFrames(path, cut, leading: false, size, request.Token),
                    ReadTransitionFrames(path, cut, leading: true, size, request.Token)), request.Token);

                if (request.IsCancellationRequested) return;
                if (preparedCuts.Count == 2)
                    preparedCuts.RemoveAt(preparedCuts[0].Cut == previewingCut ? 1 : 0);
                preparedCuts.Add(prepared);
                if (App.ViewModel?.MediaElement is { IsPlaying: false } player)
                    player.RefreshVideoFrame();
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                App.Log.Error("Could not prepare a cut transition preview.", ex);
                if (request.IsCancellationRequested) return;
                if (preparedCuts.Count == 2)
                    preparedCuts.RemoveAt(preparedCuts[0].Cut == previewingCut ? 1 : 0);
                preparedCuts.Add(new PreparedCut(cut, [], []));
            }
        }
        finally
        {
            if (transitionPreparation == request)
            {
                transitionPreparation = null;
                preparingCut = null;
            }
        }
    }

    private static List<TransitionSample.Frame> ReadTransitionFrames(
        string path, TimedCutTransition cut, bool leading, Avalonia.PixelSize size, CancellationToken token)
    {
        var (start, end) = cut.SourceWindow(leading);
        using var reader = new CutFrameReader(path, start, end);
        var frames = new List<TransitionSample.Frame>();
        double nextTime = double.NegativeInfinity;
        while (reader.MoveNext(token))
        {
            if (reader.Time < nextTime) continue;
            var bgra = new byte[size.Width * size.Height * 4 + 64];
            reader.CopyBgra(bgra, size.Width, size.Height);
            frames.Add(new TransitionSample.Frame(reader.Time, bgra));
            nextTime = reader.Time + 1.0 / 31.0;
        }
        if (frames.Count == 0 &&
            CutBoundaryFrame.Read(path, cut, leading, 720, token) is { } boundary)
            frames.Add(new TransitionSample.Frame(start.TotalSeconds, boundary.Resize(size.Width, size.Height)));
        return frames;
    }

    private (TimedCutTransition Cut, PreparedCut? Prepared) FindPreviewTransition(
        TimelineViewModel timeline, TimeSpan time, Avalonia.PixelSize size)
    {
        string? path = App.ViewModel?.SelectedGalleryItem?.VideoFilePath;
        if (string.IsNullOrEmpty(path)) return default;
        if (transitionSource != (path, size))
        {
            ResetTransitionPreview();
            transitionSource = (path, size);
        }

        TimedCutTransition active = default;
        TimedCutTransition? needed = null;
        PreparedCut? activePrepared = null;
        foreach (var cut in timeline.ActiveCutTransitions)
        {
            if (time >= cut.End) continue;
            var prepared = preparedCuts.Find(item => item.Cut == cut);
            if (time >= cut.Start)
            {
                active = cut;
                activePrepared = prepared;
            }
            if (cut.Settings.UsesBothClips && time >= cut.Start - TimeSpan.FromSeconds(4))
            {
                if (prepared is null)
                {
                    needed = cut;
                    break;
                }
                if (time < cut.Start) break;
            }
        }
        if (needed is { } neededCut && preparingCut != neededCut)
            PrepareCutTransition(path, neededCut, size);

        previewingCut = active;
        if (active.HalfDuration > TimeSpan.Zero && active.Settings.UsesBothClips &&
            activePrepared is not { Outgoing: { Count: > 0 }, Incoming: { Count: > 0 } })
            return default;
        return (active, activePrepared);
    }

    private void OnAddVideoEffect(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string kind } ||
            !Enum.TryParse(kind, out VideoEffectKind effectKind)) return;
        if (App.ViewModel?.TL?.ViewModel?.AddVideoEffect(effectKind) is { } effect)
            SelectVideoEffect(effect);
    }
}
