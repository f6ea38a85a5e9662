/*
 * Keeps guest trial state in a file encrypted with Windows DPAPI for the current user, loaded
 * lazily on first use and cached in a static field. Every status property reads through State,
 * which loads or creates the record; Observe and Continue update it with the current UTC time and
 * then save it. Loading and saving throw PlatformNotSupportedException on other platforms.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalneTro.Classes;

internal static class GuestAccess
{
    private static Accounts.GuestTrial? state;
    private static string FilePath => Path.Combine(Updates.UserData.Root, "GuestTrial.dat");

    private static Accounts.GuestTrial State
    {
        get
        {
            if (state is not null) return state;
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Secure trial storage currently targets Windows.");

            Directory.CreateDirectory(Updates.UserData.Root);
            try
            {
                state = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Accounts.GuestTrial>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))
                    : new Accounts.GuestTrial();
                // Deserializing a JSON null returns null, which is treated like malformed content.
                if (state is null) throw new JsonException();
            }
            catch (Exception error) when (error is IOException or CryptographicException or JsonException)
            {
                // An unreadable, undecryptable or malformed file yields a state marked accepted
                // with ClockInvalid set; it is cached and written over the file on the next save.
                state = new Accounts.GuestTrial { Accepted = true, ClockInvalid = true };
                App.Log.Warn("Guest trial state unavailable: " + error.GetType().Name);
            }
            return state;
        }
    }

    public static bool Accepted => State.Accepted;
    public static int DaysRemaining => State.DaysRemaining(DateTimeOffset.UtcNow);
    public static bool IsTrial => DaysRemaining > 0;
    public static string Status => IsTrial ? $"Trial · {DaysRemaining} days remaining" : "JalneTro Free";

    public static void Observe() { State.Observe(DateTimeOffset.UtcNow); Save(); }
    public static void Continue() { State.Accepted = true; State.Observe(DateTimeOffset.UtcNow); Save(); }

    private static void Save()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Secure trial storage currently targets Windows.");
        // A unique temporary name is used so the encrypted bytes are fully written before the move
        // replaces the existing file.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var protectedState = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(State), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(temporary, protectedState);
        try { File.Move(temporary, FilePath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
