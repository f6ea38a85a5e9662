/*
 * Shows the GPS telemetry status of the selected gallery video and offers import, sync, replace
 * and remove actions for it. The control creates its own TelemetryViewModel as DataContext and
 * listens to its SyncRequested and SourceChanged events. While loaded, it also follows the
 * app-wide view model's selected item, moving a PropertyChanged subscription to each newly
 * selected item. UpdateTelemetryState is the single place that turns the current item's telemetry
 * origin into panel visibility and text, and event-driven refreshes are posted to the UI thread.
 * The syncing flag is set while the GPS sync window is open, and the ZenvaTia import will not
 * start during that time.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Alvilix.Metrics;
using MsBox.Avalonia.Enums;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.SharedUI;
using JalneTro.Updates;
using JalneTro.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.Views;

public partial class ImportGPX : UserControl
{
    /// <summary>
    /// The item whose PropertyChanged is currently hooked, kept so the handler is removed from that
    /// same object even after the selection has moved on.
    /// </summary>
    private INotifyPropertyChanged? _selectedItemNotifier;

    /// <summary>
    /// True from just before the sync window's first await until its finally block has restored
    /// playback.
    /// </summary>
    private bool syncing;

    // Loaded/unloaded hooks subscribe to App.ViewModel (the app-wide MainWindowViewModel)
    // rather than the control's own DataContext, which is the TelemetryViewModel.
    public ImportGPX()
    {
        InitializeComponent();

        // A fresh view model per control; a SyncRequested event from it opens the sync window.
        DataContext = new TelemetryViewModel();
        ((TelemetryViewModel)DataContext).SyncRequested += (_, _) => ShowSyncPanel();
        ((TelemetryViewModel)DataContext).SourceChanged += ViewModel_OnSourceUpdated;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Runs before load, when App.ViewModel may still be null; in that case no item is found
        // and the no-telemetry state is shown.
        UpdateTelemetryState();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // This source isn't visual-tree connected, so resolve the app-wide instance explicitly.
        if (App.ViewModel == null)
            return;

        // Paired with the removal in OnUnloaded, so each load and unload cycle adds and drops
        // exactly one handler.
        App.ViewModel.GalleryItemSelected += ViewModel_GalleryItemSelected;
        AttachToSelectedGalleryItem();
        UpdateTelemetryState();
    }

    private void ViewModel_OnSourceUpdated(object? sender, EventArgs e)
    {
        // Post queues the refresh on the UI thread, so controls are touched there whichever thread
        // raises SourceChanged.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateTelemetryState();
            (App.MainWindow as MainWindow)?.RefreshSpeedEnhancementSuggestion();
        });
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (App.ViewModel != null)
            App.ViewModel.GalleryItemSelected -= ViewModel_GalleryItemSelected;

        // Drops the item subscription so a gallery item holds no reference to an unloaded control.
        DetachFromSelectedGalleryItem();
    }

    private void ViewModel_GalleryItemSelected(object? sender, GalleryItemSelectedEventArgs e)
    {
        // Moves the subscription from the previous item to the newly selected one before
        // refreshing.
        AttachToSelectedGalleryItem();
        UpdateTelemetryState();
    }

    // Watch status props directly instead of VM-level sentinels so the actual
    // property change drives the UI refresh.
    private void AttachToSelectedGalleryItem()
    {
        // Detaching first means at most one item carries this handler at any time.
        DetachFromSelectedGalleryItem();

        if (App.ViewModel?.SelectedGalleryItem is { } item)
        {
            _selectedItemNotifier = item;
            _selectedItemNotifier.PropertyChanged += SelectedItem_PropertyChanged;
        }
    }

    private void DetachFromSelectedGalleryItem()
    {
        if (_selectedItemNotifier != null)
            _selectedItemNotifier.PropertyChanged -= SelectedItem_PropertyChanged;

        _selectedItemNotifier = null;
    }

    private void SelectedItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it also triggers a
        // refresh.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(GalleryItem.HasTelemetry)
            || e.PropertyName == nameof(GalleryItem.TelemetryOrigin))
        {
            Dispatcher.UIThread.Post(UpdateTelemetryState);
        }
    }

    internal void UpdateTelemetryState()
    {
        GalleryItem? item = App.ViewModel?.SelectedGalleryItem;
        var hasExternalSource = item?.HasTelemetry == true;
        // Example: an item with HasTelemetry true but origin None is treated as Embedded and
        // titled "GoPro GPS"; with no selected item the origin stays None.
        TelemetryOrigin origin = hasExternalSource ? item!.TelemetryOrigin : TelemetryOrigin.None;
        if (hasExternalSource && origin == TelemetryOrigin.None)
            origin = TelemetryOrigin.Embedded;

        // Only file or service tracks count as external; embedded GPS hides the sync, replace and
        // remove actions and shows the button for adding an external track.
        var hasExternalTrack = origin is TelemetryOrigin.Gpx or TelemetryOrigin.Fit or TelemetryOrigin.Strava;

        NoTelemetryState.IsVisible = !hasExternalSource;
        SourceState.IsVisible = hasExternalSource;
        UseExternalTelemetryButton.IsVisible = !hasExternalTrack;
        ExternalTelemetryLabel.Text = hasExternalSource ? "Use external GPS" : "Add GPS track";
        ExternalTelemetryHelp.Text = hasExternalSource
            ? "Switch to a GPX or FIT file."
            : "Import a GPX or FIT file.";
        SyncGpsButton.IsVisible = hasExternalTrack;
        // Speed estimates matter only when a source exists; the menu appears if there is an
        // external track, estimated gaps, or both.
        var hasEstimatedSpeeds = hasExternalSource && Telemetry.Instance.EstimatedSpeedGapCount > 0;
        ExternalSourceMenu.IsVisible = hasExternalTrack || hasEstimatedSpeeds;
        ReplaceGpsMenuItem.IsVisible = hasExternalTrack;
        RemoveGpsMenuItem.IsVisible = hasExternalTrack;
        RemoveSpeedEstimatesMenuItem.IsVisible = hasEstimatedSpeeds;
        // Without a source the title and details are left as they were, since their panel is
        // hidden.
        if (!hasExternalSource)
            return;

        SourceTitleText.Text = GetSourceTitle(origin);
        SourceDetailsText.Text = GetSourceDetails(origin);
    }

    private void RemoveSpeedEstimates_Click(object? sender, RoutedEventArgs e)
    {
        MainWindowViewModel? model = App.ViewModel;
        // Nothing is changed while an export is running.
        if (model == null || model.IsExporting)
            return;

        Telemetry telemetry = Telemetry.Instance;
        try
        {
            SpeedEnhancementSource? source = telemetry.GetSpeedEnhancementSource();
            // Passing an empty set clears the estimates; only when SetSpeedEstimates returns true
            // are values recomputed and the panel refreshed.
            if (source != null && telemetry.SetSpeedEstimates(source, []))
            {
                // Recomputes telemetry at the current player position, given in seconds, so
                // on-screen values match the data without estimates.
                telemetry.ComputeAt(TimeSpan.FromSeconds(model.Position));
                UpdateTelemetryState();
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Could not remove speed estimates.", ex);
            CxMessageBox.Show("Speed estimates could not be removed.", Icon.Error);
        }
    }

    private static string GetSourceTitle(TelemetryOrigin origin)
    {
        return origin switch
        {
            TelemetryOrigin.Embedded => "GoPro GPS",
            TelemetryOrigin.Gpx => "GPX file",
            TelemetryOrigin.Fit => "FIT file",
            TelemetryOrigin.Strava => "Strava activity",
            _ => "GPS telemetry"
        };
    }

    private static string GetSourceDetails(TelemetryOrigin origin)
    {
        // GPX, FIT and Strava share one detail text; any other origin falls back to the generic
        // label.
        return origin switch
        {
            TelemetryOrigin.Embedded => "Recorded with this video",
            TelemetryOrigin.Gpx => "External GPS track",
            TelemetryOrigin.Fit => "External GPS track",
            TelemetryOrigin.Strava => "External GPS track",
            _ => "GPS telemetry"
        };
    }

    private void ImportFromFile_Click(object? sender, RoutedEventArgs e)
    {
        ImportGpsTrack();
    }

    internal void ImportGpsTrack()
    {
        // Uses the same command path as the menu click, so it also runs only when the command can
        // execute.
        if (DataContext is TelemetryViewModel model)
            ExecuteCommand(model.ImportFromFileCommand);
    }

    /// <summary>
    /// Asks the backup service which ZenvaTia rides it has and imports the
    /// one the user picks.
    /// </summary>
    private async void ImportFromZenvaTia_Click(object? sender, RoutedEventArgs e)
    {
        // Needs an owner window, the view model and a selected item, and is refused during an
        // export or while the sync window is open.
        if (App.MainWindow is not Window owner
            || DataContext is not TelemetryViewModel model
            || App.ViewModel?.SelectedGalleryItem == null
            || App.ViewModel.IsExporting || syncing)
            return;

        // One token source is shared by account refresh, sign-in, the picker and the import, and
        // is disposed when the method ends.
        using var lifetime = new CancellationTokenSource();
        try
        {
            var account = CloudAccountClient.Current;
            // The account state is refreshed first, and sign-in is started only if that refresh
            // leaves it signed out.
            await account.RefreshAsync(lifetime.Token);
            if (!account.IsSignedIn)
                await account.SignInAsync(lifetime.Token);

            var dialog = new Window
            {
                Title = "ZenvaTia rides",
                Width = 920,
                Height = 700,
                MinWidth = 400,
                MinHeight = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.SolidColorBrush.Parse("#141C29"),
                Foreground = Avalonia.Media.Brushes.White
            };

            // Picking a ride closes the dialog with that ride's id as its result; the cancel
            // callback closes it without one, so ShowDialog returns null and nothing is imported.
            using var picker = new ZenvaTiaRidePicker(
                account.ZenvaTiaRides,
                Path.Combine(UserData.Root, "zenvatia-map-cache"),
                (ride, ct) =>
                {
                    dialog.Close(ride.Id);
                    return Task.CompletedTask;
                },
                () => dialog.Close(),
                lifetime.Token);
            dialog.Content = new Border { Child = picker, Padding = new(20) };
            // After a successful import the sync window opens, so the new track can be aligned
            // with the video.
            if (await dialog.ShowDialog<Guid?>(owner) is Guid id)
            {
                await model.ImportZenvaTiaRideAsync(id, lifetime.Token);
                ShowSyncPanel();
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Could not import a backed-up ZenvaTia ride.", ex);
            CxMessageBox.Show("Could not load ZenvaTia rides. Check your connection and sign in to the account used in ZenvaTia.", Icon.Error);
        }
    }

    private void ImportFromStrava_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TelemetryViewModel model)
            ExecuteCommand(model.ImportFromStravaCommand);
    }

    private void AdjustSync_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TelemetryViewModel model)
            ExecuteCommand(model.SyncTelemetryCommand);
    }

    private async void ShowSyncPanel()
    {
        if (syncing || App.MainWindow is not Window owner || DataContext is not TelemetryViewModel model)
            return;

        MainWindowViewModel? vm = App.ViewModel;
        var media = vm?.MediaElement;
        if (vm?.SelectedGalleryItem is not { } selectedItem || media == null || vm.IsExporting)
            return;

        // Position and play state are captured before pausing so the finally block can return the
        // player to them.
        var position = media.ActualPosition ?? TimeSpan.Zero;
        var playing = media.IsPlaying;
        // Set before the first await, so a second request on the UI thread sees the flag and
        // returns. The ZenvaTia import also checks it.
        syncing = true;
        try
        {
            await media.Pause();
            // The window receives the current offset in seconds and a callback that applies the
            // offset the user chooses.
            var window = new GpsSyncWindow(
                media,
                selectedItem.VideoFilePath!,
                selectedItem.DurationSeconds,
                Telemetry.Instance.SyncOffset.TotalSeconds,
                async seconds =>
                {
                    // The selection and export state are checked again when the offset is applied,
                    // because they can change while the window is open; throwing keeps the offset
                    // off another video.
                    if (!ReferenceEquals(vm.SelectedGalleryItem, selectedItem) || vm.IsExporting)
                        throw new InvalidOperationException("The selected video changed or an export is running.");
                    await model.ApplySyncOffsetAsync(seconds);
                });
            // Waits until the window closes; its bool result is not used.
            await window.ShowDialog<bool>(owner);
        }
        catch (Exception ex)
        {
            App.Log.Error("Could not open GPS synchronization.", ex);
            CxMessageBox.Show("GPS synchronization could not open. Check that the video and GPS data are loaded.", Icon.Error);
        }
        finally
        {
            // Always restore the main window to the exact point the user was looking at.
            try
            {
                // Pauses, seeks back, recomputes telemetry at that point, and resumes only if the
                // video was playing before.
                await media.Pause();
                await media.Seek(position);
                Telemetry.Instance.ComputeAt(position);
                if (playing)
                    await media.Play();
            }
            catch (Exception ex)
            {
                // Restore errors are only logged, so the flag below is still cleared.
                App.Log.Error("Could not restore playback after GPS sync.", ex);
            }

            // Cleared after restoring playback, even if opening the window or restoring failed, so
            // later sync requests are accepted.
            syncing = false;
            UpdateTelemetryState();
        }
    }

    private void RemoveExternalTelemetry_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TelemetryViewModel model)
            ExecuteCommand(model.RemoveTelemetryCommand);
    }

    private static void ExecuteCommand(System.Windows.Input.ICommand command)
    {
        // Called with a null parameter; a command that cannot execute is ignored without any
        // message.
        if (command.CanExecute(null))
            command.Execute(null);
    }
}
