// Stands in for JalneTro Studio's desktop sharing (studio.example/studio/: POST api/access/desktop-share,
// the desktop-share.html hand-off page) and for the Azure Blob upload it hands out: the upload URL is
// loopback (this server), and each uploaded MP4 is kept in <data>/shares/.
using System.Collections.Concurrent;
using System.Text.Json;

namespace JalneTro.StandIns;

static class ShareServer
{
    static readonly ConcurrentDictionary<string, (string Platform, string Title, long Size)> Sessions = new();

    public static void Map(WebApplication app, string data, string origin)
    {
        app.MapPost("/studio/api/access/desktop-share", async (HttpRequest request) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            string? Text(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (string.IsNullOrEmpty(Text("device_id"))) return Results.Json(new { error = "Sign in to JalneTro again." }, statusCode: 401);
            if (Text("platform") is not ("youtube" or "tiktok") || !body.TryGetProperty("file_size_bytes", out var size) || !size.TryGetInt64(out var bytes) || bytes < 0)
                return Results.Json(new { error = "The share request is incomplete." }, statusCode: 400);
            var id = Guid.NewGuid().ToString("N");
            Sessions[id] = (Text("platform")!, Text("title") ?? "", bytes);
            return Results.Json(new { uploadUrl = $"{origin}/upload/{id}", shareUrl = $"https://studio.example/studio/desktop-share.html?session={id}" });
        });

        app.MapPut("/upload/{id}", async (HttpRequest request, string id) =>
        {
            if (!Sessions.TryGetValue(id, out var session)) return Results.NotFound();
            if (request.Headers["x-ms-blob-type"] != "BlockBlob") return Results.BadRequest();
            var folder = Directory.CreateDirectory(Path.Combine(data, "shares")).FullName;
            var path = Path.Combine(folder, id + ".mp4");
            await using (var file = File.Create(path)) await request.Body.CopyToAsync(file);
            // A body whose length differs from the declared file_size_bytes is refused with 400;
            // Azure's Put Blob knows no such size and stores whatever body it receives.
            return new FileInfo(path).Length == session.Size ? Results.Created() : Results.BadRequest();
        });

        app.MapGet("/studio/desktop-share.html", (string? session) => Results.Content(
            Sessions.TryGetValue(session ?? "", out var shared)
                ? $"<html><body><h1>Share to {shared.Platform}</h1><p>{System.Net.WebUtility.HtmlEncode(shared.Title)} was received ({shared.Size} bytes). Publishing is not available on this local stand-in.</p></body></html>"
                : "<html><body><p>This share has expired.</p></body></html>", "text/html"));
    }
}
