using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Installer.SharedLib;

/// <summary>
/// Per-user desktop and Start-menu shortcuts (.lnk), written through the Windows shell's ShellLink
/// object; deleting is a plain file delete. A folder the system does not have is skipped.
/// </summary>
public static class ShortcutHelper
{
    public static void CreateDesktopShortcut(string name, string targetPath) =>
        Create(Link(Environment.SpecialFolder.DesktopDirectory, name), targetPath);

    public static void CreateStartMenuShortcut(string folder, string name, string targetPath) =>
        Create(Link(Environment.SpecialFolder.Programs, folder, name), targetPath);

    public static void DeleteDesktopShortcut(string name) =>
        Delete(Link(Environment.SpecialFolder.DesktopDirectory, name));

    public static void DeleteStartMenuShortcut(string folder, string name)
    {
        var path = Link(Environment.SpecialFolder.Programs, folder, name);
        Delete(path);
        // The Start-menu folder is ours, so it goes once it is empty.
        var dir = Path.GetDirectoryName(path);
        if (dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
    }

    private static string? Link(Environment.SpecialFolder root, params string[] parts)
    {
        var rootPath = Environment.GetFolderPath(root);
        if (rootPath.Length == 0) return null;
        parts[^1] += ".lnk";
        return Path.Combine([rootPath, .. parts]);
    }

    private static void Delete(string? path)
    {
        if (path != null && File.Exists(path)) File.Delete(path);
    }

    private static void Create(string? path, string targetPath)
    {
        if (path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var dir = Path.GetDirectoryName(Path.GetFullPath(targetPath))!;
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(targetPath);
            link.SetWorkingDirectory(dir);
            // The install root holds logo.ico beside Launcher.exe.
            link.SetIconLocation(Path.Combine(dir, "logo.ico"), 0);
            ((IPersistFile)link).Save(path, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    // Slots in vtable order; only the setters are called.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath(IntPtr file, int cch, IntPtr findData, uint flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription(IntPtr name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(IntPtr args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation(IntPtr iconPath, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pathRel, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
