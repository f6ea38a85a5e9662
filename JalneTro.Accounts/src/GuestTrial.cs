/*
 * Tracks a 14-day guest trial and reports zero days left once the clock has been seen moving
 * backwards.
 */
namespace JalneTro.Accounts;

public sealed class GuestTrial
{
    public const int DurationDays = 14;

    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
    public bool Accepted { get; set; }
    public bool ClockInvalid { get; set; }

    public void Observe(DateTimeOffset now)
    {
        // A jump back of more than five minutes flags the clock for good; LastSeen only ever moves
        // forward.
        if (LastSeen is { } previous && now - previous < TimeSpan.FromMinutes(-5)) ClockInvalid = true;
        if (LastSeen is null || now > LastSeen) LastSeen = now;
    }

    public void Start(DateTimeOffset now)
    {
        Observe(now);
        StartedAt ??= now;
        Accepted = true;
    }

    public int DaysRemaining(DateTimeOffset now)
    {
        if (ClockInvalid || StartedAt is not { } started || now - started < TimeSpan.FromMinutes(-5)) return 0;
        // Partial days round up: after 2.5 days, ceil(11.5) leaves 12.
        return (int)Math.Clamp(Math.Ceiling(DurationDays - (now - started).TotalDays), 0, DurationDays);
    }
}
