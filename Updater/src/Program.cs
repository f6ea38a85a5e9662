using System.Diagnostics;
using JalneTro.Installer;
using JalneTro.Updates;

// Applies the update the app downloaded and verified (updates/ready.json and its package). The app
// (Downloader/Updater.cs, ApplyUpdateAsync) starts it from its version folder with
//   --progress-ready <event> --root <install> --parent <pid> --parent-start <UTC ticks>
// and shuts down once the event is set. The new version is started on trial with --startup-token;
// the launcher's next Recover keeps it only when it has written its health file.
string Arg(string name) => args[Array.IndexOf(args, name) + 1];

// Named events exist on Windows only; elsewhere (or when it is gone) there is nobody to tell.
if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting(Arg("--progress-ready"), out var ready))
    using (ready) ready.Set();
try
{
    // The start time tells the parent apart from a later process given the same id.
    using var parent = Process.GetProcessById(int.Parse(Arg("--parent")));
    if (parent.StartTime.ToUniversalTime().Ticks == long.Parse(Arg("--parent-start"))) parent.WaitForExit();
}
catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { } // it has exited

var layout = new InstallLayout(Arg("--root"));
var token = Guid.NewGuid().ToString("N");
var prepared = SafePath.Child(layout.Updates, "ready.json");
ReleaseManifest manifest;
string package;
using (layout.AcquireLock())
{
    manifest = ReleaseSecurity.Verify(File.ReadAllText(prepared));
    package = SafePath.Child(layout.Updates, manifest.Package);
    ReleasePackage.VerifyArchive(package, manifest);
    var staging = SafePath.Child(layout.Updates, "staging-" + token);
    Directory.CreateDirectory(staging);
    await PayloadExtractor.ExtractAsync(package, staging, new Progress<int>(), CancellationToken.None);
    ReleasePackage.VerifyDirectory(staging, manifest);
    Directory.Move(staging, layout.VersionDirectory(manifest.Version));
    AtomicJson.Write(layout.TransactionPath, new UpdateTransaction(layout.ReadCurrent().Version, manifest.Version, token));
}

// Started directly, not through the launcher, whose Recover would roll back before the health file exists.
var version = layout.VersionDirectory(manifest.Version);
var app = Path.Combine(version, "JalneTro.exe");
// Zip entries are written without their mode; elsewhere than Windows the app must be executable.
if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(app, File.GetUnixFileMode(app) | UnixFileMode.UserExecute);
var info = new ProcessStartInfo(app) { WorkingDirectory = version, UseShellExecute = false };
info.ArgumentList.Add("--startup-token");
info.ArgumentList.Add(token);
Process.Start(info)?.Dispose();
File.Delete(prepared);
File.Delete(package);
