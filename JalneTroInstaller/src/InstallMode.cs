/*
 * Two modes that decide whether the installer installs or uninstalls.
 */
namespace JalneTro.Installer;

public enum InstallMode
{
    Install,
    Uninstall
}
