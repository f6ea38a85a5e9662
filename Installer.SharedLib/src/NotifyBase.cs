/*
 * Base for view models that raise PropertyChanged; Set skips unchanged values and takes the
 * property name from the calling setter through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Installer.SharedLib;

public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
