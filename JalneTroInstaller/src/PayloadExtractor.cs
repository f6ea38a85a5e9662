/*
 * Installs a release from a zip payload into a versioned layout. The payload is copied to a fresh
 * staging folder, unpacked with inventory and link checks, and verified against its release
 * manifest before the install root changes. After that, the version folder is moved in, the root
 * launcher, uninstaller and icon are replaced with backups kept, and the new version is marked
 * current. The staging path is returned so the caller can delete it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JalneTro.Updates;

namespace JalneTro.Installer
{
    public static class PayloadExtractor
    {
        /// <summary>
        /// Reads the payload embedded in this assembly as the manifest resource payload.zip.
        /// </summary>
        public static Task<string> ExtractPayloadZipAsync(
            string destinationDir,
            IProgress<int> progress,
            CancellationToken ct)
            => ExtractPayloadZipAsync(destinationDir, () => Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"), progress, ct);

        /// <summary>
        /// The same with the payload opened by the caller (the tests hand in zips they build).
        /// </summary>
        internal static async Task<string> ExtractPayloadZipAsync(
            string destinationDir,
            Func<Stream?> openPayload,
            IProgress<int> progress,
            CancellationToken ct)
        {
            var layout = new InstallLayout(destinationDir);
            // The layout lock is held until the method returns, which covers extraction, the moves
            // and the current-version switch.
            using var installLock = layout.AcquireLock();
            if (File.Exists(layout.CurrentPath))
                throw new IOException("A versioned installation already exists. Use its Update command, or uninstall before reinstalling.");

            // Guid format N gives 32 lowercase hex digits, the exact name that InstallerStaging
            // checks for before deleting.
            var staging = SafePath.Child(layout.Updates, "installer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            using var raw = openPayload()
                                 ?? throw new FileNotFoundException("Installer payload is missing.");
            var zipPath = SafePath.Child(staging, "payload.zip");
            // The resource is written to disk first because ZipFile.OpenRead needs a file path.
            using (var output = File.Create(zipPath)) await raw.CopyToAsync(output, ct);
            var extracted = SafePath.Child(staging, "payload");
            Directory.CreateDirectory(extracted);
            await ExtractAsync(zipPath, extracted, progress, ct);
            var manifest = ReleaseSecurity.Verify(File.ReadAllText(SafePath.Child(extracted, "release.json")), null);
            if (manifest.Runtime != ReleaseSecurity.Runtime) throw new InvalidDataException("Wrong installer architecture.");
            var extractedVersion = SafePath.Child(extracted, "versions/" + manifest.Version);
            ReleasePackage.VerifyDirectory(extractedVersion, manifest);
            // Single throws unless exactly one manifest entry names Launcher.exe, ignoring case.
            var launcher = manifest.Files.Single(file => file.Path.Equals("Launcher.exe", StringComparison.OrdinalIgnoreCase));
            var extractedLauncher = SafePath.Child(extracted, "Launcher.exe");
            // The root launcher sits outside the version folder, so it gets its own size and
            // SHA-256 check. The cheap size test runs first.
            if (new FileInfo(extractedLauncher).Length != launcher.Size || !ReleaseSecurity.HashFile(extractedLauncher).Equals(launcher.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Installer launcher failed verification.");
            var destinationVersion = layout.VersionDirectory(manifest.Version);
            if (Directory.Exists(destinationVersion)) throw new IOException("Version already exists; refusing to overwrite it.");
            Directory.CreateDirectory(Path.GetDirectoryName(destinationVersion)!);
            // Last cancellation point: past here the root is being changed, and the run either
            // completes or ends with an exception.
            ct.ThrowIfCancellationRequested();
            Directory.Move(extractedVersion, destinationVersion);
            ReplaceFile(extractedLauncher, SafePath.Child(layout.Root, "Launcher.exe"));
            foreach (var file in new[] { "Uninstall.exe", "logo.ico" })
            {
                var source = SafePath.Child(extracted, file);
                if (!File.Exists(source)) throw new InvalidDataException("Installer is missing " + file);
                ReplaceFile(source, SafePath.Child(layout.Root, file));
            }
            // The current pointer moves last, so it names a version only once that version's
            // folder and the root files are in place.
            layout.SetCurrent(manifest.Version);
            progress.Report(80);
            return staging;
        }

        /// <summary>
        /// Unpacks the zip into the folder, refusing links, unsafe or repeated names and an oversized
        /// inventory; Updater unpacks a release package with it too.
        /// </summary>
        internal static async Task ExtractAsync(string zipPath, string extracted, IProgress<int> progress, CancellationToken ct)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (var entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var name = entry.FullName.TrimEnd('/');
                    SafePath.ValidateRelative(name);
                    // The high 16 bits of the attributes carry the Unix mode, where file type
                    // 0xA000 is a symbolic link. The 0x400 bit is the Windows reparse-point
                    // attribute.
                    var file = entry.ExternalAttributes >> 16 & 0xF000;
                    if (file == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                        throw new InvalidDataException("Installer payload contains a link.");
                    var destination = SafePath.Child(extracted, name);
                    if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(destination);
                    else
                    {
                        // checked turns an overflow of the summed declared sizes into an
                        // OverflowException instead of a wrapped total.
                        total = checked(total + entry.Length);
                        // Rejects a repeated name (ignoring case), more than 10010 files, or
                        // declared sizes above 16 GiB, which is 17,179,869,184 bytes.
                        if (!names.Add(name) || names.Count > 10010 || total > 16L * 1024 * 1024 * 1024)
                            throw new InvalidDataException("Invalid installer payload inventory.");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        using var input = entry.Open();
                        // CreateNew throws if the file already exists, so nothing in the target
                        // folder is overwritten.
                        using var output = new FileStream(destination, FileMode.CreateNew);
                        await input.CopyToAsync(output, ct);
                        // Progress is the file count capped at 60, so 25 files report 25 and the
                        // 600th file still reports 60.
                        progress.Report(Math.Min(60, names.Count));
                    }
                }
            }
        }

        private static void ReplaceFile(string source, string destination)
        {
            // An existing file is swapped out and its old copy kept as .bak, which
            // InstallerStaging.DeleteSuccessfulBackups deletes later. Otherwise the file is simply
            // moved.
            if (File.Exists(destination)) File.Replace(source, destination, destination + ".bak");
            else File.Move(source, destination);
        }
    }
}
