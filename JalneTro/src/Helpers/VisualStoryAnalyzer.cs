/*
 * Samples a video at six slots per second and sends each sample, as a small JPEG, in batches of up
 * to seven to a remote vision worker that returns framing and obstruction scores and a 768-value
 * embedding per frame. A downscaled luma image of each sample is measured locally for dark share
 * and motion. Likely camera pans are flagged from image shift, joined for .mp4 files by gyroscope
 * turn readings keyed by quarter second. The worker endpoint and key come from a JSON file under
 * the user data root, and the analyzer counts as unavailable when that file does not validate.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using Alvilix.MP4Reader;
using SkiaSharp;
using JalneTro.Updates;

namespace JalneTro.Helpers;

internal sealed record VisualStoryFrame(int Slot, float Framing, float Obstruction, float DarkShare, float Motion, float[] Embedding, bool CameraPan = false);

internal static partial class VisualStoryAnalyzer
{
    /// <summary>
    /// Slot s has its midpoint at (s - 0.5) / 6 seconds, so slot 7 maps to about 1.083 s.
    /// </summary>
    internal const int SampleRate = 6;
    private const int ImageSize = 224;
    internal const int LumaWidth = 144;
    internal const int LumaHeight = 80;
    private const int BatchSize = 7;
    /// <summary>
    /// An encoded JPEG larger than 32 KiB aborts the whole analysis rather than being skipped.
    /// </summary>
    private const int MaxJpegBytes = 32 * 1024;
    private const int Dimensions = 768;
    /// <summary>
    /// Per frame, two floats (framing, obstruction) followed by 768 embedding floats: 8 + 3072 =
    /// 3080 bytes, so a full batch of seven is 21560 bytes.
    /// </summary>
    private const int ScoreSize = 8 + (Dimensions * sizeof(float));
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws; the
    /// two-minute timeout applies to each attempt.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(2)
    };

    /// <summary>
    /// Re-reads and re-validates the settings file on every access.
    /// </summary>
    internal static bool IsAvailable => LoadSettings() is not null;

    internal static IReadOnlyList<VisualStoryFrame> Analyze(string path, TimeSpan duration,
        IProgress<double> progress, CancellationToken cancellation)
    {
        var settings = LoadSettings() ?? throw new InvalidOperationException("Azure vision pilot settings are unavailable.");
        // A single bitmap serves every sample; WriteJpeg overwrites its pixels each time.
        using var bitmap = new SKBitmap(ImageSize, ImageSize, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // Holds the length-prefixed JPEGs of the current batch in the same order as the batch
        // list.
        using var payload = new MemoryStream();
        var batch = new List<(int Slot, float DarkShare, float Motion, bool CameraPan)>(BatchSize);
        var frames = new List<VisualStoryFrame>();
        var previous = new byte[LumaWidth * LumaHeight];
        // Starting at -2 means no slot index of zero or more can equal lastSlot + 1, so the first
        // sample never compares against the all-zero previous buffer.
        int lastSlot = -2;
        // The camera's own gyroscope, keyed by quarter second. Empty for anything without usable
        // motion metadata, and then camera-pan detection relies on the image alone.
        var gyro = ReadGyroscope(path, duration.TotalSeconds, cancellation);

        Alvilix.ME.Utilities.ReadStoryFrames(path, duration.TotalSeconds, SampleRate, ImageSize,
            LumaWidth, LumaHeight, (slot, pixels, luma) =>
        {
            cancellation.ThrowIfCancellationRequested();
            WriteJpeg(bitmap, pixels, payload);
            // Only measure across a sequence of strictly consecutive frames — a recovered, dropped
            // frame here would compare two entirely separate moments and read as enormous motion.
            float motion = slot == lastSlot + 1 ? RegionalMotion(previous, luma) : 0f;
            // Camera motion is the one motion that affects everything at once: every region moves the
            // same way by a similar amount, where a subject in the scene only ever moves part of the
            // frame.
            bool cameraPan = false;
            // Motion is zero for the first sample and after any gap, so pan detection only runs
            // between consecutive slots.
            if (motion > 0)
            {
                var (dx, dy) = StoryCameraMotion.Measure(previous, luma, LumaWidth, LumaHeight);
                // The slot midpoint, in the gyroscope's quarter-second grid.
                double seconds = (slot - 0.5) / (double)SampleRate;
                // A quarter second without a reading leaves turn null, and IsLikelyPan then has
                // only dx and dy; for slot 7, 1.083 s × 4 truncates to key 4.
                gyro.TryGetValue((int)(seconds * 4), out double? turn);
                cameraPan = StoryCameraMotion.IsLikelyPan(dx, dy, turn);
            }
            // The copy happens only after both measurements, so the next sample is compared
            // against this one.
            luma.CopyTo(previous, 0);
            lastSlot = slot;
            // The dark fraction comes straight from the same already-decoded luma samples, at no extra cost.
            float darkShare = (float)luma.Count(value => value < 44) / luma.Length;
            batch.Add((slot, darkShare, motion, cameraPan));
            // A full batch is sent synchronously from inside the frame callback, blocking further
            // decoding until the worker replies.
            if (batch.Count == BatchSize) Finish();
        }, cancellation);
        // Sends the final partial batch, which may hold one to six frames.
        if (batch.Count > 0) Finish();

        cancellation.ThrowIfCancellationRequested();
        progress.Report(1);
        return frames;

        void Finish()
        {
            cancellation.ThrowIfCancellationRequested();
            byte[] body = payload.ToArray();
            // The response is read in the same order as the batch, one 3080-byte block per frame.
            byte[] scoreBody = RequestScoresAsync(settings, body, batch.Count, cancellation).GetAwaiter().GetResult();
            for (int item = 0; item < batch.Count; item++)
            {
                var request = batch[item];
                // For item 2, framing is at byte 6160, obstruction at 6164 and embedding dimension
                // 0 at 6168.
                int offset = item * ScoreSize;
                float framing = ReadScore(scoreBody, offset);
                float obstruction = ReadScore(scoreBody, offset + sizeof(float));
                float[] embedding = new float[Dimensions];
                for (int dimension = 0; dimension < Dimensions; dimension++)
                    embedding[dimension] = ReadScore(scoreBody, offset + ((2 + dimension) * sizeof(float)));
                frames.Add(new VisualStoryFrame(request.Slot, framing, obstruction, request.DarkShare, request.Motion, embedding, request.CameraPan));
            }

            // Progress follows the last slot sent; slot 59 of a 60-second video reports 60 / 360 ≈
            // 0.167, and the result is capped at 1.
            progress.Report(Math.Min(1, (batch[^1].Slot + 1) / (duration.TotalSeconds * SampleRate)));
            batch.Clear();
            // Clearing both buffers lets the next batch start from an empty payload and an empty
            // list.
            payload.SetLength(0);
        }
    }

    // Reads the camera's motion metadata out of an .mp4 and keys each turn reading by quarter second.
    // Any file that is not an .mp4, or with nothing usable in it, comes back empty and camera-pan
    // detection falls back to the image on its own.
    private static Dictionary<int, double?> ReadGyroscope(string path, double duration, CancellationToken cancellation)
    {
        // Every non-.mp4 path, whatever its contents, gets an empty map.
        if (!string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase)) return [];
        try
        {
            using var stream = File.OpenRead(path);
            var points = new MP4MetadataReader(stream).ReadMotion(duration, cancellation);
            // Each reading's time is truncated to quarter seconds, matching the key that Analyze
            // looks up.
            return points.ToDictionary(point => (int)(point.Time * 4), point => point.Turn);
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure while reading motion metadata gives
            // an empty map.
            return [];
        }
    }

    // The endpoint and key are read from disk, never embedded in the app.
    // Returns null when the file is absent or does not hold a valid pilot endpoint and key.
    private static PilotSettings? LoadSettings()
    {
        string path = Path.Combine(UserData.Root, "vision-pilot.json");
        try
        {
            using FileStream stream = File.OpenRead(path);
            // Files over 4096 bytes are refused before parsing.
            if (stream.Length > 4096) return null;
            PilotFile? file = JsonSerializer.Deserialize<PilotFile>(stream);
            string? key = file?.PilotKey;
            // The key must be exactly 64 lowercase hex characters. The endpoint must be HTTPS on
            // the default port with no user info, query or fragment, a root path, and a host
            // matching the fixed prefix and suffix.
            if (key is not { Length: 64 } || key.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                || !Uri.TryCreate(file?.Endpoint, UriKind.Absolute, out Uri? endpoint)
                || endpoint.Scheme != Uri.UriSchemeHttps || !endpoint.IsDefaultPort || endpoint.UserInfo.Length != 0
                || endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0 || endpoint.AbsolutePath != "/"
                || !endpoint.IdnHost.StartsWith("jalnetro-desktop-vision-pilot.", StringComparison.OrdinalIgnoreCase)
                || !endpoint.IdnHost.EndsWith(".azurecontainerapps.io", StringComparison.OrdinalIgnoreCase)) return null;
            // Requests go to /v1/frames under the validated host.
            return new PilotSettings(new Uri(endpoint, "/v1/frames"), key);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file raises FileNotFoundException, an IOException, so absence also yields
            // null.
            return null;
        }
    }

    private sealed record PilotFile(string Endpoint, string PilotKey);
    private sealed record PilotSettings(Uri FramesEndpoint, string Key);

    private static void WriteJpeg(SKBitmap bitmap, byte[] pixels, Stream output)
    {
        // The pixel array must hold at least 224 × 224 × 4 = 200704 bytes of BGRA data.
        Marshal.Copy(pixels, 0, bitmap.GetPixels(), ImageSize * ImageSize * 4);
        using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, 70)
            ?? throw new InvalidOperationException("Cannot encode a sampled video frame.");
        if (encoded.Size > MaxJpegBytes) throw new InvalidOperationException("Cannot encode a sampled video frame.");
        Span<byte> length = stackalloc byte[sizeof(int)];
        // Each frame is written as a 4-byte little-endian length followed by its JPEG bytes.
        BinaryPrimitives.WriteInt32LittleEndian(length, checked((int)encoded.Size));
        output.Write(length);
        encoded.SaveTo(output);
    }

    private static async Task<byte[]> RequestScoresAsync(PilotSettings settings, byte[] frames, int frameCount,
        CancellationToken cancellation)
    {
        // Attempts are numbered 0, 1 and 2, so at most three requests are sent.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Post, settings.FramesEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Key);
                request.Content = new ByteArrayContent(frames);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using HttpResponseMessage response = await Client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                // Statuses 429, 502, 503 and 504 are retried on attempts 0 and 1; on attempt 2
                // they pass to EnsureSuccessStatusCode and throw.
                if (attempt >= 2 || response.StatusCode is not (HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway
                    or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
                {
                    response.EnsureSuccessStatusCode();
                    int expectedBytes = frameCount * ScoreSize;
                    // A missing Content-Length is null and fails this check like a wrong length.
                    if (response.Content.Headers.ContentLength != expectedBytes
                        || response.Content.Headers.ContentType?.MediaType != "application/octet-stream")
                        throw new InvalidDataException("The vision worker returned an unexpected response.");
                    byte[] scores = new byte[expectedBytes];
                    using Stream stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                    // Throws if the body ends before the expected number of bytes.
                    await stream.ReadExactlyAsync(scores, cancellation).ConfigureAwait(false);
                    return scores;
                }
            }
            catch (HttpRequestException caught) when (attempt < 2 && caught.StatusCode is null)
            {
                // Stops before any back-off wait if the caller has already cancelled.
                cancellation.ThrowIfCancellationRequested();
                // Transport failures have no HTTP status; retry them.
            }
            // Waits 1 s after attempt 0 and 2 s after attempt 1.
            await Task.Delay(TimeSpan.FromSeconds(1 << attempt), cancellation).ConfigureAwait(false);
        }
    }

    private static float ReadScore(byte[] data, int offset)
    {
        float value = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset, sizeof(float)));
        // NaN, infinity or any magnitude above 2 aborts the whole analysis.
        if (!float.IsFinite(value) || Math.Abs(value) > 2f) throw new InvalidDataException("The vision worker returned an invalid score.");
        return value;
    }
}
