using System.ComponentModel;
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;

namespace Alvilix.ME.Common
{
    public enum MediaPlaybackState
    {
        Manual = 0,
        Play = 1,
        Close = 2,
        Pause = 3,
        Stop = 4,
        Playing = Play,
        Paused = Pause,
    }

    public enum MediaType
    {
        None = -1,
        Video = 0,
        Audio = 1,
    }

    /// <summary>
    /// What the engine reports about playback at one moment.
    /// </summary>
    public interface IMediaEngineState
    {
        bool IsOpen { get; }
        bool IsPlaying { get; }
        TimeSpan Position { get; }
        double SpeedRatio { get; }
        MediaPlaybackState MediaState { get; }
    }

    /// <summary>
    /// Carries the input format context of an opened container.
    /// </summary>
    public unsafe class InputFormatEventArgs : EventArgs
    {
        internal InputFormatEventArgs(AVFormatContext* context) => InputContext = context;

        public AVFormatContext* InputContext { get; }
    }

    public sealed class HardwareDeviceInfo
    {
        internal HardwareDeviceInfo(AVHWDeviceType deviceType)
        {
            DeviceType = deviceType;
            DeviceTypeName = ffmpeg.av_hwdevice_get_type_name(deviceType);
        }

        public AVHWDeviceType DeviceType { get; }
        public string DeviceTypeName { get; }
        public override string ToString() => DeviceTypeName;
    }

    public sealed class StreamInfo
    {
        public int StreamIndex { get; internal set; }
        public AVMediaType CodecType { get; internal set; }
        public string CodecTypeName { get; internal set; }
        public string CodecName { get; internal set; }
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }
        public AVPixelFormat PixelFormat { get; internal set; }
        public double FPS { get; internal set; }
        public TimeSpan Duration { get; internal set; }
        public IReadOnlyList<HardwareDeviceInfo> HardwareDevices { get; internal set; } = Array.Empty<HardwareDeviceInfo>();
    }

    public sealed class MediaInfo
    {
        public TimeSpan StartTime { get; internal set; }
        public TimeSpan Duration { get; internal set; }
        public long BitRate { get; internal set; }
        public IReadOnlyDictionary<string, string> Metadata { get; internal set; }
        public IReadOnlyDictionary<int, StreamInfo> Streams { get; internal set; }
    }

    /// <summary>
    /// Options a <see cref="MediaElement.MediaOpening"/> handler may change before decoding starts.
    /// </summary>
    public sealed class MediaOptions
    {
        public bool IsAudioDisabled { get; set; }
        public bool IsVideoDisabled { get; set; }
        public bool IsSubtitleDisabled { get; set; } = true;
        /// <summary>The hardware device to decode video with; null decodes in software unless candidates are given.</summary>
        public HardwareDeviceInfo VideoHardwareDevice { get; set; }
        /// <summary>Devices tried in order; the open fails when none of them can decode.</summary>
        public IReadOnlyList<HardwareDeviceInfo> VideoHardwareCandidates { get; set; } = Array.Empty<HardwareDeviceInfo>();
        /// <summary>An FFmpeg filter chain applied to each decoded picture before it is shown.</summary>
        public string VideoFilter { get; set; }
    }

    public sealed class MediaOpeningEventArgs : EventArgs
    {
        internal MediaOpeningEventArgs(MediaOptions options, MediaInfo info)
        {
            Options = options;
            Info = info;
        }

        public MediaOptions Options { get; }
        public MediaInfo Info { get; }
    }

    public sealed class MediaOpenedEventArgs : EventArgs
    {
        internal MediaOpenedEventArgs(MediaInfo info) => Info = info;

        public MediaInfo Info { get; }
    }

    public sealed class MediaFailedEventArgs : EventArgs
    {
        internal MediaFailedEventArgs(Exception errorException) => ErrorException = errorException;

        public Exception ErrorException { get; }
    }

    public class MediaContainerException : Exception
    {
        public MediaContainerException(string message) : base(message) { }
    }

    /// <summary>Settings for opening a container, handed to <see cref="InputStreamInitializing"/>.</summary>
    public sealed class ContainerConfiguration
    {
    }

    public unsafe delegate void InputStreamInitializing(AVInputFormat* inputFormat, ContainerConfiguration configuration);

    public unsafe delegate void InputStreamInitialized(AVInputFormat* inputFormat, AVFormatContext* inputContext);

    /// <summary>
    /// A custom input FFmpeg reads through callbacks instead of a URL.
    /// </summary>
    public unsafe interface IMediaInputStream : IDisposable
    {
        Uri StreamUri { get; }
        bool CanSeek { get; }
        int ReadBufferLength { get; }
        InputStreamInitializing OnInitializing { get; }
        InputStreamInitialized OnInitialized { get; }
        int Read(void* opaque, byte* targetBuffer, int targetBufferLength);
        long Seek(void* opaque, long offset, int whence);
    }

    /// <summary>
    /// A stretch of source time whose audio plays at <paramref name="Gain"/>.
    /// </summary>
    public readonly record struct AudioPlaybackRange(TimeSpan Start, TimeSpan End, double Gain);

    /// <summary>
    /// A picture in memory: a BGRA buffer with its stride and size.
    /// </summary>
    public sealed class BitmapDataBuffer
    {
        internal BitmapDataBuffer(IntPtr scan0, int stride, int bytesPerPixel, int pixelWidth, int pixelHeight, double dpiX, double dpiY)
        {
            Scan0 = scan0;
            Stride = stride;
            BytesPerPixel = bytesPerPixel;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            DpiX = dpiX;
            DpiY = dpiY;
        }

        public IntPtr Scan0 { get; }
        public int Stride { get; }
        public int BytesPerPixel { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public double DpiX { get; }
        public double DpiY { get; }
    }

    public sealed record DirectSoundDeviceInfo(Guid DeviceId, string Name, string ModuleName, bool IsDefault);

    public sealed record LegacyAudioDeviceInfo(int DeviceId, string Name, bool IsDefault);

    public enum VideoRendererImageType
    {
        WriteableBitmap,
        InteropBitmap,
    }

    /// <summary>
    /// Base of bindable view models: raises <see cref="PropertyChanged"/> for changed values.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        public void NotifyPropertyChanged(params string[] propertyNames)
        {
            foreach (var name in propertyNames)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null) =>
            NotifyPropertyChanged(new[] { propertyName });
    }
}
