using System.Diagnostics;
using Installer.SharedLib;

public sealed class UninstallTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("jt-uninst-").FullName;
    readonly List<int> _progress = [];

    public void Dispose() => Directory.Delete(_dir, true);

    string Install()
    {
        foreach (var f in new[] { "Uninstall.exe", "Launcher.exe", "AppSettings.xml", "logo.ico", "current.json", "versions/1.0.0/JalneTro.exe", "updates/update.lock" })
        {
            var p = Path.Combine(_dir, f);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, f);
        }
        return _dir;
    }

    // Shortcuts are left alone unless asked (the user's desktop is not the test's). After 80% come
    // the registry entries: Linux has no registry (the step throws), and on Windows they would be
    // this user's real ones, so the tests that get that far run on Linux only.
    Exception? Remove(string dir, bool shortcuts = false) => Record.Exception(() =>
        UninstallOperations.Remove(dir, new SyncProgress(_progress.Add), CancellationToken.None, shortcuts, shortcuts));

    [Fact]
    public void Uninstall_empties_the_folder_but_keeps_settings_and_the_uninstaller()
    {
        if (OperatingSystem.IsWindows()) return;
        Remove(Install());
        Assert.Equal([10, 80], _progress.Take(2));
        Assert.Equal(["AppSettings.xml", "Uninstall.exe"],
            Directory.EnumerateFileSystemEntries(_dir).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_desktop_shortcut_goes_only_when_the_user_chose_so(bool remove)
    {
        if (OperatingSystem.IsWindows()) return;
        var desktop = Directory.CreateDirectory(Path.Combine(_dir, "..", Path.GetFileName(_dir) + "-desktop")).FullName;
        try
        {
            File.WriteAllText(Path.Combine(desktop, "JalneTro.lnk"), "");
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            Remove(Install(), remove);
            Assert.Equal(!remove, File.Exists(Path.Combine(desktop, "JalneTro.lnk")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null); Directory.Delete(desktop, true); }
    }

    [Fact]
    public void A_link_inside_the_install_is_not_followed()
    {
        if (OperatingSystem.IsWindows()) return;
        var outside = Directory.CreateTempSubdirectory("jt-outside-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(outside, "keep.txt"), "x");
            Directory.CreateSymbolicLink(Path.Combine(Install(), "versions", "link"), outside);
            Remove(_dir);
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "Launcher.exe")));
        }
        finally { Directory.Delete(outside, true); }
    }

    [Theory]
    [InlineData("root")]
    [InlineData("no uninstaller")]
    [InlineData("missing")]
    public void Refuses_a_folder_that_is_not_an_install(string kind)
    {
        Install();
        File.Delete(Path.Combine(_dir, "Uninstall.exe"));
        var dir = kind switch { "root" => Path.GetPathRoot(_dir)!, "missing" => Path.Combine(_dir, "none"), _ => _dir };
        Assert.IsType<InvalidOperationException>(Remove(dir));
        Assert.Empty(_progress);
        Assert.True(File.Exists(Path.Combine(_dir, "Launcher.exe")));
    }

    [Fact]
    public void Refuses_while_the_app_runs_from_the_install()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in app below is a Unix binary
        var app = Path.Combine(Install(), "versions", "1.0.0", "JalneTro");
        File.Copy("/bin/sleep", app);
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var process = Process.Start(app, "30");
        try
        {
            Assert.Contains("still open", Assert.IsType<InvalidOperationException>(Remove(_dir)).Message);
            Assert.True(File.Exists(Path.Combine(_dir, "Launcher.exe")));
        }
        finally { process.Kill(); process.WaitForExit(); }
    }
}

/// Reports at once, on the calling thread (Progress&lt;T&gt; posts later).
sealed class SyncProgress(Action<int> report) : IProgress<int>
{
    public void Report(int value) => report(value);
}
