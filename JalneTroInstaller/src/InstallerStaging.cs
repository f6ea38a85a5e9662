/*
 * Removes what a finished install leaves behind: the .bak copies made when root files were
 * replaced, and the per-run staging folder under the updates directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using JalneTro.Updates;

namespace JalneTro.Installer;

internal static class InstallerStaging
{
    internal static void DeleteSuccessfulBackups(string installationDirectory)
    {
        var layout = new InstallLayout(installationDirectory);
        // If reading the current record throws, cleanup stops before any backup is deleted. A
        // transaction file that is present likewise keeps every backup.
        _ = layout.ReadCurrent();
        if (File.Exists(layout.TransactionPath)) return;
        foreach (var relative in new[] { "current.json", "Launcher.exe", "Uninstall.exe", "logo.ico" })
        {
            var path = SafePath.Child(layout.Root, relative);
            var backup = SafePath.Child(layout.Root, relative + ".bak");
            // A backup is deleted only when its original exists, so a root file is never left
            // without either copy.
            if (File.Exists(path) && File.Exists(backup))
                File.Delete(backup);
        }
    }

    internal static void DeleteSuccessfulStaging(string updatesDirectory, string stagingDirectory)
    {
        var updatesFullPath = Path.GetFullPath(updatesDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var fullPath = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var directory = Path.GetFileName(fullPath);
        // The folder must sit directly under the updates directory and be named installer- plus 32
        // lowercase hex digits, the form PayloadExtractor generates.
        if (!string.Equals(Path.GetDirectoryName(fullPath), updatesFullPath, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(directory, "^installer-[a-f0-9]{32}$"))
            throw new InvalidDataException("Refusing to clean a path outside this installer's staging directory.");
        var destination = SafePath.Child(updatesFullPath, directory);
        if (!Directory.Exists(destination)) return;
        var directories = new Stack<string>();
        directories.Push(destination);
        // Every nested entry goes through SafePath.Child before the recursive delete, so any entry
        // it rejects aborts the cleanup before anything is removed.
        while (directories.Count > 0)
            foreach (var child in Directory.EnumerateFileSystemEntries(directories.Pop()))
            {
                var relative = Path.GetRelativePath(updatesFullPath, child).Replace('\\', '/');
                _ = SafePath.Child(updatesFullPath, relative);
                if (Directory.Exists(child)) directories.Push(child);
            }
        Directory.Delete(destination, true);
    }
}
