/*
 * Starts the application from its current version directory, forwarding the launcher's arguments,
 * while holding the install lock; any exception is shown in a Windows message box instead of
 * escaping Main.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using JalneTro.Updates;

internal class Program
{
    private static void Main(string[] args)
    {
        try
        {
            InstallLayout layout = new(AppContext.BaseDirectory);
            using InstallLock _ = layout.AcquireLock();
            layout.Recover();
            string version = layout.VersionDirectory(layout.ReadCurrent().Version);
            ProcessStartInfo info = new(Path.Combine(version, "JalneTro.exe"))
            {
                WorkingDirectory = version, UseShellExecute = false,
            };
            foreach (string arg in args)
            {
                // ArgumentList passes each argument separately, so arguments containing spaces
                // need no manual quoting.
                info.ArgumentList.Add(arg);
            }

            if (Process.Start(info) is null)
            {
                throw new IOException("Application could not be started.");
            }
        }
        catch (Exception ex)
        {
            // Type 0x10 is MB_ICONERROR with the default OK button.
            _ = MessageBox(
                nint.Zero,
                "JalneTro could not start. An update may still be running.\n\n" + ex.Message,
                "JalneTro", 0x10);
        }
    }

    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    internal static extern int MessageBox(nint hwnd, string text, string caption, uint type);
}
