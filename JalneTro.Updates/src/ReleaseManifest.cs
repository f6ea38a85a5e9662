/*
 * Records for update data: a release manifest with package and per-file sizes and SHA-256 hashes,
 * a signed manifest string, and the current, pending-transaction and startup-health state files.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace JalneTro.Updates;
public sealed record ReleaseFile(string Path, long Size, string Sha256);
public sealed record ReleaseManifest(int Protocol, string Version, string Runtime, string Package, long Size, string Sha256, IReadOnlyList<ReleaseFile> Files);
public sealed record SignedRelease(string Manifest, string Signature);
public sealed record CurrentRelease(string Version);
public sealed record UpdateTransaction(string Previous, string Candidate, string Token);
public sealed record StartupHealth(string Version, string Token);
