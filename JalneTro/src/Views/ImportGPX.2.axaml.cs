/*
 * Shows which GPS telemetry source the selected gallery item uses, and sends this panel's button
 * clicks to commands on the TelemetryViewModel it creates as its own data context.
 * UpdateTelemetryState is the one place that sets visibility and text from the selected item. It
 * runs from the constructor, on load, on SourceChanged, on each gallery selection and on changes
 * to the selected item's telemetry properties. While loaded, the control listens to
 * PropertyChanged on at most one selected item and swaps it on each selection. ShowSyncPanel
 * pauses playback, opens a modal offset dialog, then restores the earlier position and play state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Alvilix.Metrics;
using ReactiveUI;
using JalneTro.Helpers;
using JalneTro.ViewModels;
using System;
using System.Reactive.Linq;

namespace JalneTro.Views
{
    public partial class ImportGPX : UserControl
    {
        /// <summary>
        /// Holds the item currently being listened to, so the handler is removed from that same
        /// object even after App.ViewModel's selection has moved on.
        /// </summary>
        private System.ComponentModel.INotifyPropertyChanged? _selectedItemNotifier;
        /// <summary>
        /// True while the sync dialog is open, so another SyncRequested returns early instead of
        /// opening a second dialog; cleared in ShowSyncPanel's finally block.
        /// </summary>
        private bool syncing;
        public ImportGPX()
        {
            InitializeComponent();
            DataContext = new TelemetryViewModel();
            ((TelemetryViewModel) DataContext).SyncRequested += (_, _) => ShowSyncPanel();
            ((TelemetryViewModel) DataContext).SourceChanged += (_, _) => UpdateTelemetryState();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Runs before load so the panels start consistent; with no App.ViewModel or no
            // selection this shows the no-telemetry state.
            UpdateTelemetryState();
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Without the app-wide view model nothing is subscribed, and OnUnloaded skips the
            // matching removal.
            if (App.ViewModel == null)
            {
                return;
            }

            App.ViewModel.GalleryItemSelected += ViewModel_GalleryItemSelected;
            AttachToSelectedGalleryItem();
            UpdateTelemetryState();
        }

        private void ViewModel_OnSourceUpdated(object? sender, EventArgs e)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTelemetryState);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            if (App.ViewModel != null)
            {
                App.ViewModel.GalleryItemSelected -= ViewModel_GalleryItemSelected;
            }

            // Releases the selected item's reference to this control's handler once the control
            // leaves the tree.
            DetachFromSelectedGalleryItem();
        }

        private void ViewModel_GalleryItemSelected(object? sender, GalleryItemSelectedEventArgs e)
        {
            AttachToSelectedGalleryItem();
            UpdateTelemetryState();
            // This also watches HasTelemetry through ReactiveUI; DistinctUntilChanged drops
            // repeated equal values, and each refresh is posted to the UI thread.
            App.ViewModel.SelectedGalleryItem.WhenAnyValue(x => x.HasTelemetry).DistinctUntilChanged()
                .Subscribe(_ => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTelemetryState));
        }

        private void AttachToSelectedGalleryItem()
        {
            // Detaching first means reselecting the same item, or attaching twice, never adds the
            // handler twice.
            DetachFromSelectedGalleryItem();

            // An item that does not implement INotifyPropertyChanged leaves _selectedItemNotifier
            // null, so only selection events refresh the view.
            if (App.ViewModel?.SelectedGalleryItem is System.ComponentModel.INotifyPropertyChanged notifier)
            {
                _selectedItemNotifier = notifier;
                _selectedItemNotifier.PropertyChanged += SelectedItem_PropertyChanged;
            }
        }

        private void DetachFromSelectedGalleryItem()
        {
            if (_selectedItemNotifier != null)
            {
                _selectedItemNotifier.PropertyChanged -= SelectedItem_PropertyChanged;
            }

            _selectedItemNotifier = null;
        }

        private void SelectedItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties may have changed, so it refreshes
            // just like the two telemetry properties.
            if (string.IsNullOrEmpty(e.PropertyName) ||
                e.PropertyName == nameof(GalleryItem.HasTelemetry) ||
                e.PropertyName == nameof(GalleryItem.TelemetryOrigin))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTelemetryState);
            }
        }

        private void UpdateTelemetryState()
        {
            GalleryItem item = App.ViewModel?.SelectedGalleryItem;
            var hasTelemetry = item?.HasTelemetry == true;
            // Example: HasTelemetry true with origin None becomes Embedded, giving "GoPro embedded
            // telemetry"; without telemetry the origin stays None.
            var origin = hasTelemetry ? item.TelemetryOrigin :
                TelemetryOrigin.None;
            if (hasTelemetry && origin == TelemetryOrigin.None)
            {
                origin = TelemetryOrigin.Embedded;
            }

            // Only Gpx, Fit and Strava count as external; Embedded and any other value get the
            // embedded help text and the use-external button.
            var external = origin is TelemetryOrigin.Gpx or
                TelemetryOrigin.Fit or TelemetryOrigin.Strava;

            // Exactly one of NoTelemetryState and SourceState is visible; with telemetry, each
            // help/action pair shows exactly one member.
            NoTelemetryState.IsVisible = !hasTelemetry;
            SourceState.IsVisible = hasTelemetry;
            EmbeddedHelpText.IsVisible = hasTelemetry && !external;
            ExternalHelpText.IsVisible = hasTelemetry && external;
            UseExternalTelemetryButton.IsVisible = hasTelemetry && !external;
            ExternalActions.IsVisible = hasTelemetry && external;

            // The source texts keep their last values here, since SourceState is hidden.
            if (!hasTelemetry)
            {
                return;
            }

            SourceTitleText.Text = GetSourceTitle(origin);
            SourceDetailsText.Text = GetSourceDetails(origin);
        }

        /// <summary>
        /// Origins not listed fall back to a generic label; None never reaches this from
        /// UpdateTelemetryState, which maps it to Embedded.
        /// </summary>
        private static string GetSourceTitle(TelemetryOrigin origin)
        {
            return origin switch
            {
                TelemetryOrigin.Embedded => "GoPro embedded telemetry",
                TelemetryOrigin.Gpx => "Imported GPX telemetry",
                TelemetryOrigin.Fit => "Imported FIT telemetry",
                TelemetryOrigin.Strava => "Strava telemetry",
                _ => "GPS telemetry"
            };
        }

        private static string GetSourceDetails(TelemetryOrigin origin)
        {
            return origin switch
            {
                TelemetryOrigin.Embedded => "Embedded GPS",
                TelemetryOrigin.Gpx => "Imported from GPX",
                TelemetryOrigin.Fit => "Imported from FIT",
                TelemetryOrigin.Strava => "Imported from Strava",
                _ => "GPS telemetry"
            };
        }

        /// <summary>
        /// ExecuteCommand ignores the click when the command's CanExecute is false.
        /// </summary>
        private void ImportFromFile_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is TelemetryViewModel viewModel)
            {
                ExecuteCommand(viewModel.ImportFromFileCommand);
            }
        }

        private void ImportFromStrava_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is TelemetryViewModel viewModel)
            {
                ExecuteCommand(viewModel.ImportFromStravaCommand);
            }
        }

        private void AdjustSync_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is TelemetryViewModel viewModel)
            {
                ExecuteCommand(viewModel.SyncTelemetryCommand);
            }
        }

        private async void ShowSyncPanel()
        {
            if (syncing || App.MainWindow is not { } owner ||
                DataContext is not TelemetryViewModel model)
            {
                return;
            }

            var vm = App.ViewModel;
            var media = vm?.MediaElement;
            var item = vm?.SelectedGalleryItem;
            // Sync is not offered during an export or without loaded media and a selection.
            if (media == null || item == null || vm!.IsExporting)
            {
                return;
            }

            // A null position restores to zero; position and play state are captured before
            // pausing so the finally block can bring them back.
            var position = media.ActualPosition ?? TimeSpan.Zero;
            var playing = media.IsPlaying;
            syncing = true;
            try
            {
                await media.Pause();
                var window = new GpsSyncWindow(
                    media,
                    Telemetry.Instance.SyncOffset.TotalSeconds,
                    async seconds =>
                    {
                        // Rechecked when an offset is applied, because the selection or export
                        // state may have changed while the dialog was open; throwing leaves the
                        // offset unapplied for a different video.
                        if (!ReferenceEquals(vm.SelectedGalleryItem, item) ||
                            vm.IsExporting)
                        {
                            throw new InvalidOperationException(
                                "The selected video changed or an export is running.");
                        }
                        await model.ApplySyncOffsetAsync(seconds);
                    });
                // Awaiting the modal dialog keeps syncing true until the window closes; its bool
                // result is not used.
                await window.ShowDialog<bool>(owner);
            }
            catch (Exception ex)
            {
                // Failures from pausing, building or showing the window are logged and shown to
                // the user.
                App.Log.Error("Could not open GPS synchronization.", ex);
                CxMessageBox.Show(
                    "GPS synchronization could not open. Check that the " +
                    "video and GPS data are loaded.",
                    MsBox.Avalonia.Enums.Icon.Error);
            }
            finally
            {
                // Restoration has its own try, so a playback error is only logged and syncing is
                // still reset.
                try
                {
                    await media.Pause();
                    await media.Seek(position);
                    // Telemetry is recomputed at the restored position so the display matches that
                    // frame.
                    Telemetry.Instance.ComputeAt(position);
                    if (playing)
                    {
                        await media.Play();
                    }
                }
                catch (Exception ex)
                {
                    App.Log.Error("Could not restore playback after GPS sync.", ex);
                }

                syncing = false;
            }
        }

        private void RemoveExternalTelemetry_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is TelemetryViewModel viewModel)
            {
                ExecuteCommand(viewModel.RemoveTelemetryCommand);
            }
        }

        /// <summary>
        /// Both CanExecute and Execute receive a null parameter.
        /// </summary>
        private static void ExecuteCommand(System.Windows.Input.ICommand command)
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}
