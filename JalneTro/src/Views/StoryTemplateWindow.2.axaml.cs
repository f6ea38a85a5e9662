/*
 * Code-behind for a dialog that turns the current timeline into a story plan. The constructor
 * fills each picker with its choices and restores the options of the timeline's active plan, or
 * selects defaults. Any option change rebuilds the plan through the timeline's CreateStoryPlan and
 * updates the summary and buttons. An inline editor, shown in place of the options view, lets the
 * user rename segment titles, which are kept in _customTitles and laid over every rebuilt plan.
 * Create passes a subscription check, applies the plan to the timeline, pauses playback, seeks to
 * zero and closes with true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalneTro.Views;

public partial class StoryTemplateWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Pairs an enum value with its display label; ToString returns the label so the ComboBox shows
    /// it, and SelectChoice matches entries by Value.
    /// </summary>
    private sealed record Choice<T>(T Value, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Rows of the inline title editor, refilled from the current plan each time the editor opens
    /// and read back by SaveTitles_Click.
    /// </summary>
    private readonly ObservableCollection<TitleEntry> _titleEntries = new();

    /// <summary>
    /// One editor row: the number and timing are fixed at creation, while Title is settable so the
    /// editor can write edits back.
    /// </summary>
    private sealed class TitleEntry
    {
        public TitleEntry(string number, string timing, string title)
        {
            Number = number;
            Timing = timing;
            Title = title;
        }

        public string Number { get; }
        public string Timing { get; }
        public string? Title { get; set; }
    }

    private TimelineViewModel? _timeline;
    private StoryPlan? _plan;
    /// <summary>
    /// Titles to lay over segments by index after each rebuild; null keeps the planner's own
    /// labels. Changing the template or the smart-cuts toggle clears it.
    /// </summary>
    private List<string>? _customTitles;
    /// <summary>
    /// True while the constructor sets selections, so Options_Changed ignores the change events
    /// those assignments raise.
    /// </summary>
    private bool _isInitializing;

    public StoryTemplateWindow()
    {
        InitializeComponent();
    }

    public StoryTemplateWindow(TimelineViewModel timeline) : this()
    {
        _timeline = timeline;
        _isInitializing = true;

        TemplatePicker.ItemsSource = AdaptiveStoryPlanner.Templates;
        TransitionPicker.ItemsSource = new[]
        {
            new Choice<StoryTransitionStyle>(StoryTransitionStyle.Cut, "Clean cut"),
            new Choice<StoryTransitionStyle>(StoryTransitionStyle.DipToBlack, "Dip to black")
        };
        AspectPicker.ItemsSource = new[]
        {
            new Choice<StoryAspectRatio>(StoryAspectRatio.Source, "Keep source ratio"),
            new Choice<StoryAspectRatio>(StoryAspectRatio.Landscape16x9, "Landscape 16:9"),
            new Choice<StoryAspectRatio>(StoryAspectRatio.Square1x1, "Square 1:1"),
            new Choice<StoryAspectRatio>(StoryAspectRatio.Portrait4x5, "Portrait 4:5"),
            new Choice<StoryAspectRatio>(StoryAspectRatio.Vertical9x16, "Vertical 9:16")
        };
        WidgetLayoutPicker.ItemsSource = new[]
        {
            new Choice<StoryWidgetLayout>(StoryWidgetLayout.KeepCurrent, "Keep current positions"),
            new Choice<StoryWidgetLayout>(StoryWidgetLayout.SafeMargins, "Safe margins"),
            new Choice<StoryWidgetLayout>(StoryWidgetLayout.Compact, "Compact")
        };
        TitlePositionPicker.ItemsSource = new[]
        {
            new Choice<StoryTitlePosition>(StoryTitlePosition.TopLeft, "Top left"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.TopCenter, "Top center"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.TopRight, "Top right"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.CenterLeft, "Center left"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.Center, "Center"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.CenterRight, "Center right"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.BottomLeft, "Bottom left"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.BottomCenter, "Bottom center"),
            new Choice<StoryTitlePosition>(StoryTitlePosition.BottomRight, "Bottom right")
        };
        TitleStylePicker.ItemsSource = new[]
        {
            new Choice<StoryTitleStyle>(StoryTitleStyle.GlassPanel, "Glass panel"),
            new Choice<StoryTitleStyle>(StoryTitleStyle.Minimal, "Minimal"),
            new Choice<StoryTitleStyle>(StoryTitleStyle.AccentBanner, "Accent banner")
        };

        // An existing active plan restores its own options and titles; otherwise the fixed
        // defaults apply.
        var existingPlan = timeline.ActiveStoryPlan;
        if (existingPlan is not null)
            RestorePlanOptions(existingPlan);
        else
            SelectDefaultOptions();

        // The flag is cleared first, and one explicit refresh then builds the first plan, since
        // the change events raised during setup were ignored.
        _isInitializing = false;
        UpdateControlAvailability();
        RefreshPlan();
    }

    /// <summary>
    /// Every control access is null-conditional, so the handler does not depend on all control
    /// fields being assigned when it runs.
    /// </summary>
    private void Options_Changed(object? sender, RoutedEventArgs e)
    {
        if (_isInitializing)
            return;

        var smartCuts = SmartCutsToggle?.IsChecked == true;
        if (sender == SmartCutsToggle)
        {
            // Switching smart cuts drops custom titles, because the segment set changes; turning
            // it off also forces generated titles on.
            _customTitles = null;
            if (!smartCuts && TitleToggle is not null)
                TitleToggle.IsChecked = true;
        }

        UpdateControlAvailability();

        // A template is a complete invitation to specify a story, not merely a
        // cut recipe. Apply its recommended runtime once as soon as the author
        // chooses it so the interface tells the truth before generation.
        if (sender == TemplatePicker && TemplatePicker?.SelectedItem is StoryTemplateDefinition template)
        {
            _customTitles = null;
            // Maps the template's default runtime to a DurationPicker index: 15 gives 0, 30 gives
            // 1, 90 gives 3, and any other value, such as 60, gives 2.
            var durationIndex = template.DefaultDurationSeconds switch
            {
                15 => 0,
                30 => 1,
                90 => 3,
                _ => 2
            };
            if (DurationPicker.SelectedIndex != durationIndex)
            {
                DurationPicker.SelectedIndex = durationIndex;
                // Returning here skips RefreshPlan, so the rebuild for the new duration depends on
                // that selection change coming back through this handler.
                return;
            }
        }

        RefreshPlan();
    }

    private void SelectDefaultOptions()
    {
        TemplatePicker.SelectedIndex = 0;
        DurationPicker.SelectedIndex = 2;    // one minute
        TransitionPicker.SelectedIndex = 1;   // dip to black
        AspectPicker.SelectedIndex = 0;       // preserve source
        WidgetLayoutPicker.SelectedIndex = 1; // safe margins
        TitlePositionPicker.SelectedIndex = 6; // lower left
        TitleStylePicker.SelectedIndex = 0;    // glass panel
        BpmPicker.SelectedIndex = 2;
    }

    private void RestorePlanOptions(StoryPlan plan)
    {
        TemplatePicker.SelectedItem = AdaptiveStoryPlanner.Templates.FirstOrDefault(template => template.Kind == plan.Template.Kind);
        if (TemplatePicker.SelectedItem is null)
            TemplatePicker.SelectedIndex = 0;

        var seconds = plan.RequestedDuration.TotalSeconds;
        // Thresholds sit midway between 15, 30, 60 and 90 seconds. For example, a 50-second plan
        // exceeds 45 but not 75, so index 2 is chosen.
        DurationPicker.SelectedIndex = seconds <= 22.5 ? 0 : seconds <= 45 ? 1 : seconds <= 75 ? 2 : 3;

        SelectChoice(TransitionPicker, plan.Treatment.Transition);
        SelectChoice(AspectPicker, plan.Treatment.AspectRatio);
        SelectChoice(WidgetLayoutPicker, plan.Treatment.WidgetLayout);
        SelectChoice(TitlePositionPicker, plan.Treatment.TitlePosition);
        SelectChoice(TitleStylePicker, plan.Treatment.TitleStyle);
        TitleToggle.IsChecked = plan.Treatment.ShowGeneratedTitles;
        SmartCutsToggle.IsChecked = plan.Treatment.UseSmartCuts;
        BeatToggle.IsChecked = plan.Treatment.SyncCutsToBeat;
        BpmPicker.SelectedIndex = NearestIndex(plan.Treatment.BeatsPerMinute, 90, 105, 120, 140);
        // The restored plan's labels become custom titles so they survive the rebuild that
        // RefreshPlan performs.
        _customTitles = plan.Segments.Select(segment => segment.Label).ToList();
    }

    /// <summary>
    /// Duration, transition and beat sync are only enabled with smart cuts; the BPM picker also
    /// requires the beat toggle to be checked.
    /// </summary>
    private void UpdateControlAvailability()
    {
        var smartCuts = SmartCutsToggle?.IsChecked == true;
        if (DurationPicker is not null) DurationPicker.IsEnabled = smartCuts;
        if (TransitionPicker is not null) TransitionPicker.IsEnabled = smartCuts;
        if (BeatToggle is not null) BeatToggle.IsEnabled = smartCuts;
        if (BpmPicker is not null && BeatToggle is not null) BpmPicker.IsEnabled = smartCuts && BeatToggle.IsChecked == true;
    }

    private static void SelectChoice<T>(ComboBox picker, T value)
    {
        // If no choice holds an equal value, the current selection is left unchanged.
        if (picker.ItemsSource?.OfType<Choice<T>>().FirstOrDefault(choice => EqualityComparer<T>.Default.Equals(choice.Value, value)) is { } choice)
            picker.SelectedItem = choice;
    }

    /// <summary>
    /// Returns the index of the closest option, with ties kept at the earlier one because of the
    /// strict comparison. For example, 130 against 90, 105, 120 and 140 gives distances 40, 25, 10
    /// and 10, so the result is 2. With no options the result is 0.
    /// </summary>
    private static int NearestIndex(int value, params int[] options)
    {
        var index = 0;
        var distance = int.MaxValue;
        for (var i = 0; i < options.Length; i++)
        {
            var current = Math.Abs(value - options[i]);
            if (current >= distance) continue;
            index = i;
            distance = current;
        }
        return index;
    }

    private void RefreshPlan()
    {
        // If any input is missing or the duration tag is not an integer, the previous plan and the
        // displayed text are left as they were.
        if (_timeline is null ||
            TemplatePicker?.SelectedItem is not StoryTemplateDefinition template ||
            DurationPicker?.SelectedItem is not ComboBoxItem durationItem ||
            !int.TryParse(durationItem.Tag?.ToString(), out var seconds))
        {
            return;
        }

        // BPM is read from the selected item's Tag; a missing or non-numeric tag falls back to
        // 120.
        var bpm = BpmPicker?.SelectedItem is ComboBoxItem bpmItem && int.TryParse(bpmItem.Tag?.ToString(), out var parsedBpm) ? parsedBpm : 120;
        var smartCuts = SmartCutsToggle?.IsChecked == true;
        // Without smart cuts, the transition is forced to Cut and beat sync to off whatever the
        // pickers show. The other fallbacks match the default selections.
        var treatment = new StoryTreatment
        {
            Transition = smartCuts ? (TransitionPicker?.SelectedItem as Choice<StoryTransitionStyle>)?.Value ?? StoryTransitionStyle.Cut : StoryTransitionStyle.Cut,
            ShowGeneratedTitles = TitleToggle?.IsChecked == true,
            SyncCutsToBeat = smartCuts && BeatToggle?.IsChecked == true,
            BeatsPerMinute = bpm,
            AspectRatio = (AspectPicker?.SelectedItem as Choice<StoryAspectRatio>)?.Value ?? StoryAspectRatio.Source,
            WidgetLayout = (WidgetLayoutPicker?.SelectedItem as Choice<StoryWidgetLayout>)?.Value ?? StoryWidgetLayout.SafeMargins,
            TitlePosition = (TitlePositionPicker?.SelectedItem as Choice<StoryTitlePosition>)?.Value ?? StoryTitlePosition.BottomLeft,
            TitleStyle = (TitleStylePicker?.SelectedItem as Choice<StoryTitleStyle>)?.Value ?? StoryTitleStyle.GlassPanel,
            UseSmartCuts = smartCuts
        };

        _plan = _timeline.CreateStoryPlan(
            template.Kind,
            TimeSpan.FromSeconds(seconds),
            treatment);
        // CreateStoryPlan returns fresh segments, so saved titles must be laid over them again.
        ApplyCustomTitles();

        TemplateDescription.Text = template.Description;
        var planDuration = _plan.PlannedDuration;
        // The backslash escapes the colon in the mm:ss TimeSpan format, so 75 seconds shows as
        // 01:15.
        PlanSummary.Text = _plan.Segments.Count == 0
            ? "No usable source video is available for this story."
            : smartCuts
                ? $"{_plan.Segments.Count} scenes · {planDuration:mm\\:ss} · {_plan.DetectedMomentCount} notable moments · {FormatAspect(treatment.AspectRatio)}"
                : $"Full timeline preserved · {_plan.Segments.Count} highlight overlays · {FormatAspect(treatment.AspectRatio)}";
        // With no segments there is nothing to create, and the title editor cannot open either.
        CreateButton.IsEnabled = _plan.Segments.Count > 0;
        CreateButton.Content = smartCuts ? "Create draft" : "Apply";
        CustomizeTitlesButton.IsEnabled = treatment.ShowGeneratedTitles && _plan.Segments.Count > 0;
    }

    private void CustomizeTitles_Click(object? sender, RoutedEventArgs e)
    {
        if (_plan is null || _plan.Segments.Count == 0)
            return;

        // Rows are rebuilt from the current plan, numbered from 01, with timing running from the
        // segment's effective timeline start to start plus duration.
        _titleEntries.Clear();
        for (var i = 0; i < _plan.Segments.Count; i++)
        {
            var segment = _plan.Segments[i];
            var timelineStart = segment.EffectiveTimelineStart;
            _titleEntries.Add(new TitleEntry(
                $"{i + 1:00}",
                $"{timelineStart:mm\\:ss}–{timelineStart + segment.Duration:mm\\:ss}",
                segment.Label));
        }

        InlineTitlesList.ItemsSource = _titleEntries;
        SetTitleEditorVisible(true);
    }

    private void SaveTitles_Click(object? sender, RoutedEventArgs e)
    {
        // Titles are saved in row order, which matches segment order; edits are trimmed, and a
        // null title is stored as an empty string rather than falling back to the planner label.
        _customTitles = _titleEntries.Select(item => item.Title?.Trim() ?? string.Empty).ToList();
        ApplyCustomTitles();
        SetTitleEditorVisible(false);
    }

    /// <summary>Return without replacing any optional titles already saved.</summary>
    private void TitleEditorBack_Click(object? sender, RoutedEventArgs e) =>
        SetTitleEditorVisible(false);

    private void SetTitleEditorVisible(bool visible)
    {
        // The title editor is its own view; exactly one body is present at a time.
        StoryOptionsView.IsVisible = !visible;
        StoryFooter.IsVisible = !visible;
        TitleEditorView.IsVisible = visible;
        TitleEditorFooter.IsVisible = visible;
    }

    private void ApplyCustomTitles()
    {
        if (_plan is null || _customTitles is null)
            return;

        // Labels are replaced by position. Segments beyond the saved list keep their labels, and
        // extra saved titles are ignored.
        _plan = _plan with { Segments = _plan.Segments.Select((segment, index) => index < _customTitles.Count
            ? segment with { Label = _customTitles[index] }
            : segment).ToList() };
    }

    /// <summary>
    /// Source, and any value not listed, is shown as "source ratio".
    /// </summary>
    private static string FormatAspect(StoryAspectRatio aspect) => aspect switch
    {
        StoryAspectRatio.Landscape16x9 => "16:9",
        StoryAspectRatio.Square1x1 => "1:1",
        StoryAspectRatio.Portrait4x5 => "4:5",
        StoryAspectRatio.Vertical9x16 => "9:16",
        _ => "source ratio"
    };

    /// <summary>
    /// The subscription check runs before anything else. If ApplyStoryPlan returns false, the
    /// dialog stays open with its plan unchanged.
    /// </summary>
    private async void Create_Click(object? sender, RoutedEventArgs e)
    {
        if (!await Classes.SubscriptionPrompt.RequireAsync(
                this,
                "story.adaptive",
                "Adaptive Stories automatically select and arrange moments from your footage."))
        {
            return;
        }

        if (_timeline is null || _plan is null)
            return;

        if (!_timeline.ApplyStoryPlan(_plan))
            return;

        // A freshly generated timeline should present its first editable moment,
        // not preserve whatever paused frame happened to be loaded underneath it.
        if (App.ViewModel?.MediaElement is { } mediaElement)
            await mediaElement.Pause();
        // Seeking to zero happens after the pause, so playback starts from the first moment of the
        // new timeline.
        await _timeline.RequestSeekAsync(TimeSpan.Zero);

        // True tells the caller that a plan was applied; Cancel_Click closes with false.
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Only a left-button press on the header starts a window move drag.
    /// </summary>
    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
