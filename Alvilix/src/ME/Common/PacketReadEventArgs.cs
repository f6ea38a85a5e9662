using FFmpeg.AutoGen;

namespace Alvilix.ME.Common;

/// <summary>
/// Provides the bytes data for the <see cref="MediaElement.PacketRead" /> event.
/// </summary>
public sealed class PacketReadEventArgs : InputFormatEventArgs
{
    /// <summary>
    /// Stores the pointer itself, so the packet is shared with the caller, not copied.
    /// </summary>
    internal unsafe PacketReadEventArgs(AVPacket* packet, AVFormatContext* context) : base(context)
    {
        Packet = packet;
    }

    /// <summary>
    /// The raw packet contents as read by the demuxer.
    /// </summary>
    public unsafe AVPacket* Packet { get; }
}
