/*
 * Keeps AI-generated clip titles in a JSON file under UserData.Root, using a SHA-256 key for each
 * clip. The key covers the model version, account, source file identity and exact range. TryRead
 * and Save share one dictionary under Gate, and whichever runs first loads it from disk. Save
 * updates memory first and then rewrites the whole file. I/O failures are ignored, so the
 * in-memory cache keeps working even when the file cannot be written.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalneTro.Accounts;
using JalneTro.Updates;

namespace JalneTro.Helpers;

/// <summary>AI titles keyed by account, source file and exact source range.</summary>
internal static class ClipTitleCache
{
    private const int Capacity = 256;
    // Increment only when the distributed title prompt or schema changes meaningfully.
    private const string ModelVersion = "qwen35-4b-title-v1";
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(UserData.Root, "ClipTitles.json");
    private static Dictionary<string, Entry>? _entries;

    internal static string Key(string account, SmartCutsSource source, TimeSpan start, TimeSpan end)
    {
        // The key changes if any field changes, such as the file length, the last write time, the
        // tick range or ModelVersion, so stale titles are never matched.
        var identity = JsonSerializer.Serialize(new
        {
            version = ModelVersion,
            account,
            source.Path,
            source.FileLength,
            source.LastWriteTimeUtc,
            start = start.Ticks,
            end = end.Ticks
        });
        // Thirty-two hash bytes give 64 hex characters, which is the exact key length Load
        // accepts.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    internal static bool TryRead(string key, out string title)
    {
        lock (Gate)
        {
            _entries ??= Load();
            if (_entries.TryGetValue(key, out var entry))
            {
                title = entry.Title;
                return true;
            }
            title = "";
            return false;
        }
    }

    internal static void Save(string key, string title)
    {
        lock (Gate)
        {
            _entries ??= Load();
            _entries[key] = new(title, DateTimeOffset.UtcNow);
            if (_entries.Count > Capacity)
                _entries.Remove(_entries.MinBy(item => item.Value.SavedAt).Key);
            // Writing to a uniquely named temporary file means the existing cache file is replaced
            // only after the full text has been written.
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(UserData.Root);
                File.WriteAllText(temporary, JsonSerializer.Serialize(_entries));
                File.Move(temporary, FilePath, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only cleans
                // up after a failed write.
                try { File.Delete(temporary); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            using var stream = File.OpenRead(FilePath);
            // A file larger than 128 KiB is ignored entirely and the cache starts empty.
            if (stream.Length > 128L * 1024)
                return [];
            var document = JsonSerializer.Deserialize<Dictionary<string, Entry>>(stream);
            // A damaged or edited file yields at most Capacity valid entries.
            return (document ?? []).Where(item => item.Key.Length is 64
                    && ClipTitleProtocol.IsValidTitle(item.Value?.Title))
                .OrderByDescending(item => item.Value.SavedAt).Take(Capacity)
                .ToDictionary(item => item.Key, item => item.Value);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, locked or malformed file gives an empty cache, and the next Save
            // overwrites it.
            return [];
        }
    }

    private sealed record Entry(string Title, DateTimeOffset SavedAt);
}
