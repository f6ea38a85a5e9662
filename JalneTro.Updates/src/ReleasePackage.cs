namespace JalneTro.Updates;
/// <summary>Checks downloaded and extracted release files against a verified manifest.</summary>
public static class ReleasePackage
{
    /// <summary>The package archive must have the manifest's size and SHA-256.</summary>
    public static void VerifyArchive(string zip, ReleaseManifest manifest)
    {
        if (new FileInfo(zip).Length != manifest.Size || !ReleaseSecurity.HashFile(zip).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Release package failed verification.");
    }

    /// <summary>
    /// The folder must hold exactly the manifest's files, each with its size and SHA-256, and no
    /// links.
    /// </summary>
    public static void VerifyDirectory(string dir, ReleaseManifest manifest)
    {
        if (Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories).Any(e => new FileInfo(e).LinkTarget is not null)
            || Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count() != manifest.Files.Count)
            throw new InvalidDataException("Release folder does not match its manifest.");
        foreach (var file in manifest.Files)
        {
            var path = SafePath.Child(dir, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !ReleaseSecurity.HashFile(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Release file failed verification: " + file.Path);
        }
    }
}
