/*
 * Does the install and uninstall work behind the progress page. Installing extracts and verifies
 * the embedded payload, checks that the launcher landed in the install folder, adds the chosen
 * shortcuts, writes the per-user settings and uninstall registry entries, then removes leftover
 * backups and the staging folder. Progress goes to 1, up to 80 during extraction, then 85, then
 * 100. Uninstalling hands the folder and both shortcut flags to UninstallOperations on a worker
 * thread. The launcher path is kept only after a full install, so the app can be started
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Installer.SharedLib;

namespace JalneTro.Installer
{
    public sealed class InstallEngine
    {
        /// <summary>
        /// Stays null until InstallAsync reaches its end, so StartInstalledApp does nothing after a
        /// failed or canceled install.
        /// </summary>
        private string? _installedExe;
        private readonly InstallOptions _opt;

        public InstallEngine(InstallOptions opt) => _opt = opt;

        public async Task InstallAsync(IProgress<int> progress, CancellationToken ct)
        {
            progress.Report(1);

            // The returned path is the staging folder, which the cleanup below needs again.
            var source = await PayloadExtractor.ExtractPayloadZipAsync(_opt.InstallDir, progress, ct);

            var installedExe = Path.Combine(_opt.InstallDir, "Launcher.exe");
            if (!File.Exists(installedExe))
                throw new FileNotFoundException($"Installed exe not found: {installedExe}");

            if (_opt.DesktopShortcut)
                ShortcutHelper.CreateDesktopShortcut("JalneTro", installedExe);

            if (_opt.StartMenuShortcut)
                ShortcutHelper.CreateStartMenuShortcut("Alvilix", "JalneTro", installedExe);

            progress.Report(85);

            // Both writes come after extraction, because the uninstall entry reads the version
            // that the extractor has just marked current.
            WriteAppSettings();
            WriteUninstallEntry();

            // Only IO and permission errors are logged and ignored here. Any other exception still
            // fails the install, after the files and registry entries are already in place.
            try { InstallerStaging.DeleteSuccessfulBackups(_opt.InstallDir); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Trace.TraceWarning($"Installer backup cleanup failed: {error.Message}"); }
            try { InstallerStaging.DeleteSuccessfulStaging(new JalneTro.Updates.InstallLayout(_opt.InstallDir).Updates, source); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Trace.TraceWarning($"Installer staging cleanup failed: {error.Message}"); }

            progress.Report(100);
            _installedExe = installedExe;
        }

        public Task UninstallAsync(IProgress<int> progress, CancellationToken ct)
        {
            // If ct is already canceled, the task ends canceled without calling Remove; otherwise
            // Remove receives ct itself.
            return Task.Run(() =>
            {
                UninstallOperations.Remove(_opt.InstallDir, progress, ct, _opt.DesktopShortcut, _opt.StartMenuShortcut);
            }, ct);
        }

        public void StartInstalledApp()
        {
            if (!string.IsNullOrEmpty(_installedExe))
            {
                var exePath = _installedExe;
                var workingDirectory = Path.GetDirectoryName(exePath);
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = true
                });
            }
        }


        private void WriteAppSettings()
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Alvilix\JalneTro");
            // A null key makes the settings write a silent no-op, unlike the uninstall entry,
            // which throws.
            if (key is null)
                return;
            key.SetValue("InstallDir", _opt.InstallDir);
        }

        private void WriteUninstallEntry()
        {
            // A fixed product code under the current user's hive, so a reinstall overwrites the
            // same Programs and Features entry.
            const string uninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6FA30B47-2577-43AD-9095-1861BA25889A}";

            using var key = Registry.CurrentUser.CreateSubKey(uninstallKeyPath);
            if (key == null)
                throw new InvalidOperationException("Failed to create uninstall key.");

            key.SetValue("DisplayName", _opt.DisplayName);
            key.SetValue("Publisher", _opt.Publisher);
            // The shown version comes from the installed layout's current record, not from
            // InstallOptions.Version.
            key.SetValue("DisplayVersion", new JalneTro.Updates.InstallLayout(_opt.InstallDir).ReadCurrent().Version);
            key.SetValue("DisplayIcon", $@"{_opt.InstallDir}\logo.ico");
            key.SetValue("InstallLocation", _opt.InstallDir);
            key.SetValue("UninstallString", $"\"{_opt.InstallDir}\\Uninstall.exe\"");
            // Setting these to 1 hides the Modify and Repair actions and leaves only Uninstall.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        private static async Task CopyDirectoryAsync(string sourceDir, string targetDir, IProgress<int> progress, CancellationToken ct)
        {
            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            var total = Math.Max(1, files.Length);

            for (var i = 0; i < files.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                if (file.EndsWith(".pdb") || file.EndsWith(".rtf"))
                    continue;

                var relative = Path.GetRelativePath(sourceDir, file);
                var target = Path.Combine(targetDir, relative);
                var targetFolder = Path.GetDirectoryName(target);
                if (!Directory.Exists(targetFolder))
                    Directory.CreateDirectory(targetFolder!);

                await using var inStream = File.OpenRead(file);
                await using var outStream = File.Create(target);
                await inStream.CopyToAsync(outStream, ct);
                progress.Report((int)((i + 1) * 80d / total));
            }
        }
    }
}
