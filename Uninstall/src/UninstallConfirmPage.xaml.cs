/*
 * Shows where the uninstall will remove files, with shortcut removal checked by default;
 * confirming replaces this page in the shared frame with a progress page carrying that choice,
 * while cancel closes the window.
 */
using Installer.SharedLib;
using System.Windows;
using System.Windows.Controls;

namespace Uninstall;

public partial class UninstallConfirmPage : Page
{
	private readonly NavigationService _nav;
	private readonly UninstallConfirmVm _vm;
	public UninstallConfirmPage(NavigationService nav)
	{
		InitializeComponent();
		_nav = nav;

		_vm = new UninstallConfirmVm
		{
			InstallInfoText = $"JalneTro will be removed from:\n{App.InstallDir}",
			RemoveShortcuts = true
		};

		DataContext = _vm;
	}

	private void Uninstall_Click(object sender, RoutedEventArgs e)
	{
		_nav.Navigate(new ProgressPage(_nav, _vm.RemoveShortcuts));
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		Window.GetWindow(this)?.Close();
	}
}
