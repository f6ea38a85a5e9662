/*
 * Performs the uninstall. It validates the target folder and refuses to proceed while the app runs
 * from it. It then deletes everything except three files, and after that removes the launcher, the
 * shortcuts and the registry data. Progress is reported at 10, 80 and 100. If any file stays
 * locked it throws before touching shortcuts or the registry, so the uninstall entry remains for a
 * retry. Cancellation is checked once, before any deletion.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Installer.SharedLib;

public static class UninstallOperations
{
    public static void Remove(
        string directory,
        IProgress<int> progress,
        CancellationToken cancellationToken,
        bool removeDesktopShortcut = true,
        bool removeStartMenuShortcut = true)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("The JalneTro installation could not be located.");

        var normalizedDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        // The guards refuse a missing folder, a drive root such as C:\, a reparse point and any
        // folder without Uninstall.exe, so nothing is removed from an unexpected location.
        if (!Directory.Exists(normalizedDirectory) ||
            string.Equals(normalizedDirectory, Path.GetPathRoot(normalizedDirectory)?.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase) ||
            (File.GetAttributes(normalizedDirectory) & FileAttributes.ReparsePoint) != 0 ||
            !File.Exists(Path.Combine(normalizedDirectory, "Uninstall.exe")))
        {
            throw new InvalidOperationException(
                "The JalneTro installation folder is missing or invalid. No files have been removed.");
        }

        // Only a JalneTro process running from this folder blocks removal; copies elsewhere are
        // ignored.
        foreach (var process in Process.GetProcessesByName("JalneTro"))
        {
            using (process)
            {
                try
                {
                    // The trailing separator stops a sibling folder that shares the prefix from
                    // matching; reading MainModule can throw Win32Exception for processes this one
                    // cannot inspect, and that case is treated as blocking.
                    if (process.MainModule?.FileName?.StartsWith(
                        normalizedDirectory + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) == true)
                    {
                        throw new InvalidOperationException(
                            "JalneTro is still open. Close JalneTro and run the uninstaller again.");
                    }
                }
                catch (Win32Exception)
                {
                    throw new InvalidOperationException("Close any running JalneTro windows before uninstalling.");
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress.Report(10);

        // These survive the bulk delete: Launcher.exe is deleted separately afterwards, while
        // Uninstall.exe and AppSettings.xml stay, so the folder itself remains.
        var keep = new List<string>
        {
            "AppSettings.xml",
            "Launcher.exe",
            "Uninstall.exe"
        };

        var locked = Cleaner.DeleteAllExcept(normalizedDirectory, keep);
        if (locked.Count > 0)
        {
            throw new IOException(
                "Some JalneTro files are still in use or could not be removed. Close JalneTro and try again. The uninstall entry has been kept so you can retry.");
        }

        File.Delete(Path.Combine(normalizedDirectory, "Launcher.exe"));

        progress.Report(80);

        // The confirm page's "Remove shortcuts" choice.
        if (removeDesktopShortcut) ShortcutHelper.DeleteDesktopShortcut("JalneTro");
        if (removeStartMenuShortcut) ShortcutHelper.DeleteStartMenuShortcut("Alvilix", "JalneTro");

        InstallHelper.RemoveAppSettings();
        InstallHelper.RemoveUninstallEntry();

        progress.Report(100);
    }
}
