namespace JalneTro.Accounts;

// Read by the desktop app from its embedded resource "JalneTro.AccountConfiguration" (JSON).
public sealed class DesktopAccountOptions
{
    public string ApiUrl { get; set; } = "https://studio.example";
}

// Thrown by sign-in when the account already has its maximum number of devices; the message is shown to the user.
public sealed class DeviceLimitException(string message) : Exception(message);
