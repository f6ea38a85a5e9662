/*
 * Shows a dialog where the user picks slow-motion, acceleration-ramp and intensity options and
 * sees a preview of the resulting telemetry speed plan. The timeline constructor fills the
 * controls from the active plan, and each option change rebuilds the preview and its summary.
 * Apply hands the cached preview to the timeline, or null when both effects are off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using JalneTro.Classes;
using JalneTro.Models;
using JalneTro.ViewModels;
using System;
using System.Linq;

namespace JalneTro.Views
{
    public partial class TelemetrySpeedWindow : Window
    {
        private readonly TimelineViewModel? _timeline;
        /// <summary>
        /// Holds the plan built by the last RefreshPreview. Apply reuses it, so the applied plan is
        /// the one the summary described.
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
            SlowMotionToggle.IsChecked = active?.SlowMotionEnabled ?? true;
            RampToggle.IsChecked = active?.AccelerationRampsEnabled ?? true;
            // This mapping must mirror the reverse one in RefreshPreview: Gentle is 0, Balanced is
            // 1 and Dramatic is 2. With no active plan the picker starts on Balanced.
            IntensityPicker.SelectedIndex = active?.Intensity switch
            {
                TelemetrySpeedIntensity.Gentle => 0,
                TelemetrySpeedIntensity.Dramatic => 2,
                _ => 1
            };
            RefreshPreview();
        }

        private void Options_Changed(object? sender, RoutedEventArgs e)
            => RefreshPreview();

        private void RefreshPreview()
        {
            // Controls can still be null while they are being built, and the parameterless
            // constructor never sets _timeline, so the preview is skipped in either case.
            if (_timeline == null || IntensityPicker == null || SummaryText == null)
                return;
            var intensity = IntensityPicker.SelectedIndex switch
            {
                0 => TelemetrySpeedIntensity.Gentle,
                2 => TelemetrySpeedIntensity.Dramatic,
                _ => TelemetrySpeedIntensity.Balanced
            };
            _preview = _timeline.CreateSpeedPlan(
                SlowMotionToggle.IsChecked == true,
                RampToggle.IsChecked == true,
                intensity);
            var slow = _preview.Zones.Count(item => item.Kind == TelemetrySpeedEffectKind.SlowMotion);
            var ramps = _preview.Zones.Count(item => item.Kind == TelemetrySpeedEffectKind.AccelerationRamp);
            // Only a count of exactly 1 drops the plural "s". For example, 1 gives "1 slow-motion
            // zone", while 0 or 2 give "zones".
            SummaryText.Text = $"{slow} slow-motion zone{(slow == 1 ? string.Empty : "s")} · {ramps} acceleration ramp{(ramps == 1 ? string.Empty : "s")}";
            DetailText.Text = _preview.Zones.Count == 0
                ? "No matching telemetry events were found. The video will remain unchanged."
                : "Transitions are eased and remain editable; export uses the same timing as preview.";
        }

        private async void Apply_Click(object? sender, RoutedEventArgs e)
        {
            if (_timeline == null)
            {
                Close(false);
                return;
            }
            var enabled = SlowMotionToggle.IsChecked == true ||
                          RampToggle.IsChecked == true;
            // The subscription prompt appears only when at least one effect is on. If it returns
            // false, the window stays open and nothing is applied.
            if (enabled &&
                !await SubscriptionPrompt.RequireAsync(
                    this,
                    "telemetry.speed",
                    "Automatic telemetry edits find moments and create speed effects for you."))
            {
                return;
            }
            // When both toggles are off, null is passed instead of the preview.
            _timeline.ApplySpeedPlan(enabled ? _preview : null);
            Close(true);
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
            => Close(false);

        private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press on the header starts a window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
