namespace JalneTro.Updates;
/// <summary>
/// A candidate version is started after an update with --startup-token &lt;token&gt; (the token of
/// updates/pending.json); once it has started well it writes its health file, so
/// InstallLayout.Recover keeps it instead of rolling back.
/// </summary>
public static class Startup
{
    public static void Acknowledge(string baseDir, string[] args)
    {
        var layout = InstallLayout.Find(baseDir);
        int at = Array.IndexOf(args, "--startup-token");
        // Not a managed install, or an ordinary start: there is nothing to acknowledge.
        if (layout is null || at < 0 || at + 1 >= args.Length) return;
        var version = new DirectoryInfo(Path.GetFullPath(baseDir)).Name;
        ReleaseSecurity.ValidateVersion(version);
        AtomicJson.Write(layout.HealthPath(args[at + 1]), new StartupHealth(version, args[at + 1]));
    }
}
