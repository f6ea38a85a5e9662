/*
 * Starts the installer with the executable's folder as the working directory. It seeds one shared
 * context with any recorded install location, then opens the main window in a mode chosen from the
 * arguments and the install state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Installer.SharedLib;
using JalneTro.Installer.Pages;

namespace JalneTro.Installer
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            var ctx = new InstallerContext();

            if (InstallState.TryGetInstalledLocation(out var installedLocation))
            {
                ctx.Options.InstallDir = installedLocation;
            }

            // The || binds tighter than ?:, so either /uninstall or an existing installation
            // selects uninstall mode.
            var mode = e.Args.Any(a =>
                a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) || InstallState.IsInstalled()
                ? InstallMode.Uninstall
                : InstallMode.Install;
            var mainWindow = new MainWindow(mode, ctx);
            mainWindow.Show();
        }
    }
} 
