/*
 * Main window that picks the first page. Once the window has loaded, it asks Uninstall whether its
 * registry key exists. If it does, WelcomePage opens with an InstallerContext in Uninstall mode;
 * otherwise it uses Install mode.
 */
using System.Windows;
using System.Windows.Controls;
using JalneTro.Installer.Pages;
using Installer.SharedLib;

namespace JalneTro.Installer.UI;

public partial class Layout : Window
{
    public Layout(NavigationService nav)
    {
        InitializeComponent();

        // Startpunkt
        this.Loaded += (s, e) =>
        {
            Uninstall uninstall = new Uninstall();
            if (uninstall.FindRegKey())
                nav.Navigate(new WelcomePage(nav, new InstallerContext{Mode = InstallMode.Uninstall}));
            else
                nav.Navigate(new WelcomePage(nav, new InstallerContext { Mode = InstallMode.Install }));
        };
    }
}
