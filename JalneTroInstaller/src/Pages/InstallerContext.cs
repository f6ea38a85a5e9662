/*
 * Carries one InstallOptions instance that every page shares and hands to the engine.
 */
namespace JalneTro.Installer.Pages
{
    public sealed class InstallerContext
    {
        public InstallOptions Options { get; } = new InstallOptions();
    }
}
