using System.Diagnostics;

namespace JalneTro.Updates.Tests;

/// <summary>Runs the built Launcher as a process from a temporary install root whose versions hold a stand-in app.</summary>
public sealed class LauncherTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("launcher").FullName;
    string Record => Path.Combine(root, "run.txt");
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Each version gets a JalneTro.exe shell script that records its working directory and arguments, then exits with $EXIT.</summary>
    InstallLayout Install(params string[] versions)
    {
        foreach (var file in new[] { "Launcher.dll", "Launcher.runtimeconfig.json", "Launcher.deps.json", "JalneTro.Updates.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(root, file));
        var layout = new InstallLayout(root);
        foreach (var version in versions)
        {
            var exe = Path.Combine(Directory.CreateDirectory(layout.VersionDirectory(version)).FullName, "JalneTro.exe");
            File.WriteAllText(exe, "#!/bin/sh\n{ pwd; printf '%s\\n' \"$@\"; } > \"$(dirname \"$0\")/../../run.txt\"\nexit ${EXIT:-0}\n");
            File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
        }
        layout.SetCurrent(versions[^1]);
        return layout;
    }

    (string[]? Run, string Error) Launch(int exit = 0, params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        info.ArgumentList.Add(Path.Combine(root, "Launcher.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["EXIT"] = exit.ToString();
        using var launcher = Process.Start(info)!;
        var error = launcher.StandardError.ReadToEnd();
        launcher.WaitForExit();
        return (File.Exists(Record) ? File.ReadAllLines(Record) : null, error);
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(3, "JalneTro closed during startup (exit code 0x00000003)")]
    public void Starts_the_current_version_in_its_folder_with_the_same_arguments(int exit, string error)
    {
        var layout = Install("1.0.0");
        var (run, stderr) = Launch(exit, "one", "two words", "");
        Assert.Equal([layout.VersionDirectory("1.0.0"), "one", "two words", ""], run!);
        Assert.Contains(error, stderr);
    }

    [Fact]
    public void Refuses_to_start_while_another_process_holds_the_install_lock()
    {
        var layout = Install("1.0.0");
        using (layout.AcquireLock())
        {
            var (run, error) = Launch();
            Assert.Null(run);
            Assert.Contains("JalneTro could not start. An update may still be running.", error);
        }
        Assert.NotNull(Launch().Run);
    }

    [Theory]
    [InlineData("acknowledged", "2.0.0")]
    [InlineData("missing", "1.0.0")]
    [InlineData("null", "1.0.0")]
    public void Recovers_a_pending_update_keeping_the_candidate_only_when_it_acknowledged_its_start(string health, string kept)
    {
        var layout = Install("1.0.0", "2.0.0");
        var token = Guid.NewGuid().ToString("N");
        AtomicJson.Write(layout.TransactionPath, new UpdateTransaction("1.0.0", "2.0.0", token));
        if (health == "acknowledged") Startup.Acknowledge(layout.VersionDirectory("2.0.0"), ["JalneTro.exe", "--startup-token", token]);
        if (health == "null") File.WriteAllText(layout.HealthPath(token), "null");
        Assert.Equal(layout.VersionDirectory(kept), Launch().Run?[0]);
        Assert.Equal(kept, layout.ReadCurrent().Version);
        Assert.False(File.Exists(layout.TransactionPath));
    }
}
