// Stands in for the update feed ({Settings serverUrl}/updates/releases/{runtime}/latest and the
// package beside it): serves the files of <data>/updates/<runtime>/ as they are. "latest" is a signed
// release (001 SignedRelease JSON); releases are signed by whoever puts them there, not by this server.
namespace JalneTro.StandIns;

static class UpdateFeed
{
    public static void Map(WebApplication app, string data) =>
        app.MapGet("/updates/releases/{runtime}/{file}", (string runtime, string file) =>
        {
            var folder = Path.GetFullPath(Path.Combine(data, "updates"));
            var path = Path.GetFullPath(Path.Combine(folder, runtime, file));
            // Only files inside the feed folder, one level down.
            if (Path.GetDirectoryName(Path.GetDirectoryName(path)) != folder || !File.Exists(path)) return Results.NotFound();
            return Results.File(path, file == "latest" ? "application/json" : "application/octet-stream");
        });
}
