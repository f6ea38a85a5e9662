/*
 * Asks whether to uninstall, shows the target folder, and passes one shortcut choice on to the
 * progress page.
 */
using System.Windows;
using Installer.SharedLib;

namespace JalneTro.Installer.Pages
{
    public partial class UninstallConfirmPage
    {
        private readonly NavigationService _nav;
        private readonly InstallerContext _ctx;
        private readonly UninstallConfirmVm _vm;

        public UninstallConfirmPage(NavigationService nav, InstallerContext ctx)
        {
            InitializeComponent();
            _nav = nav;
            _ctx = ctx;


            // Shortcut removal starts out checked.
            _vm = new UninstallConfirmVm
            {
                InstallInfoText = $"JalneTro will be removed from:\n{_ctx.Options.InstallDir}",
                RemoveShortcuts = true
            };
            DataContext = _vm;
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            // One checkbox sets both flags. In uninstall mode, the engine passes them to
            // UninstallOperations.Remove as the shortcut choices.
            _ctx.Options.DesktopShortcut = _vm.RemoveShortcuts;
            _ctx.Options.StartMenuShortcut = _vm.RemoveShortcuts;
            _nav.Navigate(new ProgressPage(_nav, _ctx, InstallMode.Uninstall));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing here ends the installer without touching the installation.
            var win = Window.GetWindow(this);
            win?.Close();
        }
    }
}
