/*
 * Lets FFmpeg read a local file through custom read and seek callbacks instead of its own file
 * protocol. The path is exposed under the custom scheme, and Read and Seek serve the demuxer from
 * one FileStream under a shared lock, so a read never interleaves with a seek.
 */
using System.Runtime.InteropServices;
using Alvilix.ME.Common;
using FFmpeg.AutoGen;

namespace JalneTro.Classes;

public sealed class FileInputStream : IMediaInputStream, IDisposable
{
    private readonly FileStream BackingStream;
    private readonly byte[] ReadBuffer;
    private readonly object ReadLock = new();

    public FileInputStream(string path)
    {
        var fullPath = Path.GetFullPath(path);
        BackingStream = File.OpenRead(fullPath);
        var uri = new Uri(fullPath);
        StreamUri = new Uri(Alvilix.ME.Utilities.ReplaceOrdinal(uri.ToString(), "file://", Scheme));
        CanSeek = true;
        ReadBuffer = new byte[ReadBufferLength];
    }

    public static string Scheme => "customfile://";

    public Uri StreamUri { get; }

    public bool CanSeek { get; }

    public int ReadBufferLength => 16384;

    public InputStreamInitializing? OnInitializing { get; }

    public InputStreamInitialized? OnInitialized { get; }

    public void Dispose()
    {
        BackingStream?.Dispose();
    }

    public unsafe int Read(void* opaque, byte* targetBuffer, int targetBufferLength)
    {
        lock (ReadLock)
        {
            try
            {
                // Reads at most the 16 KiB buffer, so a 32 KiB request gets up to 16384 bytes and
                // a negative length reads nothing.
                var readCount = BackingStream.Read(ReadBuffer, 0, Math.Clamp(targetBufferLength, 0, ReadBuffer.Length));
                if (readCount > 0)
                    Marshal.Copy(ReadBuffer, 0, (IntPtr)targetBuffer, readCount);
                return readCount;
            }
            catch (Exception)
            {
                // Read errors are reported to FFmpeg as end of file.
                return ffmpeg.AVERROR_EOF;
            }
        }
    }

    public unsafe long Seek(void* opaque, long offset, int whence)
    {
        lock (ReadLock)
        {
            try
            {
                // AVSEEK_SIZE asks for the total size rather than a position change.
                return whence == ffmpeg.AVSEEK_SIZE ? BackingStream.Length : BackingStream.Seek(offset, SeekOrigin.Begin);
            }
            catch
            {
                return ffmpeg.AVERROR_EOF;
            }
        }
    }
}
