// Stands in for the NuGet package MsBox.Avalonia (not served here). JalneTro uses only its Icon
// enum, as the second argument of its own CxMessageBox.Show; these are the values it passes.
namespace MsBox.Avalonia.Enums
{
    public enum Icon
    {
        None,
        Error,
        Warning,
        Forbidden,
        Info,
    }
}
