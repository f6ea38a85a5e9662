/*
 * Hosts the uninstall pages in a frame driven by one NavigationService, which each page receives
 * to move forward; the title bar handlers drag, minimize, maximize and close the window.
 */
using Installer.SharedLib;
using System.Windows;
using System.Windows.Input;

namespace Uninstall;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();

		var nav = new NavigationService(RootFrame);
		nav.Navigate(new UninstallConfirmPage(nav));
	}



	private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Two clicks toggle maximize; a single press drags, since DragMove needs the button held.
		if (e.ClickCount == 2)
		{
			ToggleMaxRestore();
		}
		else
		{
			DragMove();
		}
	}

	private void Minimize_Click(object sender, RoutedEventArgs e)
	{
		WindowState = WindowState.Minimized;
	}

	private void MaxRestore_Click(object sender, RoutedEventArgs e)
	{
		ToggleMaxRestore();
	}

	private void Close_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void ToggleMaxRestore()
	{
		WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
	}
}
