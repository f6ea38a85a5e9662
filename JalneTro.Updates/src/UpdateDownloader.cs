using System.Text.Json;
namespace JalneTro.Updates;
/// <summary>
/// Fetches the signed release of a channel (the package is read beside it, channel-relative) and, when it is newer than current, its package into
/// the updates folder, leaving updates/ready.json (the signed release) for the update step.
/// </summary>
public sealed class UpdateDownloader(HttpClient client)
{
    /// <summary>Returns the verified manifest of a newer release, or null when there is none.</summary>
    public async Task<ReleaseManifest?> DownloadAsync(Uri channel, InstallLayout layout, CancellationToken token)
    {
        var text = await client.GetStringAsync(channel, token);
        var manifest = ReleaseSecurity.Verify(text);
        if (manifest.Runtime != ReleaseSecurity.Runtime) throw new InvalidDataException("Release is for another runtime.");
        if (Version.Parse(manifest.Version) <= Version.Parse(layout.ReadCurrent().Version)) return null;
        Directory.CreateDirectory(layout.Updates);
        var package = SafePath.Child(layout.Updates, manifest.Package);
        var partial = package + ".part";
        try
        {
            using (var response = await client.GetAsync(new Uri(channel, manifest.Package), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(output, token);
            }
            ReleasePackage.VerifyArchive(partial, manifest);
            File.Move(partial, package, true);
        }
        finally { File.Delete(partial); }
        AtomicJson.Write(SafePath.Child(layout.Updates, "ready.json"), JsonSerializer.Deserialize<SignedRelease>(text, ReleaseSecurity.Json));
        return manifest;
    }
}
