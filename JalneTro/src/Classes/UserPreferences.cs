/*
 * Keeps three editor settings in one JSON file, loaded lazily on first access and cached for the
 * life of the process. Each setter changes the cached state and rewrites the whole file. Read and
 * Write share one lock, so a write never interleaves with loading. Read or save failures are
 * logged, and the app keeps running on defaults or on the in-memory values.
 */
using System.Text.Json;
using JalneTro.Models;
using JalneTro.Updates;

namespace JalneTro.Classes;

/// <summary>
/// The user's editor preferences, kept in UserData.Root/UserPreferences.json. Read once, and
/// written whenever one changes.
/// </summary>
internal static class UserPreferences
{
    private sealed class State
    {
        /// <summary>
        /// These defaults apply when the file is missing, unreadable or lacks the property.
        /// </summary>
        public MeasurementSystem PreferredMeasurementSystem { get; set; } = MeasurementSystem.Metric;
        public bool ShowSmartEventMarkers { get; set; } = true;
        public bool TimelineCollapsed { get; set; }
    }

    private static readonly object Gate = new();
    private static State? state;
    private static readonly string FilePath = Path.Combine(UserData.Root, "UserPreferences.json");

    public static MeasurementSystem PreferredMeasurementSystem { get => Read().PreferredMeasurementSystem; set => Write(s => s.PreferredMeasurementSystem = value); }
    public static bool ShowSmartEventMarkers { get => Read().ShowSmartEventMarkers; set => Write(s => s.ShowSmartEventMarkers = value); }
    public static bool TimelineCollapsed { get => Read().TimelineCollapsed; set => Write(s => s.TimelineCollapsed = value); }

    private static State Read()
    {
        lock (Gate)
        {
            if (state is not null) return state;
            // A JSON null yields null and, like a missing file, ends in defaults below. The enum
            // is stored as a number, and a number matching no MeasurementSystem member replaces
            // the whole state, so the other two settings reset too.
            try { state = File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) : null; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                App.Log.Warn($"Preferences unavailable: {error.GetType().Name}");
            }
            // An unknown unit from a damaged file falls back to the defaults.
            if (state is null || !Enum.IsDefined(state.PreferredMeasurementSystem)) state = new State();
            return state;
        }
    }

    private static void Write(Action<State> change)
    {
        lock (Gate)
        {
            // Read takes the same lock again, which Monitor allows for the thread already holding
            // it, and makes sure state is loaded before the change.
            change(Read());
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Writing to a temporary file and then moving it over the old one means the
                // existing file is replaced only after the new content is complete.
                File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(state));
                File.Move(FilePath + ".tmp", FilePath, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                App.Log.Warn($"Preferences not saved: {error.GetType().Name}");
            }
        }
    }
}
