// Makes the installer payload from a laid-out release root (PayloadExtractor's shape):
//   <root>/Launcher.exe, Uninstall.exe, logo.ico, versions/<version>/...
// It writes the update package (a zip of the version folder), the signed <root>/release.json
// (ReleaseManifest over every file of the version folder, RSA-PSS/SHA-256, as ReleaseSecurity.Verify
// checks it) and finally the payload zip of the whole root.
// Args: <root> <version> <runtime> <private key PEM> <package dir> <payload zip>, or <private key PEM>
// alone, which only does the key (the step does this first, before it publishes the Updater with it).
// A missing key file is created (a build's own development key, never committed); its public part,
// base64 SubjectPublicKeyInfo, is written beside it as <key>.pub.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalneTro.Updates;

var keyFile = args[args.Length == 1 ? 0 : 3];
using var rsa = RSA.Create(3072);
if (File.Exists(keyFile)) rsa.ImportFromPem(File.ReadAllText(keyFile));
else File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem());
File.WriteAllText(keyFile + ".pub", Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
if (args.Length == 1) return;
var (root, version, runtime, packageDir, payload) = (args[0], args[1], args[2], args[4], args[5]);
ReleaseSecurity.ValidateVersion(version);

var versionDir = Path.Combine(root, "versions", version);
var files = Directory.EnumerateFiles(versionDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
    .Select(f => new ReleaseFile(Path.GetRelativePath(versionDir, f).Replace('\\', '/'), new FileInfo(f).Length, ReleaseSecurity.HashFile(f)))
    .ToList();
var package = $"JalneTro-{version}-{runtime}.zip";
var packagePath = Path.Combine(packageDir, package);
File.Delete(packagePath);
ZipFile.CreateFromDirectory(versionDir, packagePath);
// Protocol 1, the one ReleaseSecurity.Verify accepts.
var manifest = JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest(1, version, runtime, package,
    new FileInfo(packagePath).Length, ReleaseSecurity.HashFile(packagePath), files), ReleaseSecurity.Json);
var signature = rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
File.WriteAllText(Path.Combine(root, "release.json"), JsonSerializer.Serialize(
    new SignedRelease(Convert.ToBase64String(manifest), Convert.ToBase64String(signature)), ReleaseSecurity.Json), new UTF8Encoding(false));
File.Delete(payload);
ZipFile.CreateFromDirectory(root, payload);
Console.WriteLine($"Payload {payload}: {version} {runtime}, {files.Count} files in the version folder.");
