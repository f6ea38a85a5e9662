using System.Buffers.Binary;
using System.IO;
using System.Net.Http.Json;
using Alvilix.Metrics;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Models;

namespace JalneTro.Helpers;

/// <summary>
/// Writes the title of one kept Smart Cuts clip: a cached title for the same account, source and
/// range is reused; otherwise up to four JPEG samples of the clip go to the account's title
/// service, and the reply is checked against the GPS course before it is cached.
/// </summary>
internal static class StoryClipTitleAssistant
{
    private const string Endpoint = "api/account/clip-title";

    /// <summary>
    /// Returns the title and the metered units it cost (0 for a cached title). The first sample is
    /// also written to <paramref name="framePath"/> as the clip's preview frame. Throws when no
    /// frame can be read or the service sends no usable title.
    /// </summary>
    internal static async Task<(string Title, int Units)> GenerateAsync(
        CloudAccountClient accounts, StoryPlan story, Entitlement grant, SmartCutsSource source,
        SmartCutRange range, int number, int count, string framePath, CancellationToken cancellation)
    {
        var key = ClipTitleCache.Key(accounts.AccountEmail ?? string.Empty, source, range.Start, range.End);
        if (ClipTitleCache.TryRead(key, out var cached))
            return (cached, 0);

        var frames = await Task.Run(() => ClipTitleFrames.Read(source.Path, range.Start, range.End, cancellation), cancellation)
            ?? throw new InvalidDataException("No frames could be read from the clip.");
        SavePreviewFrame(frames, framePath);

        using var response = await accounts.PostAsync(Endpoint, new
        {
            plan = grant.Plan,
            template = story.Template.Kind.ToString(),
            clip = number,
            clips = count,
            start = range.Start.TotalSeconds,
            end = range.End.TotalSeconds,
            highlight = range.Kind?.ToString(),
            frames = Convert.ToBase64String(frames)
        }, cancellation);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<TitleReply>(cancellation);

        // A turn the GPS course contradicts is corrected or dropped (ClipTitleVerifier).
        var offset = TimeSpan.FromSeconds(App.ViewModel?.SelectedGalleryItem?.TelemetryOffsetSeconds ?? 0);
        var course = new ClipTitleGps(Telemetry.Instance.TelemetryData, offset).Check(range.Start, range.End);
        var title = ClipTitleVerifier.Verify(reply?.Title ?? string.Empty, course);
        if (!ClipTitleProtocol.IsValidTitle(title))
            throw new InvalidDataException("The clip title service sent no usable title.");
        ClipTitleCache.Save(key, title);
        return (title, Math.Max(1, reply!.Units));
    }

    private static void SavePreviewFrame(byte[] frames, string framePath)
    {
        // The packed samples start with a 4-byte little-endian length and the first JPEG.
        var length = BinaryPrimitives.ReadInt32LittleEndian(frames);
        Directory.CreateDirectory(Path.GetDirectoryName(framePath)!);
        File.WriteAllBytes(framePath, frames.AsSpan(4, length).ToArray());
    }

    private sealed record TitleReply(string? Title, int Units);
}
