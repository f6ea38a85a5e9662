// Starts every stand-in server in one loopback process (see the other files here for what each stands in for).
//   dotnet run --project stubs/servers -- [--data DIR] [--port 7443] [--hosts]
// --data: folder with rides/*.gpx (ZenvaTia), strava/*.gpx (Strava), updates/<runtime>/ (update feed);
//         received insights, usage and shared uploads are written there too (default: $TMPDIR/jalnetro-standins).
// --port: HTTPS port for the account, insights and update origin (Settings serverUrl, the embedded
//         JalneTro.AccountConfiguration ApiUrl: https://127.0.0.1:7443).
// --hosts: also listen on 127.0.0.1:443 for the names the app hard-codes (studio.example,
//          www.strava.com, tile.openstreetmap.org), which the run script maps to 127.0.0.1 in /etc/hosts.
// TLS: a self-signed certificate for localhost, 127.0.0.1 and those names is made once in the data
// folder (standin.pfx, standin.crt); the app trusts it through SSL_CERT_FILE=<data>/standin.crt.
using System.Net;
using JalneTro.StandIns;

var data = Path.GetFullPath(Arg("--data") ?? Path.Combine(Path.GetTempPath(), "jalnetro-standins"));
var port = int.Parse(Arg("--port") ?? "7443");
Directory.CreateDirectory(data);
var certificate = StandInCertificate.LoadOrCreate(data);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = 4L * 1024 * 1024 * 1024;
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
    if (args.Contains("--hosts")) kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
var origin = $"https://127.0.0.1:{port}";
AccountServer.Map(app, data);
InsightsServer.Map(app, data);
UpdateFeed.Map(app, data);
StravaServer.Map(app, data);
MapTiles.Map(app);
ShareServer.Map(app, data, origin);
Console.WriteLine($"JalneTro stand-ins on {origin}{(args.Contains("--hosts") ? " and https://127.0.0.1:443" : "")}; data {data}; SSL_CERT_FILE={Path.Combine(data, "standin.crt")}");
app.Run();

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
