// Stands in for Strava's OAuth and API (www.strava.com: /oauth/authorize, /oauth/token,
// /api/v3/athlete/activities, /api/v3/activities/{id}/streams), used by the app's StravaClient: the
// browser authorization approves at once and returns to the app's loopback redirect; each GPX file in
// <data>/strava/ is one of the athlete's activities, its track served as latlng/time/altitude streams.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace JalneTro.StandIns;

static class StravaServer
{
    static readonly ConcurrentDictionary<string, string> Codes = new(); // code -> client id
    static readonly ConcurrentDictionary<string, string> Refresh = new(); // refresh token -> client id
    static readonly ConcurrentDictionary<string, long> Access = new(); // access token -> expires (unix s)

    public static void Map(WebApplication app, string data)
    {
        app.MapGet("/oauth/authorize", (HttpRequest request) =>
        {
            string? client = request.Query["client_id"], redirect = request.Query["redirect_uri"], state = request.Query["state"];
            // Any non-empty client_id is accepted, whereas Strava rejects ids of apps it does not
            // know.
            if (string.IsNullOrEmpty(client) || !Uri.TryCreate(redirect, UriKind.Absolute, out var target) || !target.IsLoopback || request.Query["response_type"] != "code")
                return Results.BadRequest(new { message = "Bad Request" });
            var code = Token();
            Codes[code] = client;
            return Results.Redirect($"{redirect}?state={Uri.EscapeDataString(state ?? "")}&code={code}&scope=read,{request.Query["scope"]}");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string client = form["client_id"].ToString();
            // Only the presence of client_secret is checked, never its value, unlike Strava, which
            // rejects a secret that does not match the client.
            if (string.IsNullOrEmpty(form["client_secret"])) return Results.BadRequest(new { message = "Bad Request" });
            var valid = form["grant_type"].ToString() switch
            {
                "authorization_code" => Codes.TryRemove(form["code"].ToString(), out var owner) && owner == client,
                "refresh_token" => Refresh.TryRemove(form["refresh_token"].ToString(), out var holder) && holder == client,
                _ => false
            };
            if (!valid) return Results.BadRequest(new { message = "Bad Request", errors = new[] { new { resource = "AuthorizationCode", code = "invalid" } } });
            string access = Token(), refresh = Token();
            var expires = DateTimeOffset.UtcNow.AddHours(6).ToUnixTimeSeconds();
            Access[access] = expires; Refresh[refresh] = client;
            // Unlike Strava, the reply carries no athlete summary after a code exchange.
            return Results.Json(new { token_type = "Bearer", access_token = access, refresh_token = refresh, expires_at = expires, expires_in = 21600 });
        });

        app.MapGet("/api/v3/athlete/activities", (HttpRequest request, int page = 1, int per_page = 30) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            // Every activity is reported as a Ride, whatever the GPX holds, whereas Strava gives
            // each activity its own sport type.
            var activities = Activities(data).OrderByDescending(a => a.Start)
                .Skip((Math.Max(1, page) - 1) * Math.Clamp(per_page, 1, 200)).Take(Math.Clamp(per_page, 1, 200))
                .Select(a => new
                {
                    id = a.Id, name = a.Name, sport_type = "Ride", start_date = a.Start.UtcDateTime, start_date_local = a.Start.LocalDateTime,
                    elapsed_time = (int)(a.Points[^1].Time - a.Start).TotalSeconds, distance = a.Distance,
                    total_elevation_gain = a.Points.Zip(a.Points.Skip(1)).Sum(p => p.Second.Ele is { } b && p.First.Ele is { } e && b > e ? b - e : 0)
                });
            return Results.Json(activities);
        });

        app.MapGet("/api/v3/activities/{id:long}/streams", (HttpRequest request, long id) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            if (Activities(data).FirstOrDefault(a => a.Id == id) is not { } activity) return Results.NotFound(new { message = "Record Not Found" });
            // The keys query parameter is ignored: latlng and time are always sent, keyed by type,
            // whereas Strava returns the streams that were asked for.
            var streams = new Dictionary<string, object>
            {
                ["latlng"] = new { data = activity.Points.Select(p => new[] { p.Lat, p.Lon }), series_type = "time", original_size = activity.Points.Count, resolution = "high" },
                ["time"] = new { data = activity.Points.Select(p => (int)(p.Time - activity.Start).TotalSeconds), series_type = "time", original_size = activity.Points.Count, resolution = "high" },
            };
            if (activity.Points.All(p => p.Ele is not null))
                streams["altitude"] = new { data = activity.Points.Select(p => p.Ele), series_type = "time", original_size = activity.Points.Count, resolution = "high" };
            return Results.Json(streams);
        });
    }

    record Point(double Lat, double Lon, double? Ele, DateTimeOffset Time);
    record Activity(long Id, string Name, DateTimeOffset Start, double Distance, List<Point> Points);

    static IEnumerable<Activity> Activities(string data)
    {
        var folder = Path.Combine(data, "strava");
        if (!Directory.Exists(folder)) yield break;
        foreach (var file in Directory.EnumerateFiles(folder, "*.gpx"))
        {
            XDocument document;
            try { document = XDocument.Load(file); } catch (System.Xml.XmlException) { continue; }
            var points = new List<Point>();
            foreach (var point in document.Descendants().Where(e => e.Name.LocalName == "trkpt"))
            {
                var time = point.Elements().FirstOrDefault(e => e.Name.LocalName == "time")?.Value;
                var ele = point.Elements().FirstOrDefault(e => e.Name.LocalName == "ele")?.Value;
                if (!double.TryParse(point.Attribute("lat")?.Value, CultureInfo.InvariantCulture, out var lat)
                    || !double.TryParse(point.Attribute("lon")?.Value, CultureInfo.InvariantCulture, out var lon)
                    || !DateTimeOffset.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) continue;
                points.Add(new Point(lat, lon, double.TryParse(ele, CultureInfo.InvariantCulture, out var e) ? e : null, at));
            }
            if (points.Count < 2) continue;
            var distance = points.Zip(points.Skip(1)).Sum(p => Haversine(p.First, p.Second));
            var name = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "name")?.Value ?? Path.GetFileNameWithoutExtension(file);
            // A stable positive id per file name.
            var id = BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFileName(file)))) & 0x0FFF_FFFF_FFFF;
            yield return new Activity(id, name, points[0].Time, distance, points);
        }
    }

    static double Haversine(Point a, Point b)
    {
        double dLat = (b.Lat - a.Lat) * Math.PI / 180, dLon = (b.Lon - a.Lon) * Math.PI / 180;
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Lat * Math.PI / 180) * Math.Cos(b.Lat * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * 6_371_000 * Math.Asin(Math.Sqrt(Math.Min(1, h)));
    }

    static bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
        && Access.TryGetValue(header[7..], out var expires) && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
}
