namespace JalneTro.Classes;

/// <summary>
/// How this copy of the app was distributed. A Mac App Store build runs inside the App Sandbox,
/// which gives every sandboxed process its container id in the environment.
/// </summary>
public static class DesktopDistribution
{
    public static bool IsMacAppStore { get; } = OperatingSystem.IsMacOS()
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));
}
