/*
 * Shows a dialog for choosing telemetry speed options, previews how many zones the resulting plan
 * contains, and applies that plan to a timeline. The timeline constructor loads the current plan's
 * settings into the controls and builds a first preview. Each option change rebuilds the preview,
 * and Apply passes that same preview object to the timeline, or passes null when both toggles are
 * off.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using JalneTro.Classes;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views;

public partial class TelemetrySpeedWindow : Window
{
    private readonly TimelineViewModel? _timeline;
    /// <summary>
    /// Holds the last plan built by RefreshPreview, so Apply uses exactly the plan whose counts are
    /// shown.
    /// </summary>
    private TelemetrySpeedPlan? _preview;

    public TelemetrySpeedWindow()
    {
        InitializeComponent();
    }

    public TelemetrySpeedWindow(TimelineViewModel timeline) : this()
    {
        _timeline = timeline;
        var active = timeline.ActiveSpeedPlan;
        // With no active plan, both toggles start checked.
        SlowMotionToggle.IsChecked = active?.SlowMotionEnabled ?? true;
        RampToggle.IsChecked = active?.AccelerationRampsEnabled ?? true;
        // Indexes 0, 1 and 2 stand for Gentle, Balanced and Dramatic, and any other case,
        // including no plan, selects 1; RefreshPreview must use the same mapping.
        IntensityPicker.SelectedIndex = active?.Intensity switch
        {
            TelemetrySpeedIntensity.Gentle => 0,
            TelemetrySpeedIntensity.Dramatic => 2,
            _ => 1
        };
        RefreshPreview();
    }

    private void Options_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RefreshPreview();

    private void RefreshPreview()
    {
        // Returns early while the timeline or controls are unset, as with the parameterless
        // constructor.
        if (_timeline == null || IntensityPicker == null || SummaryText == null) return;
        var intensity = IntensityPicker.SelectedIndex switch
        {
            0 => TelemetrySpeedIntensity.Gentle,
            2 => TelemetrySpeedIntensity.Dramatic,
            _ => TelemetrySpeedIntensity.Balanced
        };
        _preview = _timeline.CreateSpeedPlan(
            SlowMotionToggle.IsChecked ?? false,
            RampToggle.IsChecked ?? false,
            intensity);
        var slow = _preview.Zones.Count(item => item.Kind == TelemetrySpeedEffectKind.SlowMotion);
        var ramp = _preview.Zones.Count(item => item.Kind == TelemetrySpeedEffectKind.AccelerationRamp);
        // For example, 1 slow zone and 3 ramps read "1 slow-motion zone · 3 acceleration ramps".
        SummaryText.Text = $"{slow} slow-motion zone{(slow == 1 ? "" : "s")} · {ramp} acceleration ramp{(ramp == 1 ? "" : "s")}";
        DetailText.Text = _preview.Zones.Count == 0
            ? "No matching telemetry events were found. The video will remain unchanged."
            : "Transitions are eased and remain editable; export uses the same timing as preview.";
    }

    private async void Apply_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_timeline == null) { Close(false); return; }
        // With both toggles off, the subscription prompt is skipped and null is applied, which
        // clears the plan.
        var enabled = SlowMotionToggle.IsChecked == true || RampToggle.IsChecked == true;
        // If the prompt returns false, the window stays open and nothing is applied.
        if (enabled && !await SubscriptionPrompt.RequireAsync(this, "telemetry.speed", "Automatic telemetry edits find moments and create speed effects for you."))
            return;
        _timeline.ApplySpeedPlan(enabled ? _preview : null);
        Close(true);
    }

    private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);
    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
