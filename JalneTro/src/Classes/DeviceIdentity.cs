/*
 * Keeps one stable device id per user, stored in a file under the user data folder and, on
 * Windows, mirrored in a per-user registry value. Resolve picks the id and rewrites both copies,
 * and GetOrCreate supplies the registry read and write delegates.
 */
using JalneTro.Updates;

namespace JalneTro.Classes;

internal static class DeviceIdentity
{
    private static readonly object Gate = new();
    private const string RegistryPath = @"Software\Alvilix\JalneTroIdentity";

    public static string GetOrCreate(string? legacyId)
    {
        return Resolve(
            Path.Combine(UserData.Root, "DeviceId.txt"),
            legacyId,
            ReadBackup,
            id =>
            {
                if (!OperatingSystem.IsWindows()) return;
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue("DeviceId", id);
            });
    }

    private static string? ReadBackup()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
        return key?.GetValue("DeviceId") as string;
    }

    internal static string Resolve(string path, string? legacyId, Func<string?> readBackup, Action<string> writeBackup)
    {
        lock (Gate)
        {
            var current = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            var backup = readBackup();
            // Priority is file, registry backup, legacy id, then a new GUID. Only 32-hex-digit "N"
            // GUIDs count, so a dashed GUID is skipped.
            var deviceId = IsDeviceId(current) ? current! : IsDeviceId(backup) ? backup! : IsDeviceId(legacyId) ? legacyId! : Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Rewritten only when the file is missing, invalid or different; writing a temp file
            // and moving it means a partly written id never replaces the file.
            if (current != deviceId)
            {
                var temp = $"{path}.{Guid.NewGuid():N}.tmp";
                try { File.WriteAllText(temp, deviceId); File.Move(temp, path, overwrite: true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            // Written every time, so a lost registry value is restored from the file.
            writeBackup(deviceId);
            return deviceId;
        }
    }

    internal static bool IsDeviceId(string? value) => Guid.TryParseExact(value, "N", out _);
}
