using System;
using System.IO;
using System.Runtime.InteropServices;
using Alvilix.ME;
using Alvilix.ME.Common;
using FFmpeg.AutoGen;

namespace JalneTro.Mac
{
    public sealed class FileInputStream : IMediaInputStream
    {
        public static string Scheme => "customfile://";

        private readonly FileStream BackingStream;
        public Uri StreamUri { get; }
        public bool CanSeek { get; }
        public int ReadBufferLength => 16 * 1024;
        public InputStreamInitializing? OnInitializing { get; }
        public InputStreamInitialized? OnInitialized { get; }

        private readonly byte[] ReadBuffer;
        private readonly object ReadLock = new object();

        public FileInputStream(string path)
        {
            var localFilePath = Path.GetFullPath(path);
            BackingStream = File.OpenRead(localFilePath);
            var localFileUri = new Uri(localFilePath);
            StreamUri = new Uri(localFileUri.ToString().ReplaceOrdinal("file://", Scheme));
            CanSeek = true;
            ReadBuffer = new byte[ReadBufferLength];
        }

        public void Dispose()
        {
            // Closes the file; the stream is unusable for reads and seeks afterwards.
            BackingStream?.Dispose();
        }

        public unsafe int Read(void* opaque, byte* targetBuffer, int targetBufferLength)
        {
            lock (ReadLock)
            {
                try
                {
                    // Reads the smaller of the buffer size and the requested length, so a
                    // 32768-byte request gets at most 16384 bytes; 0 is returned at end of file.
                    var bytesRead = BackingStream.Read(ReadBuffer, 0, Math.Min(ReadBuffer.Length, targetBufferLength));
                    
                    if (bytesRead > 0)
                    {
                        Marshal.Copy(ReadBuffer, 0, (IntPtr)targetBuffer, bytesRead);
                    }
                    return bytesRead;
                }
                catch (Exception)
                {
                    // Any read failure is reported to FFmpeg as end of stream.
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
                    // AVSEEK_SIZE — FFmpeg queries the total stream size this way.
                    if (whence == ffmpeg.AVSEEK_SIZE)
                    {
                        return BackingStream.Length;
                    }
                    
                    // Every other whence value is handled as an absolute position from the start,
                    // and the new position is returned.
                    return BackingStream.Seek(offset, SeekOrigin.Begin);
                }
                catch
                {
                    return ffmpeg.AVERROR_EOF;
                }
            }
        }
    }
}
