/*
 * Converts FFmpeg data into .NET and Avalonia forms: timestamps into TimeSpans, dictionaries into
 * managed dictionaries, and packed BGRA memory into a bitmap. A timestamp equal to AV_NOPTS_VALUE,
 * or one with a zero time-base denominator, becomes TimeSpan.MinValue. ConfigureStoryScaler keeps
 * one scaler pointer current across frames. ReadBgraFrameWithSize reads a half-second window
 * around a position and returns the nearest frame as packed BGRA bytes.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using FFmpeg.AutoGen;

namespace Alvilix
{
    /// <summary>FFmpeg timestamps as TimeSpans.</summary>
    public static class TimeUtilities
    {
        /// <summary>A value in AV_TIME_BASE units (microseconds).</summary>
        public static TimeSpan ToTimeSpan(long timestamp) =>
            timestamp == ffmpeg.AV_NOPTS_VALUE ? TimeSpan.MinValue : TimeSpan.FromTicks(timestamp * 10);

        /// <summary>A value in <paramref name="timeBase"/> units.</summary>
        public static TimeSpan ToTimeSpan(long timestamp, AVRational timeBase) =>
            timestamp == ffmpeg.AV_NOPTS_VALUE || timeBase.den == 0 ? TimeSpan.MinValue
                : TimeSpan.FromTicks((long)Math.Round(timestamp * (double)timeBase.num * TimeSpan.TicksPerSecond / timeBase.den));
    }

    public static unsafe class FFDictionary
    {
        /// <summary>Copies an FFmpeg dictionary; null gives an empty one.</summary>
        public static Dictionary<string, string> ToDictionary(AVDictionary* dictionary)
        {
            var result = new Dictionary<string, string>();
            AVDictionaryEntry* entry = null;
            // An empty key with AV_DICT_IGNORE_SUFFIX matches every entry, and passing the
            // previous entry resumes after it, so the loop visits each entry once; a repeated key
            // keeps its last value.
            while (dictionary != null && (entry = ffmpeg.av_dict_get(dictionary, "", entry, ffmpeg.AV_DICT_IGNORE_SUFFIX)) != null)
                result[ME.Utilities.PtrToStringUTF8(entry->key)] = ME.Utilities.PtrToStringUTF8(entry->value);
            return result;
        }
    }
}

namespace Alvilix.ME
{
    public static class Overlay
    {
        /// <summary>Copies a packed BGRA picture (stride width * 4) into a new bitmap.</summary>
        public static unsafe WriteableBitmap ImageFromPtr(IntPtr pixels, int width, int height)
        {
            var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var target = bitmap.Lock();
            var rowBytes = width * 4;
            for (var row = 0; row < height; row++)
                Buffer.MemoryCopy((byte*)pixels + row * rowBytes, (byte*)target.Address + row * target.RowBytes, target.RowBytes, rowBytes);
            return bitmap;
        }
    }

    public static unsafe partial class Utilities
    {
        /// <summary>Points the scaler at the frame's size and format, converting to width x height in the given format.</summary>
        internal static void ConfigureStoryScaler(ref SwsContext* scaler, AVFrame* frame, int width, int height, AVPixelFormat format)
        {
            // sws_getCachedContext returns the same context when nothing changed and otherwise
            // frees it and returns a new one, so the result must be written back through the ref.
            scaler = ffmpeg.sws_getCachedContext(scaler, frame->width, frame->height, (AVPixelFormat)frame->format,
                width, height, format, ffmpeg.SWS_BILINEAR, null, null, null);
            if (scaler == null)
                throw new ApplicationException("sws_getCachedContext failed.");
        }
    }
}

namespace Alvilix.ME.Videos
{
    public static class CxVideoFrameReader
    {
        /// <summary>The source frame nearest <paramref name="position"/>, as packed BGRA at its size.</summary>
        public static (PixelSize Size, byte[] Pixels) ReadBgraFrameWithSize(string path, TimeSpan position)
        {
            var near = TimeSpan.FromMilliseconds(250);
            // The window is clamped at zero: 0.1 s reads 0 to 0.35 s, while 2 s reads 1.75 to 2.25
            // s.
            using var reader = new Utilities.CutFrameReader(path, position < near ? TimeSpan.Zero : position - near, position + near);
            if (!reader.MoveToNearest(position, CancellationToken.None))
                throw new InvalidOperationException("No source frame was available.");
            var size = new PixelSize(reader.Width, reader.Height);
            // Four bytes per pixel, so a 1920 x 1080 frame takes 8,294,400 bytes.
            var pixels = new byte[size.Width * size.Height * 4];
            reader.CopyBgra(pixels, size.Width, size.Height);
            return (size, pixels);
        }
    }
}
