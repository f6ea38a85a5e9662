/*
 * Unit tests for the update library: release signing and manifest checks, version validation, the
 * downloader, version folder verification, atomic JSON writes, safe child paths and migration of
 * user data. Feed is an in-memory HTTP handler serving byte arrays keyed by request path, so the
 * downloader runs without a network. Manifest builds a release manifest whose package and file
 * entries carry lengths and lowercase SHA-256 hex. Sign serializes the manifest, signs the bytes
 * with RSA-PSS over SHA-256 and wraps payload and signature in base64. LauncherTests reuses these
 * helpers and the key, and the static constructor puts the public key into the runtime setting
 * before the class is first used.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalneTro.Updates.Tests;

/// <summary>Answers GETs from Files by path, 404 otherwise.</summary>
sealed class Feed : HttpMessageHandler
{
    public readonly Dictionary<string, byte[]> Files = [];
    /// <summary>
    /// AbsolutePath drops scheme, host and query, so keys are paths such as
    /// /updates/releases/&lt;runtime&gt;/latest.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
        Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}

public sealed class UpdatesTests : IDisposable
{
    /// <summary>
    /// One 2048-bit key is shared across tests; PublicKey is its SubjectPublicKeyInfo encoding in
    /// base64.
    /// </summary>
    internal static readonly RSA Key = RSA.Create(2048);
    internal static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    // This build carries no release key, so the runtime setting supplies the test's own.
    static UpdatesTests() => AppContext.SetData("JalneTro.ReleasePublicKey", PublicKey);
    readonly string root = Directory.CreateTempSubdirectory("updates").FullName;
    public void Dispose() => Directory.Delete(root, true);

    static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    internal static ReleaseManifest Manifest(string version, byte[] package, params (string Path, byte[] Data)[] files) =>
        new(1, version, ReleaseSecurity.Runtime, "JalneTro-" + version + ".zip", package.Length, Hash(package), [.. files.Select(f => new ReleaseFile(f.Path, f.Data.Length, Hash(f.Data)))]);
    /// <summary>
    /// When claimed is given, it replaces the payload while the signature still covers the original
    /// manifest, yielding a release whose signature does not match what it claims.
    /// </summary>
    internal static string Sign(ReleaseManifest manifest, RSA key, ReleaseManifest? claimed = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.Serialize(new SignedRelease(Convert.ToBase64String(claimed is null ? bytes : JsonSerializer.SerializeToUtf8Bytes(claimed)), Convert.ToBase64String(signature)));
    }

    [Fact]
    public void A_release_verifies_with_its_key_and_is_refused_when_tampered_or_unsafe()
    {
        var manifest = Manifest("2.0.0", [1, 2, 3], ("JalneTro.exe", [4]));
        // The untouched release verifies. Each case below must throw: a payload swapped for
        // version 9.0.0, a signature from another key, an empty public key, a file path climbing
        // out of the folder, a package hash of "x", protocol 2, and every file listed twice.
        Assert.Equal("2.0.0", ReleaseSecurity.Verify(Sign(manifest, Key), PublicKey).Version);
        using var other = RSA.Create(2048);
        foreach (var (signed, key) in new[]
        {
            (Sign(manifest, Key, manifest with { Version = "9.0.0" }), PublicKey),
            (Sign(manifest, other), PublicKey),
            (Sign(manifest, Key), ""),
            (Sign(manifest with { Files = [new("../JalneTro.exe", 1, manifest.Sha256)] }, Key), PublicKey),
            (Sign(manifest with { Sha256 = "x" }, Key), PublicKey),
            (Sign(manifest with { Protocol = 2 }, Key), PublicKey),
            (Sign(manifest with { Files = [.. manifest.Files, .. manifest.Files] }, Key), PublicKey),
        })
            Assert.Throws<InvalidDataException>(() => ReleaseSecurity.Verify(signed, key));
    }

    /// <summary>
    /// Refused shapes: a single number, a path, a prerelease suffix, five parts and a fullwidth
    /// digit.
    /// </summary>
    [Theory]
    [InlineData("1")]
    [InlineData("../1.0")]
    [InlineData("1.0.0-beta")]
    [InlineData("1.0.0.0.0")]
    [InlineData("１.0")]
    public void Versions_other_than_dotted_numbers_are_refused(string version) =>
        Assert.Throws<InvalidDataException>(() => ReleaseSecurity.ValidateVersion(version));

    /// <summary>
    /// Cases: a newer 2.0.0 with a matching package, the current 1.0.0, and 2.0.0 whose served
    /// package has a different last byte. Only the first leaves ready.json and the package. The
    /// same version returns null and the tampered one throws, and both leave no ready.json and no
    /// zip or partial zip anywhere under the root.
    /// </summary>
    [Theory]
    [InlineData("2.0.0", "")]
    [InlineData("1.0.0", "")]
    [InlineData("2.0.0", "tampered")]
    public async Task The_downloader_leaves_a_verified_newer_release_ready(string version, string tamper)
    {
        var layout = new InstallLayout(root);
        Directory.CreateDirectory(layout.VersionDirectory("1.0.0"));
        File.WriteAllText(Path.Combine(layout.VersionDirectory("1.0.0"), "JalneTro.exe"), "");
        layout.SetCurrent("1.0.0");
        byte[] package = [1, 2, 3];
        var manifest = Manifest(version, package);
        var feed = new Feed();
        feed.Files["/updates/releases/" + ReleaseSecurity.Runtime + "/latest"] = Encoding.UTF8.GetBytes(Sign(manifest, Key));
        feed.Files["/updates/releases/" + ReleaseSecurity.Runtime + "/" + manifest.Package] = tamper == "" ? package : [1, 2, 4];
        var download = new UpdateDownloader(new HttpClient(feed)).DownloadAsync(new Uri("https://feed.test/updates/releases/" + ReleaseSecurity.Runtime + "/latest"), layout, default);
        var ready = Path.Combine(layout.Updates, "ready.json");
        if (tamper != "") await Assert.ThrowsAsync<InvalidDataException>(() => download);
        else if (version == "1.0.0") Assert.Null(await download);
        else
        {
            Assert.Equal(version, (await download)!.Version);
            // Verify is called without a key here, so it relies on the runtime setting made in the
            // static constructor.
            var prepared = ReleaseSecurity.Verify(File.ReadAllText(ready));
            ReleasePackage.VerifyArchive(Path.Combine(layout.Updates, prepared.Package), prepared);
            return;
        }
        Assert.False(File.Exists(ready));
        Assert.Empty(Directory.EnumerateFiles(root, "*.zip*", SearchOption.AllDirectories));
    }

    [Fact]
    public void A_version_folder_must_hold_exactly_the_manifest_files()
    {
        // The manifest lists JalneTro.exe and sub/a.dll. A changed byte in a listed file makes
        // VerifyDirectory throw. Once that file is put back, an extra unlisted file makes it throw
        // too.
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllBytes(Path.Combine(root, "JalneTro.exe"), [1, 2]);
        File.WriteAllBytes(Path.Combine(root, "sub/a.dll"), [3]);
        var manifest = Manifest("1.0.0", [], ("JalneTro.exe", [1, 2]), ("sub/a.dll", [3]));
        ReleasePackage.VerifyDirectory(root, manifest);
        File.WriteAllBytes(Path.Combine(root, "sub/a.dll"), [4]);
        Assert.Throws<InvalidDataException>(() => ReleasePackage.VerifyDirectory(root, manifest));
        File.WriteAllBytes(Path.Combine(root, "sub/a.dll"), [3]);
        File.WriteAllBytes(Path.Combine(root, "extra.dll"), []);
        Assert.Throws<InvalidDataException>(() => ReleasePackage.VerifyDirectory(root, manifest));
    }

    [Fact]
    public void Json_is_replaced_atomically_keeping_the_previous_file()
    {
        var path = Path.Combine(root, "current.json");
        // Two writes must leave exactly the new file and a .bak holding the previous value. Read
        // then refuses an empty object rather than returning a record with defaults.
        AtomicJson.Write(path, new CurrentRelease("1.0.0"));
        AtomicJson.Write(path, new CurrentRelease("2.0.0"));
        Assert.Equal("2.0.0", InstallLayout.Read<CurrentRelease>(path).Version);
        Assert.Equal("1.0.0", InstallLayout.Read<CurrentRelease>(path + ".bak").Version);
        Assert.Equal(2, Directory.GetFiles(root).Length);
        File.WriteAllText(path, "{}");
        Assert.ThrowsAny<JsonException>(() => InstallLayout.Read<CurrentRelease>(path));
    }

    /// <summary>
    /// Refused names: empty, a parent step, parent steps reached through a folder, an absolute
    /// path, a backslash, an empty segment, a drive-style colon and a path through a symbolic link.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("..")]
    [InlineData("a/../../b")]
    [InlineData("/etc/passwd")]
    [InlineData("a\\b")]
    [InlineData("a//b")]
    [InlineData("c:x")]
    [InlineData("link/x")]
    public void Safe_paths_refuse_names_that_leave_the_root_or_pass_a_link(string name)
    {
        // The link points outside the root, to the temp folder, so link/x must be refused even
        // though its text stays inside; a plain a/b still resolves under the root.
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
        Assert.Throws<InvalidDataException>(() => SafePath.Child(root + "/", name));
        Assert.Equal(Path.Combine(root, "a", "b"), SafePath.Child(root + "/", "a/b"));
    }

    [Fact]
    public void User_data_left_beside_the_app_moves_to_the_user_folder_without_overwriting()
    {
        // XDG_DATA_HOME moves UserData.Root under this test's root, as the next assertion checks.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "home"));
        string app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName, launch = Directory.CreateDirectory(Path.Combine(root, "launch")).FullName;
        Assert.StartsWith(Path.Combine(root, "home"), UserData.Root);
        Directory.CreateDirectory(Path.Combine(app, "Cache"));
        File.WriteAllText(Path.Combine(app, "Cache", "p.json"), "p");
        File.WriteAllText(Path.Combine(launch, "DeviceId.txt"), "old");
        File.WriteAllText(Path.Combine(launch, "ClipTitles.json"), "old");
        Directory.CreateDirectory(UserData.Root);
        File.WriteAllText(Path.Combine(UserData.Root, "ClipTitles.json"), "new");
        // Running migration twice shows a second run changes nothing. The cache file and
        // DeviceId.txt move over, and the ClipTitles.json already in the user folder keeps its new
        // text. The old ClipTitles.json stays in the launch folder, and the app folder ends empty.
        UserData.MigrateLegacy(app, launch);
        UserData.MigrateLegacy(app, launch);
        Assert.Equal("p", File.ReadAllText(Path.Combine(UserData.Cache, "p.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(UserData.Root, "DeviceId.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(UserData.Root, "ClipTitles.json")));
        Assert.Equal(["ClipTitles.json"], Directory.GetFileSystemEntries(launch).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFileSystemEntries(app));
    }
}
