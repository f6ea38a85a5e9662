/*
 * Queues telemetry in a persisted state file, uploads it in batches, and schedules the feedback
 * prompt. Each change to the shared State happens under one lock and is saved straight away.
 * FlushAsync takes up to 100 valid, recent events, posts them, removes only the acknowledged Ids,
 * and on failure pushes back the next attempt. Feedback and error descriptions are posted directly
 * and never enter the queue.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace JalneTro.Insights;

/// <summary>Thread-safe and bounded; failures back off instead of blocking application actions.</summary>
public sealed class InsightsClient
{
    /// <summary>
    /// Serialized as a whole to insights.json; Load checks and trims it before use.
    /// </summary>
    public sealed class State
    {
        public Guid InstallationId { get; set; } = Guid.NewGuid();
        public bool UsageEnabled { get; set; } = true;
        public bool DiagnosticsEnabled { get; set; } = true;
        public DateTimeOffset FirstUse { get; set; }
        public int Sessions { get; set; }
        public int SuccessfulExports { get; set; }
        public bool NeverAsk { get; set; }
        public string LastVersion { get; set; } = "";
        public bool SessionOpen { get; set; }
        public DateTimeOffset NextPrompt { get; set; }
        /// <summary>
        /// Held oldest first: Track appends at the end and evicts from the front.
        /// </summary>
        public List<InsightEvent> Pending { get; set; } = [];
    }

    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly string path;
    private readonly TimeProvider clock;
    private readonly string version, platform;
    /// <summary>
    /// Guards state and Save; every Save call in this class runs while holding it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Lets only one FlushAsync upload run at a time.
    /// </summary>
    private readonly SemaphoreSlim uploadGate = new(1, 1);
    private State state;
    /// <summary>
    /// Earliest time FlushAsync may upload; it is not persisted, so a new instance can upload at
    /// once.
    /// </summary>
    private DateTimeOffset nextUpload;
    /// <summary>
    /// Consecutive failed uploads, used as the exponent in Backoff.
    /// </summary>
    private int failures;
    /// <summary>
    /// Null when no session is running; StartSession and EndSession use it as the session flag.
    /// </summary>
    private DateTimeOffset? sessionStarted;
    private bool editingSession;
    private string? accountToken;

    public InsightsClient(string directory, Uri origin, string version, string platform, HttpClient http,
        TimeProvider? clock = null)
    {
        // Rejects non-HTTPS origins and any origin carrying user info.
        if (origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length > 0)
            throw new ArgumentException("Insights requires HTTPS.", nameof(origin));
        this.http = http; this.clock = clock ?? TimeProvider.System; this.version = version;
        // The leading slash replaces any path already in origin.
        this.platform = platform; endpoint = new Uri(origin, "/api/insights");
        path = Path.Combine(directory, "insights.json");
        state = Load();
    }

    public bool UsageEnabled { get { lock (gate) return state.UsageEnabled; } }
    public bool DiagnosticsEnabled { get { lock (gate) return state.DiagnosticsEnabled; } }

    public void SetConsent(bool usage, bool diagnostics)
    {
        lock (gate)
        {
            state.UsageEnabled = usage;
            state.DiagnosticsEnabled = diagnostics;
            // Turning diagnostics off drops queued "error" events; turning usage off drops every
            // other queued event.
            state.Pending.RemoveAll(item => item.Name == "error" ? !diagnostics : !usage);
            Save();
        }
    }
    /// <summary>
    /// accountToken (from the account server, for this origin) attributes the session's uploads
    /// to the signed-in account as a bearer token; null starts the session unattributed.
    /// </summary>
    public void StartSession(string? accountToken = null)
    {
        bool empty;
        lock (gate)
        {
            // A second call while a session runs leaves the first token in place.
            empty = sessionStarted is null; if (!empty) return;
            sessionStarted = clock.GetUtcNow();
            this.accountToken = accountToken;
            // SessionOpen is still true from an earlier run that never reached EndSession.
            if (state.SessionOpen) Track("previous_session_unclosed");
            // On first use LastVersion is empty, so no version-change event is queued.
            if (!string.IsNullOrEmpty(state.LastVersion) && state.LastVersion != version) Track("installed_version_changed");
            state.LastVersion = version; state.SessionOpen = true; Save();
        }
        // Track takes the lock itself, so it is called after the block.
        Track("session_started");
    }
    public void EndSession()
    {
        DateTimeOffset? started;
        lock (gate) { started = sessionStarted; sessionStarted = null; state.SessionOpen = false; Save(); }
        // For example, 1800 seconds for half an hour; a duration over 604800 fails IsValid, and
        // Track drops it silently.
        if (started is { } start) Track("session_ended", (clock.GetUtcNow() - start).TotalSeconds);
    }
    public void ExportCompleted()
    {
        // A completed export also counts as the editing session.
        RecordEditingSession();
        lock (gate) { state.SuccessfulExports++; Save(); }
    }

    /// <summary>Counts at most one usage session during a process lifetime.</summary>
    public void RecordEditingSession()
    {
        lock (gate)
        {
            // The flag is per instance, so Sessions rises by at most one for each client.
            if (editingSession) return;
            editingSession = true;
            state.Sessions++;
            Save();
        }
    }

    public async Task<bool> SendDescriptionsAsync(IEnumerable<string> descriptions,
        CancellationToken cancellationToken = default)
    {
        // Duplicates are removed before the cap. One invalid description, for example one over
        // 1500 characters, rejects the whole batch. The post carries no bearer token, and HTTP
        // exceptions reach the caller.
        var pending = descriptions.Distinct().Take(100).Select(CreateError).ToArray();
        if (pending.Length == 0 || pending.Any(item => !item.IsValid())) return false;
        var response = await http.PostAsJsonAsync(endpoint, pending, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public bool FeedbackDue
    {
        get
        {
            // NextPrompt starts at its default, the minimum date, so at first only the seven days
            // after FirstUse, three sessions and one export decide.
            lock (gate) return !state.NeverAsk && state.Sessions >= 3 && state.SuccessfulExports > 0
                && clock.GetUtcNow() >= state.FirstUse.AddDays(7) && clock.GetUtcNow() >= state.NextPrompt;
        }
    }
    public void DismissFeedback(bool never = false)
    {
        // Once set, never stays true; any dismissal postpones the prompt by 30 days.
        lock (gate) { state.NeverAsk |= never; state.NextPrompt = clock.GetUtcNow().AddDays(30); Save(); }
    }
    public void Track(string name, double? duration = null, string? detail = null)
    {
        lock (gate)
        {
            if (name == "error" ? !state.DiagnosticsEnabled : !state.UsageEnabled) return;
            // Each Create gives a new Id and the current time.
            var item = Create(name) with { DurationSeconds = duration, Detail = detail };
            // Unknown names or wrong Detail values are dropped without notice.
            if (!item.IsValid()) return;
            if (state.Pending.Count >= 100) state.Pending.RemoveAt(0);
            state.Pending.Add(item);
            Save();
        }
    }

    /// <summary>
    /// Set by SendFeedbackAsync for display; null after a successful send.
    /// </summary>
    public string? FeedbackError { get; private set; }

    /// <summary>Why the last upload failed ("HTTP 503", an exception type); null once one succeeds.</summary>
    public string? LastDeliveryFailure { get; private set; }

    public async Task<bool> SendFeedbackAsync(int rating, string? comment, string? email,
        CancellationToken cancellationToken = default, Guid? submissionId = null)
    {
        comment = comment?.Trim(); email = email?.Trim();
        // Checked before IsValid so an overlong email gets its own message.
        if (email is { Length: > 254 }) { FeedbackError = "Email is too long."; return false; }
        // Passing submissionId lets a resend carry the same Id.
        var item = Create("feedback") with { Rating = rating, Comment = comment, ContactEmail = email,
            Id = submissionId ?? Guid.NewGuid() };
        if (!item.IsValid()) { FeedbackError = "Choose 1–5 and ensure comments are 2000 characters or fewer."; return false; }
        HttpResponseMessage response;
        // Only request failures are caught; cancellation reaches the caller.
        try { response = await http.PostAsJsonAsync(endpoint, item, cancellationToken); }
        catch (HttpRequestException ex) { FeedbackError = ex.Message; return false; }
        FeedbackError = response.IsSuccessStatusCode ? null : "JalneTro Admin could not save feedback right now.";
        return response.IsSuccessStatusCode;
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // A cheap check before trying the semaphore.
        if (clock.GetUtcNow() < nextUpload) return;
        // A zero timeout makes a concurrent flush return at once instead of waiting.
        if (!await uploadGate.WaitAsync(0, cancellationToken)) return;
        try
        {
            // Checked again because a flush that just finished may have moved nextUpload.
            if (clock.GetUtcNow() < nextUpload) return;
            InsightEvent[] pending;
            lock (gate)
            {
                // Drops invalid events and events more than seven days old before sending.
                var removed = state.Pending.RemoveAll(item => !item.IsValid()) + state.Pending.RemoveAll(IsExpired);
                if (removed > 0) Save();
                pending = state.Pending.Take(100).ToArray();
            }
            if (pending.Length == 0) return;
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(pending) };
            if (accountToken is not null) request.Headers.Authorization = new("Bearer", accountToken);
            var response = await http.SendAsync(request, cancellationToken);
            // The batch stays queued for the next attempt.
            if (!response.IsSuccessStatusCode) { Backoff($"HTTP {(int)response.StatusCode}"); return; }
            var ids = pending.Select(item => item.Id).ToHashSet();
            // Removing by Id keeps events that Track added during the upload.
            lock (gate) { state.Pending.RemoveAll(item => ids.Contains(item.Id)); Save(); }
            // After a success the next upload waits at least one minute.
            nextUpload = clock.GetUtcNow().AddMinutes(1); failures = 0; LastDeliveryFailure = null;
        }
        catch (HttpRequestException) { Backoff(nameof(HttpRequestException)); }
        catch (OperationCanceledException) { Backoff("timeout"); }
        catch (IOException) { Backoff(nameof(IOException)); }
        catch (UnauthorizedAccessException) { Backoff(nameof(UnauthorizedAccessException)); }
        finally { uploadGate.Release(); }
    }

    private void Backoff(string failure)
    {
        LastDeliveryFailure = failure;
        // The delay doubles per failure and stops at 60 minutes: 2, 4, 8, 16 and 32 minutes for
        // failures one to five, then min(60, 64) = 60.
        nextUpload = clock.GetUtcNow().AddMinutes(Math.Min(60, Math.Pow(2, Math.Min(++failures, 6))));
    }
    private InsightEvent Create(string name) => new() { InstallationId = state.InstallationId,
        Version = version, Platform = platform, Name = name, OccurredAt = clock.GetUtcNow() };
    private InsightEvent CreateError(string description) => Create("error") with { Detail = description };
    private bool IsExpired(InsightEvent item) => item.OccurredAt < clock.GetUtcNow().AddDays(-7);
    /// <summary>
    /// Falls back to a fresh State, with a new InstallationId and FirstUse set to now, when the
    /// file is missing, larger than 262144 bytes, unreadable, or fails the range checks.
    /// </summary>
    private State Load()
    {
        try
        {
            var info = new FileInfo(path);
            if (info is { Exists: true, Length: <= 262_144 })
            {
                var loaded = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
                if (loaded is not null && loaded.InstallationId != Guid.Empty && loaded.Pending is not null
                    && loaded.FirstUse >= DateTimeOffset.UnixEpoch
                    && loaded.FirstUse <= clock.GetUtcNow().AddDays(1) && loaded.Sessions >= 0 && loaded.SuccessfulExports >= 0)
                {
                    // Keeps the newest 100 events that are valid, not feedback, not expired, and
                    // still allowed by the stored consent.
                    loaded.Pending = loaded.Pending.Where(item => item is not null && item.IsValid()
                        && item.Name != "feedback"
                        && item.OccurredAt >= clock.GetUtcNow().AddDays(-7)
                        && (item.Name == "error" ? loaded.DiagnosticsEnabled : loaded.UsageEnabled)).TakeLast(100).ToList();
                    return loaded;
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return new State { FirstUse = clock.GetUtcNow() };
    }
    /// <summary>
    /// Writes to a temporary file and then replaces the target, so a failed write leaves the
    /// earlier file intact. I/O errors are ignored and the in-memory state stays current.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state));
            File.Move(path + ".tmp", path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
