/*
 * Settings dialog that shows the stored measurement system and event-marker preference, then on
 * save writes them to the preferences and the open timeline's view model and closes. Turning
 * markers on first passes a subscription prompt, and a refusal keeps the window open with nothing
 * saved.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using JalneTro.Models;
using JalneTro.Classes;
using JalneTro.Accounts;
using JalneTro.ViewModels;

namespace JalneTro.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        UnitSystem.SelectedIndex = UserPreferences.PreferredMeasurementSystem == MeasurementSystem.Imperial ? 1 : 0;
        // The box starts checked only if the preference is on and the current grant includes this
        // feature, so a saved preference without the plan shows unchecked.
        ShowMarkers.IsChecked = UserPreferences.ShowSmartEventMarkers && PlanAccess.Has(CloudAccountClient.Current.CurrentGrant, "highlights.auto");
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        var units = UnitSystem.SelectedIndex == 1 ? MeasurementSystem.Imperial : MeasurementSystem.Metric;
        // An indeterminate (null) box counts as checked; only an explicit false turns markers off.
        var showMarkers = ShowMarkers.IsChecked != false;
        if (showMarkers && !await SubscriptionPrompt.RequireAsync(this, "highlights.auto",
                "Automatic highlights identify noteworthy moments in your telemetry."))
            return;
        UserPreferences.PreferredMeasurementSystem = units;
        UserPreferences.ShowSmartEventMarkers = showMarkers;

        // Without an open timeline the preferences are still saved; only the live update is
        // skipped.
        var timelineViewModel = App.ViewModel?.TL?.ViewModel;
        if (timelineViewModel is not null)
        {
            timelineViewModel.MeasurementSystem = units;
            timelineViewModel.ShowHighlightMarkers = showMarkers;
        }

        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
