/*
 * At startup, moves the working directory to the executable's folder and records the detected
 * install location for the pages.
 */
using Installer.SharedLib;
using System;
using System.IO;
using System.Windows;

namespace Uninstall;

public partial class App : System.Windows.Application
{
	/// <summary>
	/// Stays null when no install location is found.
	/// </summary>
	public static string InstallDir { get; private set; } = null!;
	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		Directory.SetCurrentDirectory(AppContext.BaseDirectory);
		if (InstallState.TryGetInstalledLocation(out var installPath))
			InstallDir = installPath;
	}
}
