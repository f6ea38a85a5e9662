/*
 * Pairs a source time, fixed at creation, with an optional bitmap.
 */
using Avalonia.Media.Imaging;
using ReactiveUI;


namespace JalneTro.ViewModels;

public sealed class ThumbnailViewModel
{
    public required TimeSpan SourceTime { get; init; }
    /// <summary>
    /// May stay null; settable after construction, unlike SourceTime.
    /// </summary>
    public Bitmap? Img { get; set; }
}
