/*
 * Validates and builds the telemetry records that the client queues, stores and uploads. IsValid
 * is the single gate for every record: it allows feedback with a rating, an optional comment and
 * an optional email, or one of a fixed set of event names, each with its own rule for Detail.
 * DescribeError turns an exception into an "error" Detail that fits those rules.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace JalneTro.Insights;

public sealed record InsightEvent
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid InstallationId { get; init; }
    public string Platform { get; init; } = "";
    public string Version { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTimeOffset OccurredAt { get; init; }
    public double? DurationSeconds { get; init; }
    public string? Detail { get; init; }
    public int? Rating { get; init; }
    public string? Comment { get; init; }
    public string? ContactEmail { get; init; }

    /// <summary>
    /// Feedback needs Rating 1 to 5 and no Detail or duration; a whitespace-only email skips the
    /// address parse. Every other name needs Rating, Comment and ContactEmail null, and an unlisted
    /// name always fails. A null DurationSeconds passes, and NaN is listed because it fails the
    /// less-than test.
    /// </summary>
    public bool IsValid() =>
        Id != Guid.Empty
        && InstallationId != Guid.Empty
        && Platform is "windows" or "macos" or "linux"
        && Version is { Length: <= 40 } && System.Version.TryParse(Version, out _)
        && DurationSeconds is not (< 0 or > 604800 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
        && (Name == "feedback"
            ? Rating is >= 1 and <= 5
                && (Comment?.Length ?? 0) <= 2000
                && (ContactEmail?.Length ?? 0) <= 254
                && Detail is null
                && DurationSeconds is null
                && (string.IsNullOrWhiteSpace(ContactEmail) || MailAddress.TryCreate(ContactEmail, out _))
            : Rating is null && Comment is null && ContactEmail is null && (Name switch
            {
                "session_started" or "session_ended" or "export_failed" or "import_failed"
                or "previous_session_unclosed" or "installed_version_changed" or "widget_added"
                or "gps_sync_saved" or "export_started" or "update_available"
                or "export_completed" or "export_cancelled" or "update_check_failed" => Detail is null,
                "import_completed" => Detail is "embedded_gps" or "no_embedded_gps",
                "gps_import_completed" => Detail is "fit" or "gpx",
                "error" => Detail is { Length: <= 1500 } && Regex.IsMatch(Detail, @"\A[A-Za-z0-9_.+`<>:;| -]+\z"),
                _ => false
            }));

    /// <summary>
    /// Builds an "error" detail that passes IsValid: exception type name, then up to eight frames
    /// from JalneTro namespaces, joined by semicolons.
    /// </summary>
    public static string DescribeError(Exception exception)
    {
        // Passing false skips file and line capture; a null frame array becomes empty.
        var frames = new StackTrace(exception, false).GetFrames() ?? [];
        // Frames without a method or declaring namespace drop out through the "is true" test
        // rather than throwing.
        var methods = frames.Select(frame => frame.GetMethod())
            .Where(method => method?.DeclaringType?.Namespace?.StartsWith("JalneTro", StringComparison.Ordinal) is true)
            .Take(8).Select(method => method!.DeclaringType!.FullName + "." + method.Name);
        // With no matching frames this still yields a non-empty value such as
        // "System.IO.IOException;", so the regex's one-or-more rule holds.
        var value = exception.GetType().FullName + ";" + string.Join(";", methods);
        // Truncating before replacing keeps the limit, because each disallowed character becomes
        // exactly one underscore; commas and brackets in generic type names turn into underscores.
        return Regex.Replace(value.Length > 1500 ? value[..1500] : value, @"[^A-Za-z0-9_.+`<>:;| -]", "_");
    }
}
