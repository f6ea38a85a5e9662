namespace JalneTro.Updates;
/// <summary>
/// The per-user data folder. It lies outside the install folder (%LOCALAPPDATA%\Alvilix\JalneTro
/// by default), which uninstall deletes.
/// </summary>
public static class UserData
{
    /// <summary>Names the app keeps in Root; older builds kept them beside the exe or in the working directory.</summary>
    private static readonly string[] Kept = ["Cache", "DeviceId.txt", "GuestTrial.dat", "ClipTitles.json", "insights.json", "vision-pilot.json", "zenvatia-map-cache", "MediaBookmarks"];
    // Create: an absent ~/.local/share would otherwise give "" and a path relative to the install folder.
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Alvilix", "JalneTroData");
    public static string Cache => Path.Combine(Root, "Cache");

    /// <summary>
    /// Moves data left in the old install-relative places into Root. Nothing in Root is
    /// overwritten, and it never throws: it runs before logging is set up.
    /// </summary>
    public static void MigrateLegacy(string appBaseDir, string currentDir)
    {
        foreach (var dir in new[] { appBaseDir, currentDir }.Select(Path.GetFullPath).Distinct())
            foreach (var name in Kept)
                try
                {
                    string source = Path.Combine(dir, name), target = Path.Combine(Root, name);
                    if (Path.GetFullPath(source) == Path.GetFullPath(target) || File.Exists(target) || Directory.Exists(target)) continue;
                    Directory.CreateDirectory(Root);
                    if (File.Exists(source)) File.Move(source, target);
                    else if (Directory.Exists(source)) Directory.Move(source, target);
                }
                catch (Exception) { }
    }
}
