using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace JalneTro.Updates;
/// <summary>
/// Signed releases: the manifest is UTF-8 JSON kept as base64 in SignedRelease.Manifest, signed
/// with RSA-PSS/SHA-256 over those exact bytes (the scheme of EntitlementCodec).
/// </summary>
public static class ReleaseSecurity
{
    private const int Protocol = 1;
    /// <summary>Options of every state and release file; missing or null required values fail.</summary>
    public static JsonSerializerOptions Json { get; } = new() { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };

    /// <summary>
    /// Base64 SubjectPublicKeyInfo of the release key. A build sets it with
    /// -p:ReleasePublicKey=...; a build without it reads the runtime setting
    /// JalneTro.ReleasePublicKey (runtimeconfig), and empty disables updates.
    /// </summary>
    public static string PublicKey
    {
        get
        {
            var built = typeof(ReleaseSecurity).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ReleasePublicKey")?.Value;
            return !string.IsNullOrWhiteSpace(built) ? built : AppContext.GetData("JalneTro.ReleasePublicKey") as string ?? "";
        }
    }

    /// <summary>The release channel of this process, e.g. win-x64.</summary>
    public static string Runtime =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>A version becomes a folder name and a URL segment, so only plain dotted numbers pass.</summary>
    public static void ValidateVersion(string version)
    {
        if (version is null || !Regex.IsMatch(version, "^[0-9]{1,9}(\\.[0-9]{1,9}){1,3}$")) throw new InvalidDataException("Invalid version: " + version);
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Checks the signature with publicKey (null: PublicKey), then the manifest's protocol,
    /// version, names, sizes and hashes.
    /// </summary>
    public static ReleaseManifest Verify(string signedRelease, string? publicKey = null)
    {
        var key = publicKey ?? PublicKey;
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("No release key is configured.");
        var signed = JsonSerializer.Deserialize<SignedRelease>(signedRelease, Json) ?? throw new InvalidDataException("Invalid release.");
        var bytes = Convert.FromBase64String(signed.Manifest);
        using (var rsa = RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (!rsa.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new InvalidDataException("Release signature is invalid.");
        }
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(bytes, Json) ?? throw new InvalidDataException("Invalid release manifest.");
        if (manifest.Protocol != Protocol) throw new InvalidDataException("Unsupported release protocol.");
        ValidateVersion(manifest.Version);
        SafePath.ValidateRelative(manifest.Package);
        foreach (var file in manifest.Files) SafePath.ValidateRelative(file.Path);
        if (!IsHash(manifest.Sha256) || manifest.Size < 0 || manifest.Files.Any(f => f.Size < 0 || !IsHash(f.Sha256))
            || manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count)
            throw new InvalidDataException("Invalid release manifest.");
        return manifest;
    }

    private static bool IsHash(string value) => Regex.IsMatch(value, "^[0-9a-fA-F]{64}$");
}
