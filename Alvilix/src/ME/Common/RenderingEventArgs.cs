/*
 * Event data for a rendered block carrying the engine state, stream, timing and presentation
 * timestamp, with a sealed video variant that adds the bitmap, picture number, SmtpeTimeCode
 * string and FFmpeg picture type.
 */
using FFmpeg.AutoGen;

namespace Alvilix.ME.Common;

public abstract class RenderingEventArgs : EventArgs
{
    /// <summary>
    /// Values are stored as passed, with no checks; pts stays the raw long and is not converted to
    /// a TimeSpan.
    /// </summary>
    protected RenderingEventArgs(IMediaEngineState engineState, StreamInfo stream, TimeSpan startTime, TimeSpan duration, TimeSpan clock, long pts)
    {
        EngineState = engineState;
        StartTime = startTime;
        Duration = duration;
        Clock = clock;
        Stream = stream;
        PresentationTime = pts;
    }

    public IMediaEngineState EngineState { get; }
    public StreamInfo Stream { get; }
    public TimeSpan Clock { get; }
    public TimeSpan StartTime { get; }
    public TimeSpan Duration { get; }
    public long PresentationTime { get; }

}

public sealed class RenderingVideoEventArgs : RenderingEventArgs
{
    /// <summary>
    /// Internal, so only the engine's own assembly creates these; the shared timing arguments pass
    /// straight through to the base.
    /// </summary>
    internal RenderingVideoEventArgs(
        BitmapDataBuffer bitmap,
        string smtpeTimeCode,
        long pictureNumber,
        AVPictureType pictureType,
        IMediaEngineState engineState,
        StreamInfo stream,
        TimeSpan startTime,
        TimeSpan duration,
        TimeSpan clock,
        long pts) : base(engineState, stream, startTime, duration, clock, pts)
    {
        PictureNumber = pictureNumber;
        Bitmap = bitmap;
        SmtpeTimeCode = smtpeTimeCode;
        PictureType = pictureType;
    }

    public BitmapDataBuffer Bitmap { get; }
    public long PictureNumber { get; }
    public string SmtpeTimeCode { get; }
    public AVPictureType PictureType { get; }
}
