/*
 * Keeps the latest video frame and its time, and exposes a change-notifying bitmap derived from
 * them through an optional processor; RefreshVideoFrame can be called alone to reapply a changed
 * processor.
 */
using ReactiveUI;

using System;

using global::Avalonia.Media.Imaging;

namespace Alvilix.ME;
public class MediaElementViewModel: ReactiveObject
{
    private WriteableBitmap? bitmap;
    internal Func<WriteableBitmap, TimeSpan, WriteableBitmap>? FrameProcessor { get; set; }
    private WriteableBitmap? rawFrame;
    private TimeSpan rawFrameTime;

    internal void SetVideoFrame(WriteableBitmap frame, TimeSpan time)
    {
        rawFrame = frame;
        rawFrameTime = time;
        RefreshVideoFrame();
    }
    internal void RefreshVideoFrame()
    {
        
        // A missing processor or a null result from it shows the raw frame unchanged.
        BitmapImage = rawFrame is not null ? FrameProcessor?.Invoke(rawFrame, rawFrameTime) ?? rawFrame : null;
        
    }
    public WriteableBitmap? BitmapImage { get => bitmap; set => this.RaiseAndSetIfChanged(ref bitmap, value); }
}
