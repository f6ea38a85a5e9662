/*
 * Runs the removal on a worker thread and reflects its progress in a bound view model. The run
 * starts once on load and, until it ends, the window refuses to close; success, cancellation or
 * any other error each end by enabling Close with a fitting message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Installer.SharedLib;

namespace Uninstall;

public partial class ProgressPage : Page
{
	private readonly NavigationService _nav;
	private readonly ProgressVm _vm = new();
	private readonly CancellationTokenSource _cts = new();
	/// <summary>
	/// Loaded can fire again if the page re-enters the visual tree; this flag keeps the removal
	/// from starting twice.
	/// </summary>
	private bool started;
	private readonly bool _removeShortcuts;
	public ProgressPage(NavigationService nav, bool removeShortcuts)
	{
		_removeShortcuts = removeShortcuts;
		InitializeComponent();
		_nav = nav;
		DataContext = _vm;
		_vm.Title = "Uninstalling...";
		_vm.Status = "Starting...";
		_vm.Progress = 0;
		_vm.CanClose = false;
		_vm.CanCancel = true;
		Loaded += async (_, __) =>
		{
			if (started)
				return;
			started = true;
			var window = Window.GetWindow(this);
			if (window != null)
			{
				window.Closing += (_, args) => args.Cancel = !_vm.CanClose;   // 禁用关闭按钮
			}
			await RunAsync();
		};
	}

	private async Task RunAsync()
	{
		var progress = new Progress<int>(p =>
		{
			if (_vm.CanClose) return; // 回滚时不再改ui
			// Cancel is withdrawn from 10 percent on, so a report of 9 still allows it and 10 does
			// not.
			if (p >= 10) _vm.CanCancel = false;

			_vm.Progress = p;
			_vm.Status = $"{p}%";
		});

		// Cancellation is caught inside; any other exception reaches the outer handler, which
		// shows its message.
		try
		{
			var progress2 = new Progress<int>(p =>
			{
				_vm.Progress = p;
				_vm.Status = $"{p}%";
			});

			try
			{
				_vm.Details = "Removing from:\n" + App.InstallDir;
				await UninstallAsync(progress, _cts.Token, App.InstallDir);
				_vm.Title = "Uninstall completed.";
				_vm.Progress = 100;
				_vm.Status = "JalneTro has been removed. You can close this window.";
				_vm.Details = "Your projects, preferences and device identity have been kept for a future reinstall.";
				_vm.CanClose = true;
				_vm.CanCancel = false;
			}
			catch (OperationCanceledException)
			{
				_vm.Status = "Uninstall canceled.";
				_vm.CanClose = true;
				_vm.CanCancel = false;
			}
		}
		catch (Exception ex)
		{
			_vm.Title = "Uninstall needs your attention";
			_vm.Status = "JalneTro could not be fully removed.";
			_vm.Details = ex.Message;
			_vm.CanClose = true;
			_vm.CanCancel = false;
		}
	}

	private Task UninstallAsync(IProgress<int> progress, CancellationToken ct, string installDir)
	{
		// The Progress objects were created on the UI thread, so reports from this worker are
		// posted back there.
		return Task.Run(() =>
		{
			UninstallOperations.Remove(installDir, progress, ct, _removeShortcuts, _removeShortcuts);
		}, ct);
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		_vm.CanCancel = false;
		_vm.Status = "Canceling...";
		_cts.Cancel();
	}

	private void Close_Click(object sender, RoutedEventArgs e)
	{

		Window.GetWindow(this)?.Close();
	}

}
