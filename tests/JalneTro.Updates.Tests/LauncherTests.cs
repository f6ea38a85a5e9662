/*
 * Runs the built Launcher and Updater assemblies as child dotnet processes against a temporary
 * install root and checks what they start. Install copies the built assemblies into the root and
 * creates a version folder for each version, holding a shell script named JalneTro.exe. It then
 * marks the last version current. Each script writes its working directory and arguments to
 * run.txt in the root and exits with the EXIT variable. Start passes the exit code through that
 * variable and returns the recorded lines, or null when no script ran, with the process's standard
 * error. The tests cover argument passing, the install lock, recovery of a pending update and the
 * updater's verify-and-install path.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace JalneTro.Updates.Tests;

/// <summary>Runs the built Launcher (and Updater) as a process from a temporary install root whose versions hold a stand-in app.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root, and Dispose
    /// deletes it with everything in it; a run.txt never carries over between tests.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("launcher").FullName;
    string Record => Path.Combine(root, "run.txt");
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Each version gets a JalneTro.exe shell script that records its working directory and arguments, then exits with $EXIT.</summary>
    InstallLayout Install(params string[] versions)
    {
        // Updater.runtimeconfig.json is left out here; the updater test writes its own copy with
        // the release key added.
        foreach (var file in new[] { "Launcher.dll", "Launcher.runtimeconfig.json", "Launcher.deps.json", "JalneTro.Updates.dll", "Updater.dll", "Updater.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(root, file));
        var layout = new InstallLayout(root);
        foreach (var version in versions)
        {
            var exe = Path.Combine(Directory.CreateDirectory(layout.VersionDirectory(version)).FullName, "JalneTro.exe");
            // The script writes run.txt two folders above itself, which Record expects to be the
            // root. The first line is the working directory, and printf puts each argument on its
            // own line, so an empty argument becomes an empty line. EXIT falls back to 0 when
            // unset.
            File.WriteAllText(exe, "#!/bin/sh\n{ pwd; printf '%s\\n' \"$@\"; } > \"$(dirname \"$0\")/../../run.txt\"\nexit ${EXIT:-0}\n");
            // 0b111_101_101 is octal 755, rwxr-xr-x, so the script can be executed.
            File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
        }
        // The last version given becomes current, so Install("1.0.0", "2.0.0") marks 2.0.0
        // current.
        layout.SetCurrent(versions[^1]);
        return layout;
    }

    (string[]? Run, string Error) Launch(int exit = 0, params string[] args) => Start("Launcher.dll", exit, args);
    (string[]? Run, string Error) Start(string program, int exit, string[] args)
    {
        // DOTNET_HOST_PATH names the dotnet host when the test runner sets it, otherwise dotnet is
        // found on PATH. The temp folder as working directory lets the tests see that the launcher
        // moves into the version folder itself.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        info.ArgumentList.Add(Path.Combine(root, program));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["EXIT"] = exit.ToString();
        using var launcher = Process.Start(info)!;
        // Standard error is read to the end before WaitForExit so a full pipe buffer cannot block
        // the child.
        var error = launcher.StandardError.ReadToEnd();
        launcher.WaitForExit();
        return (File.Exists(Record) ? File.ReadAllLines(Record) : null, error);
    }

    /// <summary>
    /// Exit 3 must be reported on standard error with the code in hex. With exit 0 the expected
    /// text is empty, which Contains always matches.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(3, "JalneTro closed during startup (exit code 0x00000003)")]
    public void Starts_the_current_version_in_its_folder_with_the_same_arguments(int exit, string error)
    {
        var layout = Install("1.0.0");
        // An argument with a space and an empty one check that arguments arrive unsplit and none
        // are dropped.
        var (run, stderr) = Launch(exit, "one", "two words", "");
        Assert.Equal([layout.VersionDirectory("1.0.0"), "one", "two words", ""], run!);
        Assert.Contains(error, stderr);
    }

    [Fact]
    public void Refuses_to_start_while_another_process_holds_the_install_lock()
    {
        var layout = Install("1.0.0");
        // While the lock is held nothing may start; once the using block releases it, a plain
        // launch runs again.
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
        // Both versions exist with 2.0.0 current, and a transaction records an update from 1.0.0
        // to 2.0.0 under a fresh token. In the acknowledged case the candidate confirms its start;
        // missing writes no health file, and null writes a health file holding JSON null. Only the
        // acknowledged case keeps 2.0.0; the others roll current back to 1.0.0, and all three
        // remove the transaction.
        var layout = Install("1.0.0", "2.0.0");
        var token = Guid.NewGuid().ToString("N");
        AtomicJson.Write(layout.TransactionPath, new UpdateTransaction("1.0.0", "2.0.0", token));
        if (health == "acknowledged") Startup.Acknowledge(layout.VersionDirectory("2.0.0"), ["JalneTro.exe", "--startup-token", token]);
        if (health == "null") File.WriteAllText(layout.HealthPath(token), "null");
        Assert.Equal(layout.VersionDirectory(kept), Launch().Run?[0]);
        Assert.Equal(kept, layout.ReadCurrent().Version);
        Assert.False(File.Exists(layout.TransactionPath));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_updater_puts_the_verified_release_in_place_and_starts_it_on_trial(bool tampered)
    {
        var layout = Install("1.0.0");
        // Release 2.0.0 of the stand-in app: its version folder zipped as Pack zips it, signed with a test key.
        var package = Path.Combine(Directory.CreateDirectory(layout.Updates).FullName, "JalneTro-2.0.0.zip");
        // Zipping the 1.0.0 folder gives a package whose only file is the same script, which the
        // manifest lists with its bytes.
        ZipFile.CreateFromDirectory(layout.VersionDirectory("1.0.0"), package);
        var manifest = UpdatesTests.Manifest("2.0.0", File.ReadAllBytes(package), ("JalneTro.exe", File.ReadAllBytes(Path.Combine(layout.VersionDirectory("1.0.0"), "JalneTro.exe"))));
        File.WriteAllText(Path.Combine(layout.Updates, "ready.json"), UpdatesTests.Sign(manifest, UpdatesTests.Key));
        // The byte is appended after signing, so the package no longer matches the manifest's
        // recorded size and hash.
        if (tampered) File.AppendAllText(package, "x");
        // The updater takes its public key from a runtime config property, so a copy of its
        // runtimeconfig carrying the test key is written into the root.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Updater.runtimeconfig.json")))!;
        config["runtimeOptions"]!["configProperties"]!["JalneTro.ReleasePublicKey"] = UpdatesTests.PublicKey;
        File.WriteAllText(Path.Combine(root, "Updater.runtimeconfig.json"), config.ToJsonString());
        // The parent id comes from a process that has already exited.
        using var parent = Process.Start("true")!;
        parent.WaitForExit();

        var (run, error) = Start("Updater.dll", 0, ["--progress-ready", "JalneTroUpdate-test", "--root", root, "--parent", parent.Id.ToString(), "--parent-start", "0"]);
        if (tampered)
        {
            Assert.Contains("Release package failed verification.", error);
            Assert.Null(run);
            Assert.False(Directory.Exists(layout.VersionDirectory("2.0.0")));
            Assert.Equal(["JalneTro-2.0.0.zip", "ready.json", "update.lock"], Directory.GetFileSystemEntries(layout.Updates).Select(Path.GetFileName).Order());
            Assert.Equal("1.0.0", layout.ReadCurrent().Version);
            return;
        }
        // On success the new folder must match the manifest, and a pending transaction from 1.0.0
        // to 2.0.0 must be written. Its token is the one the script received after
        // --startup-token, and only the transaction and lock remain in the updates folder.
        ReleasePackage.VerifyDirectory(layout.VersionDirectory("2.0.0"), manifest);
        var pending = InstallLayout.Read<UpdateTransaction>(layout.TransactionPath);
        Assert.Equal(new UpdateTransaction("1.0.0", "2.0.0", pending.Token), pending);
        Assert.Equal([layout.VersionDirectory("2.0.0"), "--startup-token", pending.Token], run!);
        Assert.Equal(["pending.json", "update.lock"], Directory.GetFileSystemEntries(layout.Updates).Select(Path.GetFileName).Order());
        // The app acknowledges its start; the launcher's next start then keeps it.
        Startup.Acknowledge(layout.VersionDirectory("2.0.0"), ["--startup-token", pending.Token]);
        Assert.Equal(layout.VersionDirectory("2.0.0"), Launch().Run?[0]);
        Assert.Equal("2.0.0", layout.ReadCurrent().Version);
    }
}
