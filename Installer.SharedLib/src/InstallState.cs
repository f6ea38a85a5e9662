/*
 * Finds the install folder in the per-user registry. The uninstall entry's InstallLocation is
 * preferred, with the settings key's InstallDir as the fallback. Blank values count as absent, and
 * found values are trimmed. IsInstalled only reports whether either lookup succeeds.
 */
using Microsoft.Win32;

namespace Installer.SharedLib;

public static class InstallState
{
    public static bool TryGetInstalledLocation(out string installDir)
    {
        installDir = "";

        // The GUID here matches InstallHelper.AppId, so this reads the entry that
        // RemoveUninstallEntry deletes.
        const string uninstallKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6FA30B47-2577-43AD-9095-1861BA25889A}";
        using (var uninstallKey = Registry.CurrentUser.OpenSubKey(uninstallKeyPath))
        {
            if (uninstallKey?.GetValue("InstallLocation") is string installLocation &&
                !string.IsNullOrWhiteSpace(installLocation))
            {
                installDir = installLocation.Trim();
                return true;
            }
        }

        using var appKey = Registry.CurrentUser.OpenSubKey(@"Software\Alvilix\JalneTro");
        if (appKey?.GetValue("InstallDir") is string storedInstallDir &&
            !string.IsNullOrWhiteSpace(storedInstallDir))
        {
            installDir = storedInstallDir.Trim();
            return true;
        }

        return false;
    }

    public static bool IsInstalled() => TryGetInstalledLocation(out _);
}
