// Stands in for the insights server (005 InsightsClient: POST /api/insights over HTTPS): stores every
// event or feedback it is sent, one JSON line each, in <data>/insights.jsonl, with the bearer token
// of an attributed session when there is one.
using System.Text.Json;

namespace JalneTro.StandIns;

static class InsightsServer
{
    static readonly SemaphoreSlim Gate = new(1, 1);

    public static void Map(WebApplication app, string data) =>
        app.MapPost("/api/insights", async (HttpRequest request) =>
        {
            JsonElement body;
            try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement; }
            catch (JsonException) { return Results.BadRequest(); }
            var events = body.ValueKind == JsonValueKind.Array ? body.EnumerateArray().ToArray() : [body];
            if (events.Length == 0 || events.Any(item => item.ValueKind != JsonValueKind.Object)) return Results.BadRequest();
            var account = request.Headers.Authorization.ToString() is { Length: > 7 } header ? header[7..] : null;
            await Gate.WaitAsync();
            try
            {
                await File.AppendAllLinesAsync(Path.Combine(data, "insights.jsonl"),
                    events.Select(item => JsonSerializer.Serialize(new { account, @event = item })));
            }
            finally { Gate.Release(); }
            return Results.Ok();
        });
}
