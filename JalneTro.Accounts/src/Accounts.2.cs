/*
 * Tracks a fixed-length guest trial against observed clock readings, and maps plan names to ranks,
 * feature lists and display labels. PlanAccess.Has grants a feature only when the plan rank and
 * the grant's own feature list both allow it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalneTro.Accounts;

/// <summary>
/// v4.0 — free 14-day trial with anti-rollback state.
/// The last-seen timestamp never decreases; a backward clock jump beyond
/// five minutes disables the trial.
/// </summary>
public sealed class GuestTrial
{
    public const int DurationDays = 14;

    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
    public bool Accepted { get; set; }
    public bool ClockInvalid { get; set; }

    public void Observe(DateTimeOffset now)
    {
        // A reading more than five minutes earlier than the latest one sets the flag; smaller
        // drift is tolerated.
        if (LastSeen is { } last && now - last < TimeSpan.FromMinutes(-5))
            ClockInvalid = true;
        if (LastSeen is null || now > LastSeen)
            LastSeen = now;
    }

    public void Start(DateTimeOffset now)
    {
        Observe(now);
        // A second Start keeps the first start time, so restarting does not extend the trial.
        StartedAt ??= now;
        Accepted = true;
    }

    public int DaysRemaining(DateTimeOffset now)
    {
        // Readings up to five minutes before the start pass this check; elapsed time is then
        // negative, and the clamp caps the result at 14.
        if (ClockInvalid || StartedAt is not { } started || now - started < TimeSpan.FromMinutes(-5))
            return 0;
        double remaining = DurationDays - (now - started).TotalDays;
        // Partial days round up: 3.2 days elapsed gives 10.8, which returns 11.
        return (int)Math.Clamp(Math.Ceiling(remaining), 0, DurationDays);
    }
}

public static class PlanAccess
{
    public const string Effects = "edit.effects";
    public const string WidgetCustomization = "widgets.customize";
    public const string AdvancedExport = "export.advanced";
    public const string AdaptiveStories = "story.adaptive";
    public const string AutoHighlights = "highlights.auto";
    public const string TelemetrySpeed = "telemetry.speed";

    public static int Rank(string? plan) => plan switch
    {
        "ultimate" => 2,
        "pro" => 1,
        _ => 0,
    };

    /// <summary>
    /// Auto highlights need rank 2 and other features rank 1, so "trial" and unknown plans (rank 0)
    /// are always denied.
    /// </summary>
    public static bool Has(Entitlement? grant, string feature) =>
        grant is not null &&
        Rank(grant.Plan) >= (feature == AutoHighlights ? 2 : 1) &&
        grant.Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>
    /// Plans other than "ultimate" and "pro", including "trial", get only "export".
    /// </summary>
    public static string[] FeaturesFor(string plan) => plan switch
    {
        "ultimate" => ["export", "export.clean", Effects, WidgetCustomization, AdvancedExport,
                        AdaptiveStories, TelemetrySpeed, AutoHighlights],
        "pro" => ["export", "export.clean", Effects, WidgetCustomization, AdvancedExport,
                  AdaptiveStories, TelemetrySpeed],
        _ => ["export"],
    };

    public static string Label(string plan) => plan switch
    {
        "ultimate" => "JalneTro Ultimate",
        "pro" => "JalneTro Pro",
        "trial" => "JalneTro Trial",
        _ => "JalneTro Free",
    };
}
