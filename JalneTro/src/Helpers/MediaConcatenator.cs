/*
 * Reads media files through FFmpeg to check whether chapters can be joined by stream copy, and
 * provides timestamp and error helpers. Each file yields a list of per-stream signatures, which
 * are compared by position and by count. ValidateInputs throws on the first file that differs from
 * the first file, while CanStreamCopy reports the same condition as false. Duration opens a file
 * just to read its container length in seconds. Rebase moves packet timestamps into an output time
 * base, shifted so that each segment continues after the previous one.
 */
using FFmpeg.AutoGen;

namespace JalneTro.Helpers;

internal static partial class MediaConcatenator
{
	/// <summary>
	/// Equality covers every field, with extra data compared byte by byte. The hash leaves out the
	/// channel fields and extra data, which still keeps equal signatures hashing equally.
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
		readonly AVMediaType _type = type;
		readonly AVCodecID _codec = codec;
		readonly int _format = format;
		readonly int _profile = profile;
		readonly int _level = level;
		readonly int _width = width;
		readonly int _height = height;
		readonly int _sampleRate = sampleRate;
		readonly int _channels = channels;
		readonly ulong _channelLayout = channelLayout;
		readonly byte[] _extraData = extraData;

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
			_extraData.SequenceEqual(other._extraData);

		public override bool Equals(object? obj) => Equals(obj as MediaStreamSignature);

		public override int GetHashCode() => HashCode.Combine(
			_type,
			_codec,
			_format,
			_profile,
			_level,
			_width,
			_height,
			_sampleRate);
	}

	/// <summary>
	/// Rounds to the nearest tick with halves away from zero, and passes the minimum and maximum
	/// 64-bit values through unchanged.
	/// </summary>
	const AVRounding TimestampRounding = AVRounding.AV_ROUND_NEAR_INF | AVRounding.AV_ROUND_PASS_MINMAX;

	/// <summary>
	/// The context duration is in AV_TIME_BASE units, so 12,500,000 becomes 12.5 seconds. The
	/// finally block closes the context whether opening succeeds or not.
	/// </summary>
	internal static unsafe double Duration(string path)
	{
		AVFormatContext* context = null;
		try
		{
			ThrowIfError(ffmpeg.avformat_open_input(&context, path, null, null), "Could not open video");
			ThrowIfError(ffmpeg.avformat_find_stream_info(context, null), "Could not read video duration");
			var duration = context->duration / (double)ffmpeg.AV_TIME_BASE;
			// An unknown duration is the most negative 64-bit value and so divides to a negative
			// number, which this check rejects along with zero and non-finite results.
			if (!double.IsFinite(duration) || duration <= 0)
				throw new InvalidOperationException("The video has no usable duration.");
			return duration;
		}
		finally { ffmpeg.avformat_close_input(&context); }
	}

	/// <exception cref="ArgumentException">Fewer than two inputs were specified.</exception>
	/// <exception cref="InvalidOperationException">An input has a different stream configuration and stream copy would fail.</exception>
	public static void ValidateInputs(IReadOnlyList<string> inputPaths, CancellationToken cancellationToken)
	{
		if (inputPaths is null || inputPaths.Count < 2)
			throw new ArgumentException("At least two media chapters are required.", nameof(inputPaths));

		IReadOnlyList<MediaStreamSignature>? expected = null;
		foreach (var path in inputPaths)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var actual = ReadStreamSignatures(path);
			if (expected is null)
			{
				expected = actual;
				continue;
			}

			// Every later file must have the same number of signatures as the first file, each
			// equal at the same position.
			if (expected.Count != actual.Count || expected.Where((signature, index) => !signature.Equals(actual[index])).Any())
				throw Incompatible(path);
		}
	}

	/// <summary>
	/// Compares each file with the previous one, which amounts to comparing with the first because
	/// equality is transitive. An empty or single-file list returns true.
	/// </summary>
	internal static bool CanStreamCopy(IReadOnlyList<string> paths, CancellationToken token)
	{
		IReadOnlyList<MediaStreamSignature>? expected = null;
		foreach (var path in paths)
		{
			token.ThrowIfCancellationRequested();
			var actual = ReadStreamSignatures(path);
			if (expected != null && (expected.Count != actual.Count || expected.Where((signature, index) => !signature.Equals(actual[index])).Any()))
				return false;
			expected = actual;
		}

		return true;
	}

	/// <summary>
	/// Rescales to the output base, subtracts the segment's start (taken as 0 when unknown) and
	/// adds the offset. For example, 90000 in 1/90000 becomes 1000 in 1/1000, and with start 500
	/// and offset 2000 the result is 2500. Unknown timestamps pass through unchanged.
	/// </summary>
	static long Rebase(long timestamp, AVRational inputTimeBase, AVRational outputTimeBase, long segmentStart, long offset) =>
		timestamp == ffmpeg.AV_NOPTS_VALUE
			? timestamp
			: ffmpeg.av_rescale_q_rnd(timestamp, inputTimeBase, outputTimeBase, TimestampRounding)
				- (segmentStart == ffmpeg.AV_NOPTS_VALUE ? 0 : segmentStart) + offset;

	static bool IsSupported(AVMediaType type) =>
		type is AVMediaType.AVMEDIA_TYPE_VIDEO or AVMediaType.AVMEDIA_TYPE_AUDIO;

	static InvalidOperationException Incompatible(string inputPath) =>
		new($"'{Path.GetFileName(inputPath)}' does not match the codec, resolution, frame format, or audio layout of the first clip. Select clips recorded by the same camera with the same settings.");

	/// <summary>
	/// FFmpeg reports failures as negative codes, so zero and positive results pass.
	/// </summary>
	static void ThrowIfError(int result, string message)
	{
		if (result < 0)
			throw new InvalidOperationException($"{message} (FFmpeg error {result}).");
	}

}
