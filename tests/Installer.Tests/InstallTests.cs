using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalneTro.Installer;
using JalneTro.Updates;

public sealed class InstallTests : IDisposable
{
    static readonly RSA Key = RSA.Create(2048);
    // ReleaseSecurity.PublicKey falls back to this runtime setting when 001 carries no built key.
    static InstallTests() => AppContext.SetData("JalneTro.ReleasePublicKey", Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()));

    readonly string _temp = Directory.CreateTempSubdirectory("jt-inst-").FullName;
    readonly List<int> _progress = [];
    string Dir => Path.Combine(_temp, "JalneTro");

    public void Dispose() => Directory.Delete(_temp, true);

    /// A signed release of version 1.0.0 as the packaging step lays it out, spoilt by fault.
    static MemoryStream Payload(string fault = "")
    {
        var version = new Dictionary<string, string> { ["JalneTro.exe"] = "app", ["Launcher.exe"] = "launcher" };
        var files = version.Select(f => new ReleaseFile(f.Key, f.Value.Length, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))))).ToList();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest(1, "1.0.0",
            fault == "runtime" ? "other-x64" : ReleaseSecurity.Runtime, "p.zip", 0, new string('0', 64), files), ReleaseSecurity.Json);
        var signed = new SignedRelease(Convert.ToBase64String(manifest), Convert.ToBase64String(Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        var entries = new Dictionary<string, string>
        {
            ["release.json"] = JsonSerializer.Serialize(signed, ReleaseSecurity.Json),
            ["Launcher.exe"] = fault == "hash" ? "launchex" : "launcher",
            ["Uninstall.exe"] = "u",
            ["logo.ico"] = "i",
        };
        foreach (var f in version)
            if (fault != "missing" || f.Key != "JalneTro.exe") entries["versions/1.0.0/" + f.Key] = f.Value;
        if (fault == "name") entries["../x"] = "x";
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
            if (fault == "link") zip.CreateEntry("versions/1.0.0/link").ExternalAttributes = unchecked((int)0xA1FF0000);
        }
        stream.Position = 0;
        return stream;
    }

    Task<string> Extract(string fault = "") =>
        PayloadExtractor.ExtractPayloadZipAsync(Dir, () => Payload(fault), new SyncProgress(_progress.Add), CancellationToken.None);

    [Fact]
    public async Task Install_moves_the_verified_release_in_sets_current_and_cleans_up()
    {
        var staging = await Extract();
        Assert.Equal(80, _progress[^1]);
        var layout = new InstallLayout(Dir);
        Assert.Equal("1.0.0", layout.ReadCurrent().Version);
        Assert.Equal("app", File.ReadAllText(Path.Combine(layout.VersionDirectory("1.0.0"), "JalneTro.exe")));
        Assert.All(new[] { "Launcher.exe", "Uninstall.exe", "logo.ico" }, f => Assert.True(File.Exists(Path.Combine(Dir, f))));

        // InstallEngine's cleanup after shortcuts and registry.
        InstallerStaging.DeleteSuccessfulBackups(Dir);
        InstallerStaging.DeleteSuccessfulStaging(layout.Updates, staging);
        Assert.False(Directory.Exists(staging));

        await Assert.ThrowsAsync<IOException>(() => Extract());
    }

    [Theory]
    [InlineData("link")]
    [InlineData("name")]
    [InlineData("missing")]
    [InlineData("hash")]
    [InlineData("runtime")]
    public async Task A_bad_payload_is_refused_before_the_install_folder_changes(string fault)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(fault));
        Assert.False(Directory.Exists(Path.Combine(Dir, "versions")));
        Assert.Equal(["updates"], Directory.EnumerateFileSystemEntries(Dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("updates/installer-x")]
    [InlineData("installer-0123456789abcdef0123456789abcdef")]
    public void Staging_cleanup_refuses_any_other_folder(string path)
    {
        Directory.CreateDirectory(Path.Combine(Dir, path));
        Assert.Throws<InvalidDataException>(() => InstallerStaging.DeleteSuccessfulStaging(Path.Combine(Dir, "updates"), Path.Combine(Dir, path)));
        Assert.True(Directory.Exists(Path.Combine(Dir, path)));
    }
}
