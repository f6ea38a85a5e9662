/*
 * Runs one install or uninstall and shows its progress through a view model. On first load it
 * hooks the window's Closing event and starts the engine. Until the run ends, closing the window
 * is refused and Cancel is the only way out. Each outcome (success, cancel or failure) ends by
 * enabling Close and disabling Cancel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Installer.SharedLib;

namespace JalneTro.Installer.Pages
{
    
    public partial class ProgressPage : Page
    {
        private readonly NavigationService _nav;
        private readonly InstallerContext _ctx;
        private readonly InstallMode _mode;
        private readonly ProgressVm _vm = new();
        private readonly CancellationTokenSource _cts = new();
        private InstallEngine? _engine;
        /// <summary>
        /// Set only after a successful install; Launch does nothing without it.
        /// </summary>
        private bool isInstalled;
        private bool started;

        public ProgressPage(NavigationService nav, InstallerContext ctx, InstallMode mode)
        {
            InitializeComponent();
            _nav = nav;
            _ctx = ctx;
            _mode = mode;
            DataContext = _vm;

            _vm.Title = _mode == InstallMode.Install ? "Installing..." : "Uninstalling...";
            _vm.Status = "Starting...";
            _vm.Progress = 0;
            _vm.CanClose = false;
            _vm.CanCancel = true;

            Loaded += async (_, __) =>
            {
                // Loaded can fire again if the page re-enters the visual tree, so this guard keeps
                // the run to a single start.
                if (started) return;
                started = true;
                var owner = Window.GetWindow(this);
                if (owner != null) owner.Closing += Owner_Closing;

                await RunAsync();
            };
        }

        private async Task RunAsync()
        {
            // Created on the UI thread, so reports are delivered there. Reports that arrive after
            // the run has finished are dropped, so they can't overwrite the final state. An
            // uninstall disables Cancel from 10% onward.
            var p = new Progress<int>(p =>
            {
                if (_vm.CanClose) return;
                if (_mode == InstallMode.Uninstall)
                    if (p >= 10)
                        _vm.CanCancel = false;
                _vm.Progress = p;
                _vm.Status = $"{p}%";
            });
            try
            {
                _engine = new InstallEngine(_ctx.Options);
                if (_mode == InstallMode.Install)
                {
                    _vm.Details = "Installing to:\n" + _ctx.Options.InstallDir;

                    await _engine.InstallAsync(p, _cts.Token);
                    _vm.Title = "Installation completed.";
                    isInstalled = true;
                    _vm.InstallationSucceeded = true;
                    LaunchButton.Focus();
                }
                else
                {
                    _vm.Details = "Removing from:\n" + _ctx.Options.InstallDir;

                    await _engine.UninstallAsync(p, _cts.Token);
                    _vm.Title = "Uninstall completed.";
                }
                // Forces 100% in case the last report was lower or had not yet been delivered.
                _vm.Progress = 100;
                _vm.Status = "Done.";
                _vm.CanClose = true;
                _vm.CanCancel = false;
            }
            catch (OperationCanceledException)
            {
                // This page does no rollback; it only reports the cancel and enables Close.
                _vm.Status = _mode == InstallMode.Install
                    ? "Installation canceled."
                    : "Uninstall canceled.";
                _vm.CanClose = true;
                _vm.CanCancel = false;
            }
            catch (Exception ex)
            {
                _vm.Status = "Failed.";
                // The full exception text, stack trace included, goes into the details area.
                _vm.Details = ex.ToString();
                _vm.CanClose = true;
                _vm.CanCancel = false;
            }
        }
        /// <summary>
        /// Cancel only signals the token; the engine stops at its next cancellation check.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { _vm.CanCancel = false; _vm.Status = "Canceling..."; _cts.Cancel(); }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            owner?.Close();
        }
        private void Owner_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // While the run is in progress, the window close is refused and the status line
            // explains why.
            if (!_vm.CanClose) { e.Cancel = true; _vm.Status = "Please wait for this step to finish, or choose Cancel."; }
        }
        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            if (!isInstalled || _engine == null)
                return;
            // If starting the app throws, the window stays open and a message points to the Start
            // menu instead.
            try
            {
                if (_vm.LaunchOnClose)
                    _engine.StartInstalledApp();
                var owner = Window.GetWindow(this);
                owner?.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"JalneTro is installed, but could not be opened. You can launch it from the Start menu.\n\n{ex.Message}", "JalneTro is installed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
