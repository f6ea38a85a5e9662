/*
 * Feeds decoded audio blocks from the media engine into a playback output in small stereo chunks,
 * resampled by the playback speed so the audio follows a supplied clock position. Callers poll
 * Update repeatedly, and every entry point holds the same lock. Update flushes the output when
 * playback halts and re-seeds whenever speed, gain ranges or drift change too much. It then queues
 * up to three chunks and starts the output once data is in it. Device errors drop the output and
 * block retries for a second. Fill walks the blocks, and CopyBlock interpolates frames and applies
 * gain and balance.
 */
using System;
using System.Runtime.InteropServices;
using Alvilix.ME.Common;
using Alvilix.ME.Container;
using Alvilix.ME.Engine;

namespace Alvilix.ME.Rendering
{
    internal sealed class ClockedAudioPlayback : IDisposable
    {
        internal const int BufferCount = 3;
        internal const int BufferFrames = 480;
        private const int Channels = 2;
        private readonly object gate = new();
        /// <summary>
        /// Interleaved scratch buffer of 960 shorts, reused for every chunk while the gate is held.
        /// </summary>
        private readonly short[] stereo = new short[BufferFrames * Channels];
        private readonly MediaEngine media;
        private readonly Func<IAudioPlaybackOutput> createOutput;
        private readonly Action<string> logWarning;
        private IAudioPlaybackOutput? output;
        /// <summary>
        /// Compared by reference in Update, so a new array with equal contents still forces a
        /// reset.
        /// </summary>
        private AudioPlaybackRange[]? queuedRanges;
        private bool disposed;
        private bool started;
        private bool reportedFailure;
        /// <summary>
        /// Environment.TickCount64 value in milliseconds; Update does nothing until it has passed.
        /// </summary>
        private long retryAfter;
        /// <summary>
        /// Fractional read position in source samples, at Constants.AudioSampleRate per second;
        /// advanced by rate for each output frame.
        /// </summary>
        private double nextSourceSample;
        private double rate = 1;
        public ClockedAudioPlayback(MediaEngine media, Func<IAudioPlaybackOutput> createOutput,
            Action<string> logWarning)
        {
            this.media = media;
            this.createOutput = createOutput;
            this.logWarning = logWarning;
        }
        internal void Prepare()
        {
            lock (gate)
                if (!disposed && output == null)
                    TryPrepareOutput();
        }
        internal void Update(TimeSpan position)
        {
            lock (gate)
            {
                if (disposed)
                    return;
                var state = media.State;
                // While paused, stopped, buffering or with commands pending, already queued audio
                // is flushed so stale buffers do not keep sounding.
                if (!state.IsPlaying || !media.Timing.GetIsRunning(MediaType.Audio) ||
                    media.Commands.HasPendingCommands || media.IsSyncBuffering)
                {
                    if (started)
                        ResetQueue();
                    return;
                }
                if (Environment.TickCount64 < retryAfter ||
                    !media.Blocks.TryGetValue(MediaType.Audio, out var blocks) || blocks.Count == 0)
                    return;
                var speed = state.SpeedRatio;
                var ranges = state.AudioPlaybackRanges;
                var clock = ToSample(position);
                // Drift window: the cursor may lag the clock by up to 45 ms or lead it by 90 ms
                // times the speed, never less than 90 ms. At speed 2 the lead limit is 180 ms.
                if (started && (rate != speed || queuedRanges != ranges ||
                    nextSourceSample < clock - Constants.AudioSampleRate * .045 ||
                    nextSourceSample > clock + Constants.AudioSampleRate * .09 * Math.Max(1, speed)))
                    ResetQueue();
                try
                {
                    // The output is created lazily here; a failure sets the one-second backoff and
                    // leaves the output null.
                    if (output == null && !TryPrepareOutput())
                        return;
                    if (!started)
                    {
                        // A fresh start seeds the cursor from the engine's audio timing position,
                        // not from the position argument.
                        nextSourceSample = ToSample(media.Timing.GetPosition(MediaType.Audio));
                        queuedRanges = ranges;
                    }
                    rate = speed;
                    output!.SetVolume(state.IsMuted ? 0 : state.Volume);
                    var wroteAudio = false;
                    // The loop ends early once the output has no space, Fill produces nothing or
                    // Enqueue refuses the chunk.
                    for (var i = 0; i < BufferCount && output.HasSpace; i++)
                    {
                        var count = Fill(blocks, stereo.AsSpan(), ref nextSourceSample, rate, ranges,
                            state.ClipVolume, state.Balance);
                        if (count == 0 || !output.Enqueue(stereo.AsSpan(0, count)))
                            break;
                        wroteAudio = true;
                    }
                    // The output starts only after data has been queued. Clearing reportedFailure
                    // lets the next device error be logged again.
                    if (!started && wroteAudio)
                    {
                        output.Start();
                        started = true;
                        reportedFailure = false;
                    }
                }
                catch (Exception error) when (IsDeviceError(error))
                {
                    HandleDeviceError(error);
                }
            }
        }
        internal void Reset()
        {
            lock (gate)
            {
                ResetQueue();
                // Clearing the backoff lets the next Update reopen a device at once.
                retryAfter = 0;
            }
        }
        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                DisposeOutput();
            }
        }
        /// <summary>
        /// A failed flush, or no output at all, disposes the output so the next Update builds a new
        /// one. Clearing started makes Update re-seed the cursor.
        /// </summary>
        private void ResetQueue()
        {
            if (!started)
                return;
            try
            {
                if (output?.TryFlush() != true)
                    DisposeOutput();
            }
            catch (Exception error) when (IsDeviceError(error))
            {
                HandleDeviceError(error);
            }
            started = false;
        }
        private void DisposeOutput()
        {
            output?.Dispose();
            output = null;
            started = false;
        }
        private bool TryPrepareOutput()
        {
            try
            {
                output = createOutput();
                return true;
            }
            catch (Exception error) when (IsDeviceError(error))
            {
                HandleDeviceError(error);
                return false;
            }
        }
        private void HandleDeviceError(Exception error)
        {
            DisposeOutput();
            retryAfter = Environment.TickCount64 + 1000;
            if (reportedFailure)
                return;
            logWarning(error.GetBaseException().Message);
            reportedFailure = true;
        }
        /// <summary>
        /// Only these two exception types count as device failures; any other exception propagates
        /// out of Update.
        /// </summary>
        private static bool IsDeviceError(Exception error) => error is InvalidOperationException or
            ExternalException;
        /// <summary>
        /// Returns the number of shorts written, which is always even. It stops at the end of the
        /// buffered range, at a missing or locked block, or when a copy yields nothing.
        /// </summary>
        private static unsafe int Fill(MediaBlockBuffer blocks, Span<short> target, ref double cursor,
            double rate, AudioPlaybackRange[]? ranges, double fallbackGain, double balance)
        {
            if (!double.IsFinite(rate) || rate <= 0)
                return 0;
            var count = 0;
            while (count < target.Length)
            {
                if (cursor >= ToSample(blocks.RangeEndTime))
                    break;
                var block = blocks[ToTime(cursor).Ticks] as AudioBlock;
                if (block == null || !block.TryAcquireReaderLock(out var gate))
                    break;
                using (gate)
                {
                    var blockStart = ToSample(block.StartTime);
                    var blockEnd = blockStart + block.SamplesPerChannel;
                    // The lookup returned a block that does not cover the cursor, so one silent
                    // frame is written and the cursor still advances.
                    if (cursor < blockStart || cursor >= blockEnd)
                    {
                        target[count++] = 0;
                        target[count++] = 0;
                        cursor += rate;
                        continue;
                    }
                    // The buffer length is halved to get a count of 16-bit values, so it is read
                    // as a byte length.
                    var copied = CopyBlock(new ReadOnlySpan<short>((void*)block.Buffer,
                        block.SamplesBufferLength / 2), target[count..], blockStart, ref cursor, rate,
                        ranges, fallbackGain, balance);
                    // Breaking on zero stops the loop from spinning when the cursor cannot
                    // advance.
                    if (copied == 0)
                        break;
                    count += copied;
                }
            }
            return count;
        }
        internal static int CopyBlock(ReadOnlySpan<short> source, Span<short> target, double start,
            ref double cursor, double rate, AudioPlaybackRange[]? ranges, double fallbackGain,
            double balance)
        {
            var samples = source.Length / Channels;
            var count = 0;
            // The loop needs room for both channels of a frame.
            while (count + 1 < target.Length && cursor >= start && cursor < start + samples)
            {
                var position = cursor - start;
                var index = (int)position;
                var left = index * Channels;
                // The next frame is clamped to the block's last frame, so the final frame
                // interpolates with itself rather than reading past the span.
                var right = Math.Min(index + 1, samples - 1) * Channels;
                // Example: cursor = start + 10.25 gives index 10, left 20, right 22, fraction
                // 0.25, so the output is s10 + 0.25 × (s11 − s10).
                var fraction = position - index;
                var gain = GainAt(ToTime(cursor), ranges, fallbackGain);
                // A positive balance attenuates only the left channel and a negative one only the
                // right. A balance of 0.5 gives the left channel gain × 0.5 and the right the full
                // gain.
                target[count++] = Scale(source[left], source[right], fraction,
                    gain * (1 - Math.Max(0, balance)));
                target[count++] = Scale(source[left + 1], source[right + 1], fraction,
                    gain * (1 + Math.Min(0, balance)));
                cursor += rate;
            }
            return count;
        }
        /// <summary>
        /// Rounding and clamping make gains above 1 saturate at the short limits instead of
        /// wrapping.
        /// </summary>
        private static short Scale(short sample, short next, double fraction, double gain) =>
            (short)Math.Clamp(Math.Round((sample + (next - sample) * fraction) * gain), short.MinValue,
                short.MaxValue);
        /// <summary>
        /// The first range containing the time wins, with the start inclusive and the end
        /// exclusive. Times outside every range are silent, and null or empty ranges use the
        /// fallback gain.
        /// </summary>
        private static double GainAt(TimeSpan time, AudioPlaybackRange[]? ranges, double fallbackGain)
        {
            if (ranges == null || ranges.Length == 0)
                return fallbackGain;
            foreach (var range in ranges)
                if (time >= range.Start && time < range.End)
                    return range.Gain;
            return 0;
        }
        /// <summary>
        /// Ticks become a fractional sample index; ToTime rounds back to the nearest tick.
        /// </summary>
        private static double ToSample(TimeSpan time) =>
            time.Ticks * (double)Constants.AudioSampleRate / TimeSpan.TicksPerSecond;
        private static TimeSpan ToTime(double sample) =>
            TimeSpan.FromTicks((long)Math.Round(sample * TimeSpan.TicksPerSecond / Constants.AudioSampleRate));
    }
}
