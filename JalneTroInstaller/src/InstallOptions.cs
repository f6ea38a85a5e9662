/*
 * Holds the choices the pages edit and the engine reads: a per-user target folder under local
 * application data, both shortcuts on by default, and the names used for the uninstall entry.
 */
using System;
using System.IO;

namespace JalneTro.Installer
{
    public sealed class InstallOptions
    {
        public string InstallDir { get; set; } =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Alvilix",
                "JalneTro");

        public bool DesktopShortcut { get; set; } = true;
        public bool StartMenuShortcut { get; set; } = true;

        public string DisplayName { get; set; } = "JalneTro";
        public string Publisher { get; set; } = "Alvilix Software Inc.";
        public string Version { get; set; } = "4.0.0";
    }
}
