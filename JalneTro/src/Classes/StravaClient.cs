/*
 * Connects to Strava with the OAuth authorization-code flow, then reads activities and converts
 * one activity's streams into a GPX file. ConnectAsync opens the authorize page in a browser,
 * waits on a local HttpListener for the redirect carrying a code, and exchanges the code through
 * RequestTokenAsync. That call stores the access token, refresh token and expiry that all later
 * calls share. Every API read goes through GetAsync, which renews the access token near expiry.
 * When Strava answers 401, GetAsync clears both tokens, so IsConnected turns false and
 * ConnectAsync must run again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using JalneTro.ViewModels;

namespace JalneTro.Classes;

/// <summary>
/// Strava import: OAuth through the browser with the loopback redirect of the options, the
/// athlete's activity list, and one activity's GPS streams written as GPX 1.1.
/// </summary>
public sealed class StravaClient : IStravaClient, IDisposable
{
    /// <summary>
    /// Limits the whole wait for the browser redirect, including any redirects rejected for a wrong
    /// state.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(3);
    private readonly StravaClientOptions options;
    private readonly HttpClient http;
    private readonly Action<string> openBrowser;
    private readonly Uri site;
    private string? accessToken, refreshToken;
    private DateTimeOffset expiresAt;

    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of being
    /// chased. Requests time out after 60 seconds, and the URL opens in the default browser through
    /// the shell.
    /// </summary>
    public StravaClient(StravaClientOptions options)
        : this(options, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) },
            url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }), new Uri("https://www.strava.com/"))
    {
    }

    /// <summary>
    /// Lets the HttpClient, the browser action and the base address be supplied; every relative
    /// OAuth and API path is resolved against site.
    /// </summary>
    internal StravaClient(StravaClientOptions options, HttpClient http, Action<string> openBrowser, Uri site)
    {
        this.options = options; this.http = http; this.openBrowser = openBrowser; this.site = site;
    }

    /// <summary>
    /// Only the refresh token is checked, because GetAsync can obtain a new access token from it.
    /// </summary>
    public bool IsConnected => refreshToken is not null;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // 16 random bytes give a 32-character hex value that the redirect must echo back
        // unchanged.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var listener = new HttpListener();
        // HttpListener accepts only prefixes ending in a slash, so options.RedirectUri must have
        // that form and also match the redirect_uri sent to Strava.
        listener.Prefixes.Add(options.RedirectUri);
        listener.Start();
        openBrowser(new Uri(site, "oauth/authorize").AbsoluteUri
            + $"?client_id={options.ClientId}&response_type=code&approval_prompt=auto"
            + $"&redirect_uri={Uri.EscapeDataString(options.RedirectUri)}&scope={Uri.EscapeDataString(options.Scope)}&state={state}");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the wait when the caller cancels or after three minutes. The
        // catch below checks the caller's token to tell these apart, so only the timeout becomes a
        // TimeoutException.
        timeout.CancelAfter(ConnectTimeout);
        string? code, scope;
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().WaitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("Strava did not answer within 3 minutes. Try Connect again."); }
            var query = context.Request.QueryString;
            // Only the redirect of this attempt counts.
            if (query["state"] != state) { context.Response.StatusCode = 400; context.Response.Close(); continue; }
            // Strava sends no code when the user declines, and the browser still gets a page
            // before the failure is thrown below. The granted scope arrives as a comma-separated
            // list, and the check is skipped when none comes back.
            code = query["code"]; scope = query["scope"];
            var page = Encoding.UTF8.GetBytes(code is null
                ? "<html><body>Strava access was not granted. Return to JalneTro.</body></html>"
                : "<html><body>Strava is connected. Return to JalneTro.</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, cancellationToken);
            context.Response.Close();
            break;
        }
        if (code is null) throw new InvalidOperationException("Strava access was not granted.");
        // Without activity:read_all (or read) the list and streams would be refused later.
        if (scope is not null && !scope.Split(',').Contains("activity:read_all") && !scope.Split(',').Contains("activity:read"))
            throw new InvalidOperationException("Allow JalneTro to view your activities on Strava to import one.");
        // Exchanges the one-time code for tokens; RequestTokenAsync adds the client credentials.
        await RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code }, cancellationToken);
    }

    public async Task<IReadOnlyList<StravaActivity>> GetActivitiesAsync(int page = 1, int perPage = 50, CancellationToken cancellationToken = default)
    {
        // Returns one page of the athlete's activities, and a JSON null body becomes an empty
        // list.
        using var response = await GetAsync($"api/v3/athlete/activities?page={page}&per_page={perPage}", cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<StravaActivity>>(cancellationToken) ?? [];
    }

    /// <summary>Points without a position or time are skipped; an activity with no GPS (indoor) fails.</summary>
    public async Task SaveActivityAsGpxAsync(StravaActivity activity, string destinationPath, CancellationToken cancellationToken = default)
    {
        // key_by_type=true makes the body an object keyed by stream name, which is why it is read
        // into a dictionary.
        using var response = await GetAsync($"api/v3/activities/{activity.Id}/streams?keys=latlng,time,altitude&key_by_type=true", cancellationToken);
        var streams = await response.Content.ReadFromJsonAsync<Dictionary<string, StreamData>>(cancellationToken) ?? [];
        var latlng = streams.GetValueOrDefault("latlng")?.Data;
        var time = streams.GetValueOrDefault("time")?.Data;
        var altitude = streams.GetValueOrDefault("altitude")?.Data;
        // The time stream holds seconds since the start and must pair one to one with latlng.
        // Altitude may be missing or shorter.
        if (latlng is not { Length: > 0 } || time is null || time.Length != latlng.Length)
            throw new InvalidDataException("This Strava activity has no GPS track to import.");

        var settings = new XmlWriterSettings { Indent = true, Async = true };
        // File.Create overwrites any existing file at destinationPath.
        await using (var file = File.Create(destinationPath))
        await using (var writer = XmlWriter.Create(file, settings))
        {
            const string ns = "http://www.topografix.com/GPX/1/1";
            await writer.WriteStartDocumentAsync();
            writer.WriteStartElement("gpx", ns);
            writer.WriteAttributeString("version", "1.1");
            writer.WriteAttributeString("creator", "JalneTro (Strava import)");
            writer.WriteStartElement("trk", ns);
            writer.WriteElementString("name", ns, activity.Name);
            writer.WriteStartElement("trkseg", ns);
            for (var i = 0; i < latlng.Length; i++)
            {
                // A position needs an array holding at least latitude and longitude. Entries that
                // fail are skipped without ending the track.
                if (latlng[i] is not { ValueKind: JsonValueKind.Array } point || point.GetArrayLength() < 2 || time[i].ValueKind != JsonValueKind.Number) continue;
                writer.WriteStartElement("trkpt", ns);
                // "R" with the invariant culture writes round-trip values with a dot as the
                // decimal separator whatever the user's locale.
                writer.WriteAttributeString("lat", point[0].GetDouble().ToString("R", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("lon", point[1].GetDouble().ToString("R", CultureInfo.InvariantCulture));
                if (altitude is not null && i < altitude.Length && altitude[i].ValueKind == JsonValueKind.Number)
                    writer.WriteElementString("ele", ns, altitude[i].GetDouble().ToString("R", CultureInfo.InvariantCulture));
                // Adds the stream offset to the UTC start time: a start of 08:00:00Z with offset
                // 90.5 gives 08:01:30.500Z.
                writer.WriteElementString("time", ns, activity.StartDate.UtcDateTime.AddSeconds(time[i].GetDouble()).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            // Closes trkseg, trk and gpx, in that order.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            await writer.WriteEndDocumentAsync();
        }
    }

    private async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
    {
        // Renewal below needs the refresh token, so nothing can be fetched before ConnectAsync
        // succeeds. The access token is renewed one minute early: with expiresAt at 12:00, from
        // 11:59 on.
        if (refreshToken is null) throw new InvalidOperationException("Connect Strava first.");
        // Strava access tokens last six hours; an expired one is renewed with the refresh token.
        if (accessToken is null || DateTimeOffset.UtcNow >= expiresAt.AddMinutes(-1))
            await RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken }, ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(site, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var response = await http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            // Clearing both tokens sets IsConnected to false, so the user has to connect again.
            accessToken = refreshToken = null;
            throw new InvalidOperationException("Strava access ended. Connect Strava again.");
        }
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            response.Dispose();
            throw new InvalidOperationException("Strava is busy. Try again in 15 minutes.");
        }
        // Any other failure status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        // The caller owns the returned response and must dispose it.
        return response;
    }

    private async Task RequestTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        // Adds the credentials to the caller's dictionary in place, so both grant types share one
        // request shape.
        form["client_id"] = options.ClientId.ToString(CultureInfo.InvariantCulture);
        form["client_secret"] = options.ClientSecret;
        using var response = await http.PostAsync(new Uri(site, "oauth/token"), new FormUrlEncodedContent(form), ct);
        // Strava answers a bad or revoked code or refresh token with 400 or 401. Both tokens are
        // dropped, so IsConnected becomes false.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            accessToken = refreshToken = null;
            throw new InvalidOperationException("Strava refused the connection. Connect Strava again.");
        }
        response.EnsureSuccessStatusCode();
        var token = await response.Content.ReadFromJsonAsync<Token>(ct)
            ?? throw new InvalidDataException("Strava sent no access token.");
        // The refresh token is replaced as well, since each token response carries one.
        accessToken = token.AccessToken; refreshToken = token.RefreshToken;
        // expires_at is Unix seconds; GetAsync compares it against the current UTC time.
        expiresAt = DateTimeOffset.FromUnixTimeSeconds(token.ExpiresAt);
    }

    /// <summary>
    /// Also disposes an HttpClient passed to the internal constructor.
    /// </summary>
    public void Dispose() => http.Dispose();

    private sealed record Token(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_at")] long ExpiresAt);

    /// <summary>
    /// Data stays as raw JSON elements because latlng entries are arrays while time and altitude
    /// entries are numbers.
    /// </summary>
    private sealed record StreamData([property: JsonPropertyName("data")] JsonElement[] Data);
}
