/*
 * Checks that media chapters share stream parameters before they are joined, and provides
 * timestamp and error helpers over FFmpeg. ValidateInputs reads a list of stream signatures for
 * each path. It compares each list, position by position, with the first file's list and throws on
 * the first mismatch. Rebase maps a packet timestamp from its input time base onto the output
 * timeline, shifting it by the segment's start and a running offset.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace JalneTro.Helpers;

internal static unsafe partial class MediaConcatenator
{
    /// <summary>
    /// Rounds to the nearest value with halves away from zero. PASS_MINMAX passes INT64_MIN and
    /// INT64_MAX through unchanged, so AV_NOPTS_VALUE survives rescaling.
    /// </summary>
    private const AVRounding TimestampRounding = AVRounding.AV_ROUND_NEAR_INF | AVRounding.AV_ROUND_PASS_MINMAX;

    /// <summary>
    /// Value identity of a single stream, covering media type, codec, format, profile, level, frame
    /// size, audio rate, channels and layout, and codec extradata.
    /// </summary>
    private sealed class MediaStreamSignature(
        AVMediaType type,
        AVCodecID codec,
        int format,
        int profile,
        int level,
        int width,
        int height,
        int sampleRate,
        int channels,
        ulong channelLayout,
        byte[] extraData) : IEquatable<MediaStreamSignature>
    {
        private readonly AVMediaType _type = type;
        private readonly AVCodecID _codec = codec;
        private readonly int _format = format;
        private readonly int _profile = profile;
        private readonly int _level = level;
        private readonly int _width = width;
        private readonly int _height = height;
        private readonly int _sampleRate = sampleRate;
        private readonly int _channels = channels;
        private readonly ulong _channelLayout = channelLayout;
        private readonly byte[] _extraData = extraData;

        /// <summary>
        /// The extradata bytes are compared by content, so the same codec with different parameter
        /// sets still counts as a mismatch.
        /// </summary>
        public bool Equals(MediaStreamSignature? other) =>
            other is not null &&
            _type == other._type &&
            _codec == other._codec &&
            _format == other._format &&
            _profile == other._profile &&
            _level == other._level &&
            _width == other._width &&
            _height == other._height &&
            _sampleRate == other._sampleRate &&
            _channels == other._channels &&
            _channelLayout == other._channelLayout &&
            _extraData.AsSpan().SequenceEqual(other._extraData);

        public override bool Equals(object? obj) => Equals(obj as MediaStreamSignature);
        /// <summary>
        /// Channels, layout and extradata are left out of the hash, which stays consistent with
        /// Equals because equal objects still get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_type, _codec, _format, _profile, _level, _width, _height, _sampleRate);
    }

    /// <summary>
    /// Cancellation is checked before each file is read, and the first file sets the reference. If
    /// the first file has video plus audio and the second has video only, the counts 2 and 1 differ
    /// and the second file is named in the error.
    /// </summary>
    public static void ValidateInputs(IReadOnlyList<string> inputPaths, CancellationToken cancellationToken)
    {
        if (inputPaths is null || inputPaths.Count < 2)
        {
            throw new ArgumentException("At least two media chapters are required.", nameof(inputPaths));
        }

        IReadOnlyList<MediaStreamSignature>? reference = null;
        foreach (string path in inputPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<MediaStreamSignature> actual = ReadStreamSignatures(path);
            if (reference is null)
            {
                reference = actual;
                continue;
            }

            // Streams are paired by index, so the same streams in a different order also fail.
            if (reference.Count != actual.Count ||
                reference.Where((signature, index) => !signature.Equals(actual[index])).Any())
            {
                throw Incompatible(path);
            }
        }
    }

    /// <summary>
    /// Unknown timestamps pass through untouched. segmentStart is subtracted after rescaling, so it
    /// must already be in the output time base. For example, 90000 in 1/90000 becomes 1000 in
    /// 1/1000; with segmentStart 500 and offset 10000 the result is 10500.
    /// </summary>
    private static long Rebase(long timestamp, AVRational inputTimeBase, AVRational outputTimeBase, long segmentStart, long offset) =>
        timestamp == AV_NOPTS_VALUE
            ? timestamp
            : av_rescale_q_rnd(timestamp, inputTimeBase, outputTimeBase, TimestampRounding)
              - (segmentStart == AV_NOPTS_VALUE ? 0 : segmentStart)
              + offset;

    /// <summary>
    /// Only video and audio streams count as supported.
    /// </summary>
    private static bool IsSupported(AVMediaType type) =>
        type is AVMediaType.AVMEDIA_TYPE_VIDEO or AVMediaType.AVMEDIA_TYPE_AUDIO;

    private static InvalidOperationException Incompatible(string inputPath) =>
        new($"'{Path.GetFileName(inputPath)}' does not match the codec, resolution, frame format, or audio layout of the first clip. Select clips recorded by the same camera with the same settings.");

    /// <summary>
    /// FFmpeg signals failure with negative return codes, and the code is kept in the message.
    /// </summary>
    private static void ThrowIfError(int result, string message)
    {
        if (result < 0)
        {
            throw new InvalidOperationException($"{message} (FFmpeg error {result}).");
        }
    }
}
