using System.Net;
using System.Text.Json;
using JalneTro.Insights;

namespace JalneTro.Insights.Tests;

/// <summary>Records each request's address and JSON body; answers with Status, or throws when Fail is set.</summary>
sealed class RecordingHandler : HttpMessageHandler
{
    public readonly List<(Uri Uri, JsonElement Body)> Sent = [];
    public HttpStatusCode Status = HttpStatusCode.OK;
    public bool Fail;
    public string? Auth;
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        if (Fail) throw new HttpRequestException("offline");
        Auth = request.Headers.Authorization?.ToString();
        Sent.Add((request.RequestUri!, JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token)).RootElement.Clone()));
        return new HttpResponseMessage(Status);
    }
}

sealed class Clock : TimeProvider
{
    public DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}

public sealed class InsightsClientTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("insights").FullName;
    readonly Clock clock = new();
    readonly RecordingHandler server = new();

    InsightsClient New(string version = "1.0.0") =>
        new(dir, new Uri("https://insights.test"), version, "linux", new HttpClient(server), clock);
    static string[] Names(JsonElement body) => [.. body.EnumerateArray().Select(e => e.GetProperty("name").GetString()!)];
    string[] SentNames() => [.. server.Sent.SelectMany(s => Names(s.Body))];
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task Queued_events_go_up_in_one_flush_then_wait_a_minute()
    {
        var client = New();
        client.Track("widget_added");
        client.Track("import_completed", detail: "embedded_gps");
        client.Track("error", detail: "System.Exception;JalneTro.Views.MainWindow.Open");
        await client.FlushAsync();
        var (uri, body) = Assert.Single(server.Sent);
        Assert.Equal("https://insights.test/api/insights", uri.ToString());
        Assert.Equal(["widget_added", "import_completed", "error"], Names(body));

        client.Track("export_started");
        await client.FlushAsync();
        Assert.Single(server.Sent);
        clock.Now += TimeSpan.FromMinutes(1);
        await client.FlushAsync();
        Assert.Equal(["export_started"], Names(server.Sent[1].Body));
    }

    [Theory]
    [InlineData(false, true, "error")]
    [InlineData(true, false, "widget_added")]
    public async Task Withdrawn_consent_drops_queued_events_of_that_kind(bool usage, bool diagnostics, string kept)
    {
        var client = New();
        client.Track("widget_added");
        client.Track("error", detail: "E");
        client.SetConsent(usage, diagnostics);
        client.Track("widget_added");
        client.Track("error", detail: "E");
        await client.FlushAsync();
        Assert.Equal([kept, kept], SentNames());
        var reopened = New();
        Assert.Equal((usage, diagnostics), (reopened.UsageEnabled, reopened.DiagnosticsEnabled));
    }

    [Fact]
    public async Task Failed_upload_backs_off_and_keeps_the_events()
    {
        var client = New();
        client.Track("widget_added");
        server.Status = HttpStatusCode.InternalServerError;
        await client.FlushAsync();
        Assert.Equal("HTTP 500", client.LastDeliveryFailure);
        clock.Now += TimeSpan.FromSeconds(119);
        await client.FlushAsync();
        Assert.Single(server.Sent);

        clock.Now += TimeSpan.FromSeconds(1);
        server.Fail = true;
        await client.FlushAsync();
        Assert.Equal("HttpRequestException", client.LastDeliveryFailure);
        server.Fail = false;
        server.Status = HttpStatusCode.OK;
        clock.Now += TimeSpan.FromMinutes(3.9);
        await client.FlushAsync();
        Assert.Single(server.Sent);
        clock.Now += TimeSpan.FromMinutes(0.1);
        await client.FlushAsync();
        Assert.Equal(2, server.Sent.Count);
        Assert.Null(client.LastDeliveryFailure);
        Assert.Equal(server.Sent[0].Body[0].GetProperty("id").GetGuid(), server.Sent[1].Body[0].GetProperty("id").GetGuid());
        clock.Now += TimeSpan.FromMinutes(1);
        await client.FlushAsync();
        Assert.Equal(2, server.Sent.Count);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("account-token", "Bearer account-token")]
    public async Task Session_start_and_end_are_tracked_once_with_its_length(string? account, string? auth)
    {
        var client = New();
        client.StartSession(account);
        client.StartSession("other");
        clock.Now += TimeSpan.FromSeconds(90);
        client.EndSession();
        client.EndSession();
        await client.FlushAsync();
        var body = Assert.Single(server.Sent).Body;
        Assert.Equal(["session_started", "session_ended"], Names(body));
        Assert.Equal(90, body[1].GetProperty("durationSeconds").GetDouble());
        Assert.Equal(auth, server.Auth);
    }

    [Fact]
    public async Task Next_start_reports_an_unclosed_session_and_a_new_version()
    {
        New("1.0.0").StartSession();
        var client = New("1.1.0");
        client.StartSession();
        await client.FlushAsync();
        Assert.Equal(["session_started", "previous_session_unclosed", "installed_version_changed", "session_started"], SentNames());
    }

    [Fact]
    public async Task Feedback_is_sent_trimmed()
    {
        var client = New();
        Assert.True(await client.SendFeedbackAsync(5, "  Great tool ", " me@example.com "));
        var body = Assert.Single(server.Sent).Body;
        Assert.Equal(("feedback", 5, "Great tool", "me@example.com"), (body.GetProperty("name").GetString(),
            body.GetProperty("rating").GetInt32(), body.GetProperty("comment").GetString(), body.GetProperty("contactEmail").GetString()));
        Assert.Null(client.FeedbackError);
    }

    [Theory]
    [InlineData(0, null, 200, 0)]
    [InlineData(3, "not an email", 200, 0)]
    [InlineData(3, null, 500, 1)]
    [InlineData(3, null, 0, 0)]
    public async Task Feedback_that_fails_reports_an_error(int rating, string? email, int status, int requests)
    {
        var client = New();
        server.Fail = status == 0;
        server.Status = (HttpStatusCode)status;
        Assert.False(await client.SendFeedbackAsync(rating, "ok", email));
        Assert.Equal(requests, server.Sent.Count);
        Assert.NotNull(client.FeedbackError);
    }

    [Fact]
    public void Feedback_is_due_after_three_sessions_an_export_and_a_week_until_dismissed()
    {
        New().ExportCompleted();
        var second = New();
        second.RecordEditingSession();
        second.RecordEditingSession();
        clock.Now += TimeSpan.FromDays(7);
        Assert.False(New().FeedbackDue);
        var client = New();
        client.RecordEditingSession();
        Assert.True(client.FeedbackDue);
        client.DismissFeedback();
        Assert.False(client.FeedbackDue);
        clock.Now += TimeSpan.FromDays(30);
        Assert.True(client.FeedbackDue);
        client.DismissFeedback(never: true);
        clock.Now += TimeSpan.FromDays(31);
        Assert.False(client.FeedbackDue);
    }

    [Theory]
    [InlineData("import_completed", "embedded_gps", null, true)]
    [InlineData("import_completed", "other", null, false)]
    [InlineData("gps_import_completed", "fit", null, true)]
    [InlineData("widget_added", "x", null, false)]
    [InlineData("session_ended", null, -1.0, false)]
    [InlineData("error", "line\nbreak", null, false)]
    [InlineData("unknown", null, null, false)]
    public async Task Only_valid_events_are_queued(string name, string? detail, double? duration, bool queued)
    {
        var client = New();
        client.Track(name, duration, detail);
        await client.FlushAsync();
        Assert.Equal(queued ? 1 : 0, server.Sent.Count);
    }

    [Fact]
    public async Task Queue_keeps_the_newest_hundred()
    {
        var client = New();
        for (var i = 0; i < 101; i++) client.Track(i == 0 ? "export_failed" : "export_started");
        await client.FlushAsync();
        var body = Assert.Single(server.Sent).Body;
        Assert.Equal(100, body.GetArrayLength());
        Assert.DoesNotContain("export_failed", Names(body));
    }

    [Fact]
    public async Task Week_old_events_are_not_uploaded()
    {
        var client = New();
        client.Track("widget_added");
        clock.Now += TimeSpan.FromDays(8);
        client.Track("export_started");
        await client.FlushAsync();
        Assert.Equal(["export_started"], SentNames());
    }

    [Fact]
    public void A_corrupt_state_file_starts_fresh()
    {
        File.WriteAllText(Path.Combine(dir, "insights.json"), "{ not json");
        Assert.True(New().UsageEnabled);
    }

    [Theory]
    [InlineData("http://insights.test")]
    [InlineData("https://user:secret@insights.test")]
    public void Origin_must_be_https_without_credentials(string origin) =>
        Assert.Throws<ArgumentException>(() => new InsightsClient(dir, new Uri(origin), "1.0.0", "linux", new HttpClient(server)));

    [Fact]
    public async Task Error_descriptions_pass_the_gate_and_go_up_once()
    {
        string description;
        try { Throw(); throw null!; }
        catch (InvalidOperationException error) { description = InsightEvent.DescribeError(error); }
        Assert.StartsWith("System.InvalidOperationException;JalneTro.Insights.Tests.InsightsClientTests.Throw", description);
        var client = New();
        Assert.True(await client.SendDescriptionsAsync([description, description]));
        Assert.Equal(1, Assert.Single(server.Sent).Body.GetArrayLength());
        Assert.False(await client.SendDescriptionsAsync(["bad\u00e9"]));
        Assert.Single(server.Sent);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Throw() => throw new InvalidOperationException("x");
}
