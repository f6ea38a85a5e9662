/*
 * Removes the app's per-user registry data: its settings key and its uninstall entry, whose key
 * name is built from AppId. Both deletes do nothing when the key is absent.
 */
using Microsoft.Win32;

namespace Installer.SharedLib;

public class InstallHelper
{
    public const string AppId = "{6FA30B47-2577-43AD-9095-1861BA25889A}";
    public const string ExeName = "Launcher.exe";

    public static void RemoveAppSettings()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Alvilix\JalneTro", throwOnMissingSubKey: false);
    }

    public static void RemoveUninstallEntry()
    {
        var uninstallKey = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{AppId}";
        Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, throwOnMissingSubKey: false);
    }
}
