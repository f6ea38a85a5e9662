/*
 * Maps an installation root onto its files: versions/<version> directories, current.json naming
 * the active version, and an updates folder holding the lock, pending transaction and per-startup
 * health files. Paths are built through SafePath.Child, and version strings go through
 * ReleaseSecurity.ValidateVersion before use. Recover settles a pending update: if the health file
 * for the transaction's token names the candidate, that version becomes current, otherwise the
 * previous version is restored.
 */
using System.Text.Json;
namespace JalneTro.Updates;
public sealed class InstallLayout
{
    public string Root { get; }
    public InstallLayout(string root)
    {
        Root = Path.GetFullPath(root);
        // Comparing the trimmed path root with the trimmed full path rejects roots such as "C:\".
        if (Path.GetPathRoot(Root)?.TrimEnd(Path.DirectorySeparatorChar).Equals(Root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ?? false) throw new InvalidDataException("An installation cannot be a drive root.");
    }
    public string VersionDirectory(string version) { ReleaseSecurity.ValidateVersion(version); return SafePath.Child(Root, "versions/" + version); }
    public string Updates => SafePath.Child(Root, "updates");
    public string CurrentPath => SafePath.Child(Root, "current.json");
    public string TransactionPath => SafePath.Child(Root, "updates/pending.json");
    public string HealthPath(string token)
    {
        // Only 32 hex digits ("N" format) are accepted, so the token cannot add separators or
        // other characters to the file name.
        if (!Guid.TryParseExact(token, "N", out _)) throw new InvalidDataException("Invalid startup token.");
        return SafePath.Child(Root, "updates/health-" + token + ".json");
    }
    public CurrentRelease ReadCurrent() { var current = Read<CurrentRelease>(CurrentPath); ReleaseSecurity.ValidateVersion(current.Version); return current; }
    public void SetCurrent(string version)
    {
        ReleaseSecurity.ValidateVersion(version);
        if (!File.Exists(Path.Combine(VersionDirectory(version), "JalneTro.exe"))) throw new InvalidDataException("Selected version has no application.");
        AtomicJson.Write(CurrentPath, new CurrentRelease(version));
    }
    public FileStream AcquireLock() { Directory.CreateDirectory(Updates); return new FileStream(SafePath.Child(Root, "updates/update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), ReleaseSecurity.Json) ?? throw new InvalidDataException("Invalid update state: " + path);
    public static InstallLayout? Find(string applicationDirectory)
    {
        var dir = new DirectoryInfo(Path.GetFullPath(applicationDirectory));
        // The application must sit in root/versions/<version>; a null result also covers a root
        // without current.json.
        if (dir.Parent?.Name.Equals("versions", StringComparison.OrdinalIgnoreCase) != true || dir.Parent.Parent is null) return null;
        var layout = new InstallLayout(dir.Parent.Parent.FullName);
        return File.Exists(layout.CurrentPath) ? layout : null;
    }
    public void Recover()
    {
        if (!File.Exists(TransactionPath)) return;
        var transaction = Read<UpdateTransaction>(TransactionPath);
        bool healthy = false;
        // Any read or parse failure leaves healthy false, which rolls back to Previous.
        try { var health = Read<StartupHealth>(HealthPath(transaction.Token)); healthy = health.Token == transaction.Token && health.Version == transaction.Candidate; } catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException) { }
        SetCurrent(healthy ? transaction.Candidate : transaction.Previous);
        // Deleting only after SetCurrent means an interrupted recovery runs again on the next
        // call.
        File.Delete(TransactionPath);
    }
}
