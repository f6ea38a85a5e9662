/*
 * Hands a file or folder path to the operating system's own handler, choosing the command by
 * platform: shell execute on Windows, open on macOS and xdg-open on Linux. Both methods return
 * quietly on blank or missing paths and do nothing on other platforms. They also swallow any error
 * from starting the process, so callers get no feedback on failure.
 */
using System.Diagnostics;
using System.IO;

namespace JalneTro.Helpers
{
    public sealed class FileLauncherService : IFileLauncherService
    {
        /// <inheritdoc />
        public void OpenFile(string? path)
        {
            // Nothing is launched for a path that does not point to an existing file.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            try
            {
                // On Windows, UseShellExecute lets the file's associated program open it. The
                // other branches pass the path as a single argument to the platform opener.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    Process.Start("open", new[] { path });
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                    Process.Start("xdg-open", new[] { path });
            }
            catch
            {
            }
        }

        /// <inheritdoc />
        public void ShowInFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // A relative path is resolved against the current working directory before its parent
            // folder is taken.
            var fullPath = Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            try
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // When the file exists, Explorer opens its folder with the file selected.
                    // Otherwise the folder alone is opened.
                    if (File.Exists(fullPath))
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + fullPath + "\"",
                            UseShellExecute = true
                        });
                    else
                        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // open -R reveals the file in Finder. A missing file falls back to opening its
                    // folder.
                    if (File.Exists(fullPath))
                        Process.Start("open", new[] { "-R", fullPath });
                    else
                        Process.Start("open", new[] { folder });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // Linux has no file-selection step here: the folder is opened whether or not
                    // the file exists.
                    Process.Start("xdg-open", new[] { folder });
                }
            }
            catch
            {
            }
        }
    }
}
