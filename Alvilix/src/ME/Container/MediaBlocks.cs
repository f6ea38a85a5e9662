using System.Runtime.InteropServices;
using Alvilix.ME.Common;
using FFmpeg.AutoGen;

namespace Alvilix.ME.Container
{
    /// <summary>
    /// A decoded frame still in FFmpeg's format, waiting to be converted into a <see cref="MediaBlock"/>.
    /// </summary>
    public sealed unsafe class MediaFrame : IDisposable
    {
        private AVFrame* frame;

        internal MediaFrame(AVFrame* frame, MediaType mediaType, TimeSpan startTime, TimeSpan duration)
        {
            this.frame = frame;
            MediaType = mediaType;
            StartTime = startTime;
            Duration = duration;
        }

        internal AVFrame* Pointer => frame;
        public MediaType MediaType { get; }
        public TimeSpan StartTime { get; }
        public TimeSpan Duration { get; }
        public TimeSpan EndTime => StartTime + Duration;

        public void Dispose()
        {
            fixed (AVFrame** pointer = &frame)
                ffmpeg.av_frame_free(pointer);
        }
    }

    /// <summary>
    /// A converted frame held in unmanaged memory. Blocks are reused: a reader lock keeps the buffer
    /// from being overwritten while it is read.
    /// </summary>
    public abstract class MediaBlock : IDisposable
    {
        private readonly ReaderWriterLockSlim bufferLock = new(LockRecursionPolicy.SupportsRecursion);
        private IntPtr buffer;

        protected MediaBlock(MediaType mediaType) => MediaType = mediaType;

        public MediaType MediaType { get; }
        public TimeSpan StartTime { get; internal set; }
        public TimeSpan Duration { get; internal set; }
        public TimeSpan EndTime => StartTime + Duration;
        public IntPtr Buffer => buffer;
        public int BufferLength { get; private set; }
        public bool IsDisposed { get; private set; }

        public bool TryAcquireReaderLock(out IDisposable readerLock)
        {
            readerLock = null;
            if (IsDisposed || !bufferLock.TryEnterReadLock(100))
                return false;
            if (IsDisposed)
            {
                bufferLock.ExitReadLock();
                return false;
            }
            readerLock = new Releaser(bufferLock.ExitReadLock);
            return true;
        }

        internal IDisposable AcquireWriterLock()
        {
            bufferLock.EnterWriteLock();
            return new Releaser(bufferLock.ExitWriteLock);
        }

        /// <summary>Grows the buffer to at least <paramref name="length"/> bytes. Call under the writer lock.</summary>
        internal void EnsureBuffer(int length)
        {
            if (length <= BufferLength)
                return;
            if (buffer != IntPtr.Zero)
                Marshal.FreeHGlobal(buffer);
            buffer = Marshal.AllocHGlobal(length);
            BufferLength = length;
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            using (AcquireWriterLock())
            {
                IsDisposed = true;
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
                BufferLength = 0;
            }
        }

        private sealed class Releaser(Action release) : IDisposable
        {
            private Action release = release;

            public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
        }
    }

    /// <summary>A BGRA picture.</summary>
    public sealed class VideoBlock : MediaBlock
    {
        internal VideoBlock() : base(MediaType.Video) { }

        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }
        internal int PictureBufferStride { get; set; }
    }

    /// <summary>Interleaved 16-bit stereo samples at <see cref="Constants.AudioSampleRate"/>.</summary>
    public sealed class AudioBlock : MediaBlock
    {
        internal AudioBlock() : base(MediaType.Audio) { }

        public int SamplesPerChannel { get; internal set; }
        /// <summary>The length in bytes of the samples in <see cref="MediaBlock.Buffer"/>.</summary>
        public int SamplesBufferLength { get; internal set; }
    }

    /// <summary>
    /// A fixed number of blocks of one media type, kept in time order. Adding to a full buffer reuses
    /// the oldest block.
    /// </summary>
    public sealed class MediaBlockBuffer : IDisposable
    {
        private readonly object sync = new();
        private readonly List<MediaBlock> blocks = new();

        public MediaBlockBuffer(int capacity, MediaType mediaType)
        {
            Capacity = Math.Max(1, capacity);
            MediaType = mediaType;
        }

        public int Capacity { get; }
        public MediaType MediaType { get; }
        public int Count { get { lock (sync) return blocks.Count; } }
        public bool IsFull => Count >= Capacity;
        public TimeSpan RangeStartTime { get { lock (sync) return blocks.Count == 0 ? TimeSpan.Zero : blocks[0].StartTime; } }
        public TimeSpan RangeEndTime { get { lock (sync) return blocks.Count == 0 ? TimeSpan.Zero : blocks[^1].EndTime; } }

        public MediaBlock this[int index] { get { lock (sync) return blocks[index]; } }

        /// <summary>
        /// The block playing at <paramref name="ticks"/>: the one covering it, else the last one that
        /// starts before it, else the first block; null when empty.
        /// </summary>
        public MediaBlock this[long ticks]
        {
            get
            {
                lock (sync)
                {
                    var index = IndexOf(ticks);
                    return index < 0 ? null : blocks[index];
                }
            }
        }

        public MediaBlock this[TimeSpan time] => this[time.Ticks];

        private int IndexOf(long ticks)
        {
            if (blocks.Count == 0)
                return -1;
            int low = 0, high = blocks.Count - 1, found = 0;
            while (low <= high)
            {
                var middle = (low + high) / 2;
                if (blocks[middle].StartTime.Ticks <= ticks)
                {
                    found = middle;
                    low = middle + 1;
                }
                else
                    high = middle - 1;
            }
            return found;
        }

        /// <summary>
        /// Converts the frame into a block (reusing the oldest when full) and releases the frame.
        /// </summary>
        internal MediaBlock Add(MediaFrame frame, MediaContainer container)
        {
            try
            {
                MediaBlock block;
                lock (sync)
                {
                    if (blocks.Count >= Capacity)
                    {
                        block = blocks[0];
                        blocks.RemoveAt(0);
                    }
                    else
                        block = frame.MediaType == MediaType.Video ? new VideoBlock() : new AudioBlock();
                }
                bool converted;
                using (block.AcquireWriterLock())
                    converted = container.Convert(frame, block);
                if (!converted)
                {
                    block.Dispose();
                    return null;
                }
                lock (sync)
                {
                    var index = blocks.Count;
                    while (index > 0 && blocks[index - 1].StartTime > block.StartTime)
                        index--;
                    // A block with the same start replaces the old one, so re-decoded frames don't pile up.
                    if (index > 0 && blocks[index - 1].StartTime == block.StartTime)
                    {
                        blocks[index - 1].Dispose();
                        blocks[index - 1] = block;
                    }
                    else
                        blocks.Insert(index, block);
                }
                return block;
            }
            finally
            {
                frame.Dispose();
            }
        }

        /// <summary>Moves the blocks of <paramref name="other"/> into this buffer, swapping contents.</summary>
        internal void Swap(MediaBlockBuffer other)
        {
            lock (sync) lock (other.sync)
            {
                var mine = blocks.ToArray();
                blocks.Clear();
                blocks.AddRange(other.blocks);
                other.blocks.Clear();
                other.blocks.AddRange(mine);
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                foreach (var block in blocks)
                    block.Dispose();
                blocks.Clear();
            }
        }

        public void Dispose() => Clear();
    }
}
