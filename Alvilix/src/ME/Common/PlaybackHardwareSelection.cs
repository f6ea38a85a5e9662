/*
 * Narrows FFmpeg's compatible decode devices to a per-platform preference list, returning at most
 * one device per preferred name, in preference order.
 */
namespace Alvilix.ME.Common;

/// <summary>
/// Chooses decode acceleration devices from FFmpeg's full candidate list.
/// </summary>
public static class PlaybackHardwareSelection
{
    public static IReadOnlyList<HardwareDeviceInfo> GetCandidates(IEnumerable<HardwareDeviceInfo> compatibleDevices)
    {
        string platform = OperatingSystem.IsWindows() ? "windows" :
            OperatingSystem.IsMacOS() ? "macos" :
            OperatingSystem.IsLinux() ? "linux" : "unknown";
        // A null device list is treated as empty and yields no candidates.
        return OrderCandidates(compatibleDevices ?? Array.Empty<HardwareDeviceInfo>(),
            device => device.DeviceTypeName, platform);
    }

    internal static IReadOnlyList<T> OrderCandidates<T>(IEnumerable<T> devices,
        Func<T, string> deviceName, string platform)
    {
        string[] preferred = platform switch {
            "windows" => ["d3d11va", "dxva2", "cuda"],
            "macos" => ["videotoolbox"],
            "linux" => ["vaapi", "cuda", "vdpau"],
            _ => []
        };
        T[] available = devices.ToArray();
        // Example: on Linux, devices cuda, vaapi, cuda yield vaapi, then the first cuda; unlisted
        // names are dropped, and matching is case-sensitive.
        return preferred.SelectMany(name => available.Where(device =>
            string.Equals(deviceName(device), name, StringComparison.Ordinal)).Take(1)).ToArray();
    }
}
