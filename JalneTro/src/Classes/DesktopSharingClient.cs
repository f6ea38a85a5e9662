/*
 * Uploads a finished MP4 for sharing in two steps. A JSON request carrying the account grant and
 * device id asks the service for an upload session. The file is then streamed with a PUT to the
 * returned upload address while UploadContent reports progress. Both returned addresses are
 * checked against fixed rules before any file data is sent, and the share page address is returned
 * to the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using JalneTro.Accounts;

namespace JalneTro.Classes;

/// <summary>Uploads a locally rendered MP4 to mobile-capable social sharing with the signed account grant attached only to this request.</summary>
public sealed class DesktopSharingClient
{
    /// <summary>
    /// One client serves both steps; redirects are not followed and the 30-minute timeout bounds
    /// the whole upload.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(30)
    };
    private const string Studio = "https://studio.example/studio/";

    public async Task<Uri> PrepareAsync(string file, string platform, string title, IProgress<double> progress, CancellationToken ct)
    {
        var info = new FileInfo(file);
        if (!info.Exists || !info.Extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Share a completed MP4 export. Other export types can be saved locally.");
        if (platform is not ("youtube" or "tiktok")) throw new ArgumentException("Choose YouTube or TikTok.", nameof(platform));

        var (grant, deviceId) = await CloudAccountClient.Current.SharingIdentityAsync(ct);
        using var started = await Http.PostAsJsonAsync($"{Studio}api/access/desktop-share", new { grant, device_id = deviceId, file_name = info.Name, file_size_bytes = info.Length, platform, title = title.Trim() }, ct);
        if (!started.IsSuccessStatusCode)
        {
            // A 401 gets a sign-in message; other failures use the server's Error, then Detail,
            // then a generic text.
            if (started.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("Your account session expired. Sign in to JalneTro again.");
            Failure? failure = null;
            // A non-JSON error body is ignored so the fallback message is used.
            try { failure = await started.Content.ReadFromJsonAsync<Failure>(ct); } catch (JsonException) { }
            throw new InvalidOperationException(failure?.Error ?? failure?.Detail ?? "Sharing is not available on the server yet. Please try again later.");
        }

        var session = await started.Content.ReadFromJsonAsync<ShareSession>(ct)
            ?? throw new InvalidOperationException("The sharing service did not return an upload session.");
        var upload = new Uri(session.UploadUrl);
        var share = new Uri(session.ShareUrl);
        var trustedOrigin = new Uri(Studio);
        // The share page must use the studio base's scheme and host and sit exactly at
        // desktop-share.html under its path. The upload must be HTTPS to an Azure Blob Storage
        // host, or HTTP or HTTPS to a loopback address; an http upload to any other host is
        // rejected.
        if (share.Scheme != trustedOrigin.Scheme || share.Authority != trustedOrigin.Authority || share.AbsolutePath != trustedOrigin.AbsolutePath + "desktop-share.html" ||
            (upload.Scheme is not ("https" or "http") || !upload.IsLoopback && (upload.Scheme != "https" || !upload.Host.EndsWith(".blob.core.windows.net", StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("The sharing service returned an invalid upload destination.");

        await using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        using var request = new HttpRequestMessage(HttpMethod.Put, upload);
        // Marks the PUT as a single-request block blob upload for Blob Storage.
        request.Headers.Add("x-ms-blob-type", "BlockBlob");
        request.Content = new UploadContent(stream, progress);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        // Only the status is needed, so the call returns once headers arrive.
        using var uploaded = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        uploaded.EnsureSuccessStatusCode();
        // Reports completion explicitly, which also covers a zero-byte file that produced no
        // progress during the copy.
        progress.Report(1);
        return share;
    }

    internal sealed class UploadContent(Stream source, IProgress<double> progress) : HttpContent
    {
        protected override bool TryComputeLength(out long length)
        {
            // Declaring the length gives the PUT a Content-Length instead of chunked encoding.
            length = source.Length;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => CopyAsync(stream, CancellationToken.None);
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct) => CopyAsync(stream, ct);

        private async Task CopyAsync(Stream destination, CancellationToken ct)
        {
            var buffer = new byte[128 * 1024];
            long sent = 0;
            // Copies in 128 KiB chunks until the read returns 0. After two full chunks of a 1 MiB
            // file, progress is 0.25; an empty file never enters the loop, so there is no division
            // by zero.
            while (await source.ReadAsync(buffer.AsMemory(), ct) is var count and > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, count), ct);
                progress.Report((double)(sent += count) / source.Length);
            }
        }
    }

    private sealed record ShareSession(string UploadUrl, string ShareUrl);
    private sealed record Failure(string? Error, string? Detail);
}
