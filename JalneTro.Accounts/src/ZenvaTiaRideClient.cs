/*
 * Turns GPX recordings into ride summaries, and fetches ride pages and GPX files from the account
 * server. Each request gets a fresh bearer token and goes through either the injected HttpClient
 * or a shared one that does not follow redirects. A download is read under a 2 MiB cap and parsed
 * in full as validation. It is written to disk only if parsing succeeds, so a rejected file never
 * lands at the path.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace JalneTro.Accounts;

public sealed record ZenvaTiaPoint(double Latitude, double Longitude, int Segment);

public sealed record ZenvaTiaRide(Guid Id, string Title, DateTimeOffset Started, double DurationSeconds, double DistanceMeters,
    ZenvaTiaPoint[] Route)
{
    /// <summary>
    /// Shows the start in local time, the distance in km with up to two decimals, and the duration
    /// floored to whole seconds.
    /// </summary>
    public string Details => $"{Started.ToLocalTime():g} · {DistanceMeters / 1000:0.##} km · {TimeSpan.FromSeconds(Math.Floor(DurationSeconds)):c}";

    // Local files are untrusted input: disable every external/DTD/entity resolution path and require
    // one real GPX namespace.
    public static ZenvaTiaRide Parse(Guid id, byte[] gpx)
    {
        using MemoryStream input = new(gpx);
        // The character cap uses the same 2,097,152 figure as the byte cap in DownloadAsync.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2097152
        };
        using XmlReader reader = XmlReader.Create(input, settings);
        XDocument document = XDocument.Load(reader);
        XNamespace ns = "http://www.topografix.com/GPX/1/1";
        // The root and every element looked up must be in the GPX 1.1 namespace, so GPX 1.0 files
        // and files with no namespace are rejected.
        if (document.Root?.Name != ns + "gpx") throw new InvalidDataException("Invalid GPS recording.");
        List<ZenvaTiaPoint> points = [];
        List<DateTimeOffset> times = [];
        double distance = 0;
        int segment = 0;
        foreach (XElement trackSegment in document.Descendants(ns + "trkseg"))
        {
            // previous resets for each segment, so no distance is counted across the gap between
            // segments; segment still advances for a segment with no usable points.
            ZenvaTiaPoint? previous = null;
            foreach (XElement point in trackSegment.Elements(ns + "trkpt"))
            {
                // A point is skipped without error if its coordinates are unparsable, infinite or
                // out of range, or if its time cannot be parsed; a time with no offset is read as
                // UTC.
                if (!double.TryParse(point.Attribute("lat")?.Value, System.Globalization.CultureInfo.InvariantCulture,
                    out double latitude) ||
                    !double.TryParse(point.Attribute("lon")?.Value, System.Globalization.CultureInfo.InvariantCulture,
                    out double longitude) || !double.IsFinite(latitude) || !double.IsFinite(longitude) ||
                    Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
                    continue;
                if (!DateTimeOffset.TryParse(point.Element(ns + "time")?.Value,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset at)) continue;
                ZenvaTiaPoint current = new(latitude, longitude, segment);
                if (previous is not null)
                {
                    // Spherical great-circle distance between consecutive points.
                    double dLat = (latitude - previous.Latitude) * Math.PI / 180;
                    double dLon = (longitude - previous.Longitude) * Math.PI / 180;
                    double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(previous.Latitude * Math.PI / 180) *
                        Math.Cos(latitude * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
                    // The figure is the mean earth radius in metres. Clamping a keeps Asin defined
                    // when rounding pushes it just past 1. For example, 0.001° of latitude adds
                    // about 111 m.
                    distance += 2 * 6_371_000.0 * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
                }
                points.Add(current); times.Add(at); previous = current;
            }
            segment++;
        }
        // This check also guarantees that the divisor in the downsampling below is nonzero.
        if (points.Count < 2) throw new InvalidDataException("This ride has fewer than two timed GPS points.");
        string? name = document.Descendants(ns + "trk").FirstOrDefault()?.Element(ns + "name")?.Value;
        // Picks at most 128 evenly spaced points and keeps the first and last. With 300 points,
        // index i maps to i*299/127, so 127 maps to 299. With 128 or fewer points, every point is
        // kept.
        ZenvaTiaPoint[] bounded = Enumerable.Range(0, Math.Min(128, points.Count))
            .Select(index => points[(int)((long)index * (points.Count - 1) / (Math.Min(128, points.Count) - 1))]).ToArray();
        // The title falls back to a default when it is missing or blank; otherwise it is trimmed
        // and cut to 200 characters. The start is the earliest time and the duration runs to the
        // latest, whatever order the points are in.
        return new ZenvaTiaRide(id, string.IsNullOrWhiteSpace(name) ? "ZenvaTia ride" : name.Trim()[..Math.Min(name.Trim().Length, 200)],
            times.Min(), Math.Max(0, (times.Max() - times.Min()).TotalSeconds), distance, bounded);
    }
}

public sealed record ZenvaTiaRidePage(ZenvaTiaRide[] Rides, int? NextOffset)
{
    public bool HasMore => NextOffset is not null;
}

// Web defaults (camelCase, case-insensitive), as the account server's other JSON.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ZenvaTiaRidePage))]
internal sealed partial class ZenvaTiaRideJson : JsonSerializerContext;

/// <summary>Ride catalogue and bounded GPX downloads. Callers supply the bearer token for each request.</summary>
public sealed class ZenvaTiaRideClient(string origin, Func<CancellationToken, Task<string>> token, HttpClient? http = null)
{
    /// <summary>
    /// Used only when no client is injected. Redirect responses come back as-is, so
    /// EnsureSuccessStatusCode rejects them.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<ZenvaTiaRidePage> ListAsync(int offset, int count, string name, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsync(
            $"/api/account/zenvatia/rides?offset={offset}&count={count}&name={Uri.EscapeDataString(name)}", ct);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        // A JSON literal null yields an empty final page rather than null.
        return await JsonSerializer.DeserializeAsync(stream, ZenvaTiaRideJson.Default.ZenvaTiaRidePage, ct)
            ?? new ZenvaTiaRidePage([], null);
    }

    public async Task DownloadAsync(Guid id, string path, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsync("/api/account/zenvatia/rides/" + id, ct);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream bytes = new();
        byte[] buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The check runs before each write, so the buffer never passes 2 MiB and reading stops
            // as soon as the body would.
            if (bytes.Length + read > 2 * 1024 * 1024) throw new InvalidDataException("The ride exceeds the GPS size limit.");
            bytes.Write(buffer, 0, read);
        }
        byte[] gpx = bytes.ToArray();
        // The result is discarded: parsing only validates the file and throws before anything is
        // written.
        ZenvaTiaRide.Parse(id, gpx);
        await File.WriteAllBytesAsync(path, gpx, ct);
    }

    private async Task<HttpResponseMessage> SendAsync(string path, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, origin.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(ct));
        // Completing on headers lets DownloadAsync stream the body and stop at the size cap.
        return await (http ?? Http).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }
}
