using System.Text.Json;
using JalneTro.Updates;

namespace JalneTro.Classes;

/// <summary>
/// App-local settings left by earlier builds (UserData.Root/AppSettings.json). Only the device id
/// of the old licensing is still read: DeviceIdentity keeps it as the legacy id.
/// </summary>
internal sealed class AppSettings
{
    public string? DeviceId { get; set; }

    public void Load()
    {
        try
        {
            var path = Path.Combine(UserData.Root, "AppSettings.json");
            if (File.Exists(path)) DeviceId = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))?.DeviceId;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            App.Log.Warn($"App settings unavailable: {error.GetType().Name}");
        }
    }
}
