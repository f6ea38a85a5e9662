/*
 * A timeline thumbnail bitmap with its timestamp, held in plain auto-properties.
 */
namespace JalneTro.Models;

using Avalonia.Media.Imaging;

public class TimelineItem : Alvilix.ME.Common.ViewModelBase
{
    public Bitmap? Img { get; set; }
    public double TimeStamp { get; set; }
}
