using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using JalneTro.Updates;

// Takes the installer lock so a version is never started while an update is
// running, then runs the coordinator's current version.
internal class Program
{
    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    internal static extern int MessageBox(nint hwnd, string text, string caption, uint type);

    private static void Main(string[] args)
    {
        try
        {
            var root = new InstallLayout(AppContext.BaseDirectory);
            Process child;
            using (root.AcquireLock()) // released as soon as the child is launched
            {
                // Recovery runs before the current version is read, so the version started is the
                // one left after recovery.
                root.Recover();
                var version = root.VersionDirectory(root.ReadCurrent().Version);

                var startInfo = new ProcessStartInfo(Path.Combine(version, "JalneTro.exe"))
                {
                    WorkingDirectory = version,
                    UseShellExecute = false,
                };
                // ArgumentList quotes correctly.
                foreach (var arg in args)
                    startInfo.ArgumentList.Add(arg);

                child = Process.Start(startInfo)
                    ?? throw new IOException("Application could not be started.");
            }

            // Surface the failure instead of vanishing silently.
            using (child)
            {
                // If the app is still running after five seconds, no box appears and the launcher
                // exits while the app keeps running. X8 prints negative codes as their 32-bit
                // pattern, e.g. -1 as FFFFFFFF.
                if (child.WaitForExit(5000) && child.ExitCode != 0)
                {
                    Show(
                        $"JalneTro closed during startup (exit code 0x{child.ExitCode:X8}). If it keeps happening, contact JalneTro support with this code.",
                        "JalneTro could not start");
                }
            }
        }
        catch (Exception ex)
        {
            Show(
                "JalneTro could not start. An update may still be running.\n\n" + ex.Message,
                "JalneTro");
        }
    }

    // user32 exists only on Windows; elsewhere the message goes to standard error. 0x10 is
    // MB_ICONERROR; a zero handle gives the box no owner window.
    private static void Show(string text, string caption)
    {
        if (OperatingSystem.IsWindows()) MessageBox(nint.Zero, text, caption, 0x10);
        else Console.Error.WriteLine(caption + ": " + text);
    }
}
