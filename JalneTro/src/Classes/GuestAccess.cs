/*
 * Holds the guest trial record. It is cached after first use and stored as JSON encrypted with
 * DPAPI for the current Windows user. Reads go through State, which loads or creates the record.
 * Observe and Continue update it with the current UTC time and write it back through Save. Outside
 * Windows, both loading and saving throw PlatformNotSupportedException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using JalneTro.Accounts;
using JalneTro.Updates;

namespace JalneTro.Classes;

internal static class GuestAccess
{
    private static GuestTrial? state;

    private static string FilePath => Path.Combine(UserData.Root, "GuestTrial.dat");

    private static GuestTrial State
    {
        get
        {
            if (state is not null) return state;
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Secure trial storage currently targets Windows.");
            Directory.CreateDirectory(UserData.Root);
            try
            {
                // A missing file starts a fresh record; a file that can't be read or decrypted, or
                // holds invalid JSON, falls to the catch below.
                state = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<GuestTrial>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))
                    : new GuestTrial();
                // A JSON null literal deserializes to null and is handled like corrupt data.
                if (state is null) throw new JsonException();
            }
            catch (Exception error) when (error is IOException or CryptographicException or JsonException)
            {
                // The replacement record is cached, so the file is not read again for the rest of
                // the process.
                state = new GuestTrial { Accepted = true, ClockInvalid = true };
                App.Log.Warn($"Guest trial state unavailable: {error.GetType().Name}");
            }
            return state;
        }
    }

    public static bool Accepted => State.Accepted;

    public static int DaysRemaining => State.DaysRemaining(DateTimeOffset.UtcNow);

    public static bool IsTrial => DaysRemaining > 0;

    /// <summary>
    /// Three days left gives "Trial · 3 days remaining"; zero or fewer gives the free label.
    /// </summary>
    public static string Status => IsTrial ? $"Trial · {DaysRemaining} days remaining" : "JalneTro Free";

    public static void Observe()
    {
        State.Observe(DateTimeOffset.UtcNow);
        Save();
    }

    public static void Continue()
    {
        State.Accepted = true;
        State.Observe(DateTimeOffset.UtcNow);
        Save();
    }

    private static void Save()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Secure trial storage currently targets Windows.");
        var temp = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(State), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(temp, data);
        // The move replaces the record in one step, so a crash mid-write can't leave it truncated;
        // a failed move removes the temp file.
        try { File.Move(temp, FilePath, overwrite: true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
