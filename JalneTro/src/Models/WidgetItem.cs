/*
 * Describes a widget by name, type, preview bitmap and property collection; the setters raise no
 * change notification themselves.
 */
namespace JalneTro.Models;

using Avalonia.Media.Imaging;
using System.Collections.ObjectModel;

public class WidgetItem : Alvilix.ME.Common.ViewModelBase
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public Bitmap? Preview { get; set; }
    public ObservableCollection<Property>? Props { get; set; }
}
