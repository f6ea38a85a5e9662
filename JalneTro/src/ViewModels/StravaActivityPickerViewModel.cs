/*
 * Backs a picker that connects to a Strava client, loads a list of activities and lets the user
 * select one to import. The two commands run ConnectAsync and RefreshAsync, and both fill the list
 * through LoadActivitiesAsync. Busy state, connection state and error text are private fields;
 * their setters raise notifications for the computed flags the view binds to. StravaActivity is
 * the JSON-mapped item shown in the list, with text properties formatted for display.
 */
using Alvilix.ME.Common;
using System.Collections.ObjectModel;
using ReactiveUI;
using JalneTro.Classes;

namespace JalneTro.ViewModels;

internal class StravaActivityPickerViewModel : ReactiveObject
{
    private readonly IStravaClient _stravaClient;
    private StravaActivity? _selectedActivity;
    private bool _isConnected;
    private bool _isBusy;
    private bool _hasActivities;
    private string? _errorMessage;

    public ObservableCollection<StravaActivity> Activities { get; } = [];

    public StravaActivity? SelectedActivity
    {
        get => _selectedActivity;
        set
        {
            // CanImport is computed from the selection, so it must be notified here as well.
            this.RaiseAndSetIfChanged(ref _selectedActivity, value);
            this.RaisePropertyChanged(nameof(CanImport));
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // Both show-state flags are computed from IsConnected and need their own
            // notifications.
            this.RaiseAndSetIfChanged(ref _isConnected, value);
            this.RaisePropertyChanged(nameof(ShowConnectState));
            this.RaisePropertyChanged(nameof(ShowActivityState));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanImport));
        }
    }

    public bool HasActivities
    {
        get => _hasActivities;
        private set
        {
            this.RaiseAndSetIfChanged(ref _hasActivities, value);
            this.RaisePropertyChanged(nameof(ShowEmptyState));
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorMessage, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool ShowConnectState => !IsConnected;
    public bool ShowActivityState => IsConnected;
    /// <summary>
    /// The empty state shows only once connected, not loading, and with no activities loaded.
    /// </summary>
    public bool ShowEmptyState => IsConnected && !IsBusy && !HasActivities;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool CanImport => SelectedActivity is not null && !IsBusy;

    public ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> ConnectCommand { get; }
    public ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> RefreshCommand { get; }

    public StravaActivityPickerViewModel(IStravaClient stravaClient)
    {
        _stravaClient = stravaClient;
        // Writes the field directly, so no change notification fires during construction; the
        // starting state is copied from the client.
        _isConnected = stravaClient.IsConnected;

        ConnectCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ConnectAsync);
        RefreshCommand = ReactiveUI.ReactiveCommand.CreateFromTask(RefreshAsync);
    }

    private async Task ConnectAsync()
    {
        // Returns early while a connect or refresh is running, so the two cannot overlap.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            await _stravaClient.ConnectAsync(default);

            // Set only after the client's connect completes without throwing. If loading then
            // fails, the view stays connected and shows the error.
            IsConnected = true;
            await LoadActivitiesAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as no error, so any message is cleared instead of shown.
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // ShowEmptyState depends on IsBusy, but the IsBusy setter does not raise it, so it is
            // raised here once loading ends.
            this.RaisePropertyChanged(nameof(ShowEmptyState));
        }
    }

    private async Task RefreshAsync()
    {
        // Refreshing does nothing before a connection exists or while another operation runs.
        if (!IsConnected || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            await LoadActivitiesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            this.RaisePropertyChanged(nameof(ShowEmptyState));
        }
    }

    private async Task LoadActivitiesAsync()
    {
        var activities = await _stravaClient.GetActivitiesAsync(1, 50, default);
        // The list is cleared only after the fetch returns, so a failing fetch leaves the previous
        // activities in place.
        Activities.Clear();

        foreach (var activity in activities)
        {
            Activities.Add(activity);
        }

        // Clears any choice from the old list, which makes CanImport false until the user picks
        // again.
        SelectedActivity = null;
        HasActivities = Activities.Count > 0;
    }
}

public sealed class StravaActivity
{
    /// <summary>
    /// The attributes map the snake_case JSON field names onto these properties when deserialized
    /// with System.Text.Json.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long Id { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; init; } = "Untitled activity";

    [System.Text.Json.Serialization.JsonPropertyName("sport_type")]
    public string SportType { get; init; } = "Activity";

    [System.Text.Json.Serialization.JsonPropertyName("start_date")]
    public DateTimeOffset StartDate { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("start_date_local")]
    public DateTime StartDateLocal { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("elapsed_time")]
    public int ElapsedSeconds { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("distance")]
    public double DistanceMeters { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("total_elevation_gain")]
    public double ElevationGainMeters { get; init; }

    public string DateText => StartDateLocal.ToString("MMM d, yyyy, HH:mm");
    /// <summary>
    /// Uses kilometres from 1000 m upward with up to two decimals: 1500 gives "1.5 km" and 12345
    /// gives "12.35 km"; 850 gives "850 m".
    /// </summary>
    public string DistanceText => DistanceMeters >= 1000
        ? $"{DistanceMeters / 1000:0.##} km"
        : $"{DistanceMeters:0} m";
    public string DurationText
    {
        get
        {
            var elapsed = TimeSpan.FromSeconds(ElapsedSeconds);
            // 3725 s gives "1h 2m". Under an hour, whole minutes are shown with a floor of one, so
            // 30 s gives "1 min".
            return elapsed.TotalHours >= 1
                ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m"
                : $"{Math.Max(1, (int)elapsed.TotalMinutes)} min";
        }
    }
    public string DetailsText => SportType + "  •  " + DurationText;
}
