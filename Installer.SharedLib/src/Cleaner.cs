/*
 * Deletes everything under a root folder except a set of kept relative paths, and returns the
 * files it could not delete. Keep paths are resolved to full paths and must stay inside the root.
 * Files go first, so directories can then be removed only once they are empty, deepest first. A
 * kept entry shields everything beneath it, and any directory that still holds something stays.
 */
using System.IO;

namespace Installer.SharedLib
{
    public static class Cleaner
    {
        public static IReadOnlyList<string> DeleteAllExcept(string rootDir, IEnumerable<string> keepRelativePaths)
        {
            rootDir = Path.GetFullPath(rootDir);

            var locked = new List<string>();
            // Skipping reparse points means symlinks and junctions are not followed, so deletion
            // stays inside this tree; with IgnoreInaccessible false, an access error during
            // enumeration propagates to the caller.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = false
            };

            // Normalize keep paths
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rel in keepRelativePaths)
            {
                var full = Path.GetFullPath(Path.Combine(rootDir, rel));
                // Example: with root C:\App, rel "..\x" resolves to C:\x, fails both tests and
                // throws; the appended separator stops C:\AppData from passing as inside C:\App,
                // and a keep of "." equals the root and so keeps everything.
                if (!full.StartsWith(rootDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(full, rootDir, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Keep path escapes root: {rel}");

                keep.Add(full);
            }

            bool IsKept(string path)
            {
                path = Path.GetFullPath(path);
                // A kept directory protects all of its descendants, e.g. keeping C:\App\data also
                // keeps C:\App\data\a.txt; every path is checked against the whole keep set.
                return keep.Any(k => string.Equals(path, k, StringComparison.OrdinalIgnoreCase)
                                     || path.StartsWith(k.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }

            // Delete files first
            foreach (var file in Directory.EnumerateFiles(rootDir, "*", options))
            {
                if (IsKept(file)) continue;

                if (!TryDeleteFile(file))
                    locked.Add(file);
            }

            // Then directories (deepest first)
            foreach (var dir in Directory.EnumerateDirectories(rootDir, "*", options).OrderByDescending(d => d.Length))
            {
                if (IsKept(dir)) continue;
                // Directories that still hold kept or locked files are left alone, and any failure
                // here is ignored.
                TryDeleteDirectoryIfEmpty(dir);
            }

            // Only files are reported; directories that could not be removed are not listed.
            return locked;
        }

        private static bool TryDeleteFile(string file)
        {
            try
            {
                var attrs = File.GetAttributes(file);
                // The read-only flag is cleared first because File.Delete fails on read-only
                // files.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);

                File.Delete(file);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // IO and access failures mark the file as locked, while any other exception
                // propagates.
                return false;
            }
        }

        private static void TryDeleteDirectoryIfEmpty(string dir)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir, recursive: false);
            }
            catch
            { }
        }
    }
}
