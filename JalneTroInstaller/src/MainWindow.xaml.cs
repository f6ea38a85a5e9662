/*
 * Hosts the installer's page frame and its custom title bar, and picks the first page from the
 * mode that App passes in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Installer.SharedLib;
using JalneTro.Installer.Pages;

namespace JalneTro.Installer
{
    public partial class MainWindow : Window
    {
        private readonly InstallMode _mode;

        public MainWindow(InstallMode mode, InstallerContext ctx)
        {
            InitializeComponent();
            // The same navigation service and context go to the first page, which passes them on
            // to the pages after it.
            var nav = new NavigationService(RootFrame);
            if (mode == InstallMode.Uninstall)
            {
                nav.Navigate(new UninstallConfirmPage(nav, ctx));
            }
            else
            {
                nav.Navigate(new WelcomePage(nav, ctx));
            }
        }

        /// <summary>
        /// A double click toggles maximize. A single press starts a window drag, which DragMove
        /// needs the left button held down for.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaxRestore();
            }
            else
            {
                DragMove();
            }
        }
        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaxRestore_Click(object sender, RoutedEventArgs e) => ToggleMaxRestore();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Switches between maximized and normal, and is shared by the title bar and its button.
        /// </summary>
        private void ToggleMaxRestore()
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }
} 
