/*
 * A dialog that builds a story plan from the timeline using the picked template, duration,
 * transition, title placement and style, and a smart cuts switch. Each option change passes
 * through Options_Changed into RefreshPlan, which rebuilds _plan and sets the Create button's
 * label and enabled state. On Create, a plan without smart cuts is applied to the timeline after a
 * subscription check. A smart cuts plan is first filled in by analysing frames on a background
 * thread, with progress and a time estimate shown, and is then returned through SuggestedCuts. The
 * static _lastAnalysis is shared by every instance of the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using System.Diagnostics;
using System.Threading;

namespace JalneTro.Views;

public partial class StoryTemplateWindow : Window
{
    /// <summary>
    /// Static, so it outlives the window; holds the frames and plan of the last finished analysis,
    /// tagged with its source, and is reused whenever the same source comes back.
    /// </summary>
    private static SmartCutsAnalysis? _lastAnalysis;
    private TimelineViewModel? _timeline;
    private StoryPlan? _plan;
    /// <summary>
    /// Segment labels reapplied by index over each newly generated plan; taken from an existing
    /// plan and cleared whenever smart cuts are toggled or the template changes.
    /// </summary>
    private List<string>? _customTitles;
    /// <summary>
    /// Makes Options_Changed ignore the selection changes the constructor makes while it restores
    /// or defaults the pickers.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Non-null only while an analysis runs, so it also blocks a second analysis from starting;
    /// closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _visionCancellation;

    /// <summary>
    /// Pairs an enum value with its display text; ToString supplies what the ComboBox shows, and
    /// SelectChoice matches on Value.
    /// </summary>
    private sealed record Choice<T>(T Value, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Set only when a smart cuts plan is accepted, just before the window closes with true.
    /// </summary>
    internal StoryPlan? SuggestedCuts { get; private set; }

    public StoryTemplateWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _visionCancellation?.Cancel();
    }

    public StoryTemplateWindow(TimelineViewModel timeline) : this()
    {
        _timeline = timeline;
        _isInitializing = true;
        TemplatePicker.ItemsSource = AdaptiveStoryPlanner.Templates;
        TransitionPicker.ItemsSource = new Choice<StoryTransitionStyle>[]
        {
            new(StoryTransitionStyle.Cut, "Clean cut"),
            new(StoryTransitionStyle.DipToBlack, "Dip to black")
        };
        TitlePositionPicker.ItemsSource = new Choice<StoryTitlePosition>[]
        {
            new(StoryTitlePosition.TopLeft, "Top left"),
            new(StoryTitlePosition.TopCenter, "Top center"),
            new(StoryTitlePosition.TopRight, "Top right"),
            new(StoryTitlePosition.CenterLeft, "Center left"),
            new(StoryTitlePosition.Center, "Center"),
            new(StoryTitlePosition.CenterRight, "Center right"),
            new(StoryTitlePosition.BottomLeft, "Bottom left"),
            new(StoryTitlePosition.BottomCenter, "Bottom center"),
            new(StoryTitlePosition.BottomRight, "Bottom right")
        };
        TitleStylePicker.ItemsSource = new Choice<StoryTitleStyle>[]
        {
            new(StoryTitleStyle.GlassPanel, "Glass panel"),
            new(StoryTitleStyle.Minimal, "Minimal"),
            new(StoryTitleStyle.AccentBanner, "Accent banner")
        };
        // Restore order: the timeline's active plan and its labels, then a cached analysis for the
        // same source, otherwise fixed defaults.
        if (timeline.ActiveStoryPlan is { } existingPlan)
        {
            RestorePlanOptions(existingPlan);
            _customTitles = existingPlan.Segments.Select(segment => segment.Label).ToList();
        }
        else if (_lastAnalysis is { } cachedAnalysis && cachedAnalysis.Source == GetAnalysisSource())
            RestorePlanOptions(cachedAnalysis.Plan);
        else
            SelectDefaultOptions();

        // Runs after the restore so that a restored UseSmartCuts of true is overridden when smart
        // cuts can't be used.
        var reason = timeline.GetSmartCutsUnavailableReason(out _);
        if (reason is not null)
        {
            SmartCutsToggle.IsChecked = false;
            SmartCutsToggle.IsEnabled = false;
            SmartCutsHint.Text = reason;
            SmartCutsHint.IsVisible = true;
        }
        // Cleared before the first refresh so later picker changes rebuild the plan.
        _isInitializing = false;
        UpdateControlAvailability();
        RefreshPlan();
    }

    private void Options_Changed(object? sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        var smartCuts = SmartCutsToggle?.IsChecked == true;
        // Toggling smart cuts changes how segments are made, so old titles no longer line up;
        // turning it off also forces titles on.
        if (sender == SmartCutsToggle)
        {
            _customTitles = null;
            if (!smartCuts && TitleToggle is not null)
                TitleToggle.IsChecked = true;
        }
        UpdateControlAvailability();
        if (sender == TemplatePicker && TemplatePicker.SelectedItem is StoryTemplateDefinition template)
        {
            _customTitles = null;
            // Maps the template's default length to a duration index, e.g. 30 gives 1; any value
            // other than 15, 30 or 90 gives 2.
            var duration = template.DefaultDurationSeconds switch
            {
                15 => 0,
                30 => 1,
                90 => 3,
                _ => 2
            };
            // Returns before RefreshPlan only when the index had to change, leaving the refresh to
            // the duration picker's selection change.
            if (DurationPicker.SelectedIndex != duration)
            {
                DurationPicker.SelectedIndex = duration;
                return;
            }
        }
        RefreshPlan();
    }

    private void SelectDefaultOptions()
    {
        // Index 1 of the transition list is dip to black and index 6 of the position list is
        // bottom left.
        TemplatePicker.SelectedIndex = 0;
        DurationPicker.SelectedIndex = 2;
        TransitionPicker.SelectedIndex = 1;
        TitlePositionPicker.SelectedIndex = 6;
        TitleStylePicker.SelectedIndex = 0;
    }

    private void RestorePlanOptions(StoryPlan plan)
    {
        TemplatePicker.SelectedItem = AdaptiveStoryPlanner.Templates.FirstOrDefault(template => template.Kind == plan.Template.Kind);
        if (TemplatePicker.SelectedItem is null)
            TemplatePicker.SelectedIndex = 0;
        // Buckets the stored length into an index, e.g. 20 s gives 0, 40 s gives 1, 60 s gives 2
        // and 120 s gives 3.
        DurationPicker.SelectedIndex = plan.RequestedDuration.TotalSeconds switch
        {
            <= 22.5 => 0,
            <= 45 => 1,
            <= 75 => 2,
            _ => 3
        };
        SelectChoice(TransitionPicker, plan.Treatment.Transition);
        SelectChoice(TitlePositionPicker, plan.Treatment.TitlePosition);
        SelectChoice(TitleStylePicker, plan.Treatment.TitleStyle);
        TitleToggle.IsChecked = plan.Treatment.ShowGeneratedTitles;
        SmartCutsToggle.IsChecked = plan.Treatment.UseSmartCuts;
    }

    private void UpdateControlAvailability()
    {
        var smartCuts = SmartCutsToggle?.IsChecked == true;
        // Duration and transition only take effect with smart cuts; RefreshPlan forces a clean cut
        // otherwise.
        if (DurationPicker is not null) DurationPicker.IsEnabled = smartCuts;
        if (TransitionPicker is not null) TransitionPicker.IsEnabled = smartCuts;
    }

    private static void SelectChoice<T>(ComboBox picker, T value)
    {
        // Compares Value with default equality; if no item matches, the current selection stays.
        var choice = picker.ItemsSource?.OfType<Choice<T>>().FirstOrDefault(choice => EqualityComparer<T>.Default.Equals(choice.Value, value));
        if (choice is not null) picker.SelectedItem = choice;
    }

    private void RefreshPlan()
    {
        // Leaves _plan unchanged unless every picker has a selection; the duration comes from the
        // item's Tag parsed as whole seconds.
        if (_timeline is null || TemplatePicker?.SelectedItem is not StoryTemplateDefinition template ||
            DurationPicker?.SelectedItem is not ComboBoxItem { Tag: { } tag } || !int.TryParse(tag.ToString(), out var seconds))
            return;
        var smartCuts = SmartCutsToggle?.IsChecked == true;
        var treatment = new StoryTreatment
        {
            Transition = smartCuts ? (TransitionPicker?.SelectedItem as Choice<StoryTransitionStyle>)?.Value ?? StoryTransitionStyle.Cut : StoryTransitionStyle.Cut,
            ShowGeneratedTitles = TitleToggle?.IsChecked == true,
            TitlePosition = (TitlePositionPicker?.SelectedItem as Choice<StoryTitlePosition>)?.Value ?? StoryTitlePosition.BottomLeft,
            TitleStyle = (TitleStylePicker?.SelectedItem as Choice<StoryTitleStyle>)?.Value ?? StoryTitleStyle.GlassPanel,
            UseSmartCuts = smartCuts
        };
        var source = smartCuts ? GetAnalysisSource() : null;
        // Without smart cuts the timeline builds the segments now; with them the plan has no
        // segments and carries only template, lengths and treatment until analysis fills it.
        _plan = source is null
            ? _timeline.CreateStoryPlan(template.Kind, TimeSpan.FromSeconds(seconds), treatment)
            : new StoryPlan(template, TimeSpan.FromSeconds(seconds), source.Duration, [], 0) { Treatment = treatment };
        if (source is null)
            ApplyCustomTitles();
        // A cache made for another source means Create must run analysis first, hence the "Analyze
        // video" label.
        var needsAnalysis = source is not null && _lastAnalysis?.Source != source;
        // A smart cuts plan counts as ready with no segments because analysis supplies them;
        // otherwise at least one segment is required.
        var ready = source is not null || _plan.Segments.Count > 0;
        AnalysisStatus.Text = "No usable source video is available for this story.";
        AnalysisStatus.IsVisible = !ready;
        CreateButton.IsEnabled = ready;
        CreateButton.Content = needsAnalysis ? "Analyze video" : "Apply";
    }

    private void ApplyCustomTitles()
    {
        if (_plan is null || _customTitles is null) return;
        // Relabels by position: with 3 titles and 5 segments only the first 3 change, and extra
        // titles are ignored.
        _plan = _plan with { Segments = _plan.Segments.Select((segment, index) =>
            _customTitles.ElementAtOrDefault(index) is { } title ? segment with { Label = title } : segment).ToList() };
    }

    private SmartCutsSource? GetAnalysisSource()
    {
        // The out path is only used when no unavailability reason is returned.
        if (!VisualStoryAnalyzer.IsAvailable || _timeline is null || _timeline.GetSmartCutsUnavailableReason(out var path) is not null)
            return null;
        var duration = _timeline.StorySourceDuration;
        // A zero or negative source length yields null, so smart cuts act as if there were no
        // source.
        return duration > TimeSpan.Zero ? SmartCutsSource.Read(path, duration) : null;
    }

    private async Task<bool> AnalyzeVideoAsync(SmartCutsSource source, StoryPlan plan)
    {
        // Refuses while another analysis holds _visionCancellation.
        if (_timeline is null || _visionCancellation is not null)
            return false;
        var markers = _timeline.HighlightMarkers.Select(marker => marker.Highlight).ToArray();
        var travel = _timeline.GetSmartCutsTravel();
        var cached = _lastAnalysis?.Source == source ? _lastAnalysis : null;
        // On a full cache hit only the treatment is swapped in, so the current picks apply to the
        // cached segments.
        if (cached?.MatchesPlan(plan, markers, travel) is true)
        {
            _plan = cached.Plan with { Treatment = plan.Treatment };
            ApplyCustomTitles();
            return true;
        }
        // The finally below clears _visionCancellation before this source is disposed, so the
        // Closed handler never cancels a disposed source.
        using var operation = new CancellationTokenSource();
        _visionCancellation = operation;
        StoryOptionsInputs.IsEnabled = false;
        CreateButton.IsEnabled = false;
        VisionProgress.IsIndeterminate = true;
        VisionProgress.Value = 0;
        // With cached frames only planning runs, so the first stage already reads as preparing
        // clips.
        AnalysisStage.Text = cached is null ? "Preparing your video…" : "Preparing your clips…";
        AnalysisPercentage.IsVisible = false;
        AnalysisTimeRemaining.IsVisible = false;
        AnalysisStatus.IsVisible = false;
        AnalysisProgressPanel.IsVisible = true;
        var analysisClock = Stopwatch.StartNew();
        double? firstBatchProgress = null;
        var firstBatchTime = TimeSpan.Zero;
        var progress = new Progress<double>(fraction =>
        {
            // The Progress callback runs on the UI thread's context; reports arriving after
            // cancellation or from an earlier run are dropped.
            if (_visionCancellation != operation || operation.IsCancellationRequested) return;
            var complete = fraction >= 1;
            VisionProgress.IsIndeterminate = complete;
            VisionProgress.Value = fraction * 100;
            AnalysisStage.Text = complete ? "Preparing your clips…" : "Analyzing your video…";
            // Capped at 99 so the label never reads 100% while work remains, e.g. 0.996 shows 99%.
            AnalysisPercentage.Text = $"{Math.Min(99, Math.Floor(fraction * 100)):0}%";
            AnalysisPercentage.IsVisible = !complete;
            if (complete)
            {
                AnalysisTimeRemaining.IsVisible = false;
                return;
            }
            var elapsed = analysisClock.Elapsed;
            // The first report only sets a baseline, so startup time before the first batch
            // doesn't skew the rate.
            if (firstBatchProgress is not { } previousProgress)
            {
                firstBatchProgress = fraction;
                firstBatchTime = elapsed;
                return;
            }
            if (fraction > previousProgress && elapsed > firstBatchTime)
            {
                var processed = fraction - previousProgress;
                var elapsedSinceFirstBatch = elapsed - firstBatchTime;
                // Linear estimate: baseline 0.1 at 4 s, now 0.3 at 12 s, so 8 s per 0.2 and 8 ×
                // 0.7 / 0.2 = 28 s, shown as about 30 sec.
                var secondsRemaining = elapsedSinceFirstBatch.TotalSeconds * (1 - fraction) / processed;
                AnalysisTimeRemaining.Text = FormatAnalysisTimeRemaining(secondsRemaining);
                AnalysisTimeRemaining.IsVisible = true;
            }
        });
        try
        {
            // Frame analysis and planning run off the UI thread; frames cached for the same source
            // are reused even when the plan didn't match.
            var analysis = await Task.Run(() =>
            {
                var frames = cached?.Frames ?? VisualStoryAnalyzer.Analyze(source.Path, source.Duration, progress, operation.Token);
                var storyPlan = VisualStoryPlanner.CreatePlan(plan with { SourceDuration = source.Duration }, frames, markers, operation.Token, travel);
                return new SmartCutsAnalysis(source, frames, storyPlan, markers, travel);
            }, operation.Token);
            // A cancel that lands after the work finishes still discards the result instead of
            // caching it.
            operation.Token.ThrowIfCancellationRequested();
            _lastAnalysis = analysis;
            _plan = analysis.Plan;
            ApplyCustomTitles();
            AnalysisStatus.IsVisible = false;
            return true;
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // Only cancellation from this run's own token is silent; any other cancellation goes
            // to the general handler.
            return false;
        }
        catch (Exception ex)
        {
            // Failure is logged and shown, and false keeps the window open.
            App.Log.Warn("Smart cuts video analysis failed.", ex);
            AnalysisStatus.Text = "Video analysis couldn’t finish. Check your connection and try again.";
            AnalysisStatus.IsVisible = true;
            return false;
        }
        finally
        {
            // Runs on every exit so a new analysis can start and the controls come back.
            _visionCancellation = null;
            AnalysisProgressPanel.IsVisible = false;
            StoryOptionsInputs.IsEnabled = true;
            CreateButton.IsEnabled = true;
        }
    }

    private static string FormatAnalysisTimeRemaining(double secondsRemaining)
    {
        if (secondsRemaining < 60)
        {
            // Under a minute rounds up to a multiple of 5, at least 5: 12 s gives 15, 0.4 s gives
            // 5.
            var roundedToFiveSeconds = Math.Max(5, Math.Ceiling(secondsRemaining / 5) * 5);
            return $"About {roundedToFiveSeconds:0} sec left";
        }

        // Minutes round up, e.g. 61 s gives 2 min; 3700 s gives 62 min, shown as 1 hr 2 min.
        var minutesRemaining = Math.Ceiling(secondsRemaining / 60);
        if (minutesRemaining < 60)
            return $"About {minutesRemaining:0} min left";
        var hoursRemaining = Math.Floor(minutesRemaining / 60);
        return $"About {hoursRemaining:0} hr {minutesRemaining % 60:0} min left";
    }

    private async void Create_Click(object? sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        if (!_plan.Treatment.UseSmartCuts)
        {
            await ApplyPlanAsync(_plan);
            return;
        }
        var source = GetAnalysisSource();
        if (source is not null)
        {
            // After a successful analysis _plan holds the analysed plan with the custom titles
            // applied.
            if (!await AnalyzeVideoAsync(source, _plan)) return;
        }
        else if (_plan.Segments.Count == 0)
        {
            // No source and no segments: the refresh updates the status text and the button
            // instead of closing.
            RefreshPlan();
            return;
        }
        // Smart cuts plans are handed back to the caller rather than applied to the timeline here.
        SuggestedCuts = _plan;
        Close(true);
    }

    private async Task ApplyPlanAsync(StoryPlan? plan)
    {
        // If the subscription check fails, the window stays open and nothing is applied.
        if (!await JalneTro.Classes.SubscriptionPrompt.RequireAsync(this, "story.adaptive",
            "Adaptive Stories automatically select and arrange moments from your footage."))
            return;
        // A false result from ApplyStoryPlan also leaves the window open.
        if (_timeline is null || plan is null || !_timeline.ApplyStoryPlan(plan)) return;

        // Playback is paused and moved to zero before the window closes.
        if (App.ViewModel?.MediaElement != null)
            await App.ViewModel.MediaElement.Pause();
        await _timeline.RequestSeekAsync(TimeSpan.Zero);
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts dragging the window from its header.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
