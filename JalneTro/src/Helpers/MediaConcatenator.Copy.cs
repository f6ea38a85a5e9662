/*
 * Reads the video and audio stream signatures of a media file and joins several files into one by
 * copying their packets without re-encoding. Concatenate builds the output streams from the first
 * input only. Each later input must have the same number of video and audio streams, and its
 * packets are shifted to begin at the running end time of everything written so far. Decode times
 * are kept strictly rising per output stream. A join that fails after the header is written
 * deletes the partial file, and CloseOutput is shared by that path and by the normal cleanup.
 */
using FFmpeg.AutoGen;

namespace JalneTro.Helpers;

/// <summary>
/// The FFmpeg half: reading stream signatures and joining files by stream copy.
/// </summary>
internal static partial class MediaConcatenator
{
	/// <summary>
	/// One signature per video or audio stream, in stream order; other streams (data, timecode)
	/// are neither compared nor copied.
	/// </summary>
	static unsafe IReadOnlyList<MediaStreamSignature> ReadStreamSignatures(string path)
	{
		// Starts null so that the close in the finally block has nothing to release if opening
		// fails.
		AVFormatContext* context = null;
		try
		{
			ThrowIfError(ffmpeg.avformat_open_input(&context, path, null, null), $"Could not open '{Path.GetFileName(path)}'");
			ThrowIfError(ffmpeg.avformat_find_stream_info(context, null), $"Could not read the streams of '{Path.GetFileName(path)}'");
			var signatures = new List<MediaStreamSignature>();
			for (int i = 0; i < context->nb_streams; i++)
			{
				var parameters = context->streams[i]->codecpar;
				// Skipped streams add no entry, so each signature's index equals that stream's
				// position among video and audio streams, the same numbering Concatenate's map
				// uses.
				if (!IsSupported(parameters->codec_type))
					continue;
				signatures.Add(new MediaStreamSignature(
					parameters->codec_type,
					parameters->codec_id,
					parameters->format,
					parameters->profile,
					parameters->level,
					parameters->width,
					parameters->height,
					parameters->sample_rate,
					parameters->ch_layout.nb_channels,
					parameters->ch_layout.u.mask,
					new ReadOnlySpan<byte>(parameters->extradata, Math.Max(0, parameters->extradata_size)).ToArray()));
			}
			return signatures;
		}
		finally { ffmpeg.avformat_close_input(&context); }
	}

	/// <summary>
	/// Writes the video and audio streams of every input, in order, into one file by stream copy.
	/// Each file starts where the previous one ended; the container comes from the output's
	/// extension. A failed or cancelled join leaves no output behind.
	/// </summary>
	public static unsafe void Concatenate(IReadOnlyList<string> inputPaths, string outputPath, CancellationToken token)
	{
		if (inputPaths is null || inputPaths.Count == 0)
			throw new ArgumentException("At least one media file is required.", nameof(inputPaths));

		AVFormatContext* output = null;
		AVPacket* packet = ffmpeg.av_packet_alloc();
		// Becomes true only once the header is written, and from then on a failure deletes the
		// output file.
		bool written = false;
		try
		{
			ThrowIfError(ffmpeg.avformat_alloc_output_context2(&output, null, null, outputPath), "Could not create the joined video");
			// Running end time of everything written so far, in AV_TIME_BASE units; the next
			// file's packets start here.
			long offset = 0; // microseconds
			// Stays empty until the first file sizes it to one entry per output stream.
			long[] lastDts = [];
			for (int file = 0; file < inputPaths.Count; file++)
			{
				token.ThrowIfCancellationRequested();
				AVFormatContext* input = null;
				try
				{
					ThrowIfError(ffmpeg.avformat_open_input(&input, inputPaths[file], null, null), $"Could not open '{Path.GetFileName(inputPaths[file])}'");
					ThrowIfError(ffmpeg.avformat_find_stream_info(input, null), $"Could not read the streams of '{Path.GetFileName(inputPaths[file])}'");
					// Input stream index → output stream index (-1: not copied).
					var map = new int[input->nb_streams];
					int mapped = 0;
					for (int i = 0; i < input->nb_streams; i++)
						map[i] = IsSupported(input->streams[i]->codecpar->codec_type) ? mapped++ : -1;

					if (file == 0)
					{
						for (int i = 0; i < input->nb_streams; i++)
						{
							if (map[i] < 0) continue;
							AVStream* stream = ffmpeg.avformat_new_stream(output, null);
							if (stream == null)
								throw new InvalidOperationException("Could not add a stream to the joined video.");
							ThrowIfError(ffmpeg.avcodec_parameters_copy(stream->codecpar, input->streams[i]->codecpar), "Could not copy stream settings");
							// Clearing the tag lets the output muxer choose one valid for its own
							// container instead of keeping the input container's tag.
							stream->codecpar->codec_tag = 0;
							// Only a hint, because the muxer may change it in
							// avformat_write_header; packets are therefore rescaled to
							// output->streams[target]->time_base read afterwards.
							stream->time_base = input->streams[i]->time_base;
							if (input->streams[i]->metadata != null)
								ffmpeg.av_dict_copy(&stream->metadata, input->streams[i]->metadata, 0);
						}
						// Formats flagged AVFMT_NOFILE do their own I/O and get no pb.
						if ((output->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
							ThrowIfError(ffmpeg.avio_open(&output->pb, outputPath, ffmpeg.AVIO_FLAG_WRITE), "Could not write the joined video");
						ThrowIfError(ffmpeg.avformat_write_header(output, null), "Could not start the joined video");
						written = true;
						// AV_NOPTS_VALUE marks a stream that has had no packet written yet.
						lastDts = Enumerable.Repeat(ffmpeg.AV_NOPTS_VALUE, mapped).ToArray();
					}
					else if (mapped != output->nb_streams)
					{
						// Later files are checked only by how many streams they map, not by codec
						// or settings.
						throw Incompatible(inputPaths[file]);
					}

					// A missing start time counts as 0.
					long start = input->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : input->start_time;
					// Starting at offset means a file with no timestamped packets never moves the
					// next file's start backward.
					long end = offset;
					while (true)
					{
						token.ThrowIfCancellationRequested();
						int read = ffmpeg.av_read_frame(input, packet);
						if (read == ffmpeg.AVERROR_EOF) break;
						ThrowIfError(read, $"Could not read '{Path.GetFileName(inputPaths[file])}'");
						try
						{
							int target = map[packet->stream_index];
							// continue still runs the finally block, so dropped packets are
							// unreferenced too.
							if (target < 0) continue;
							var inputTimeBase = input->streams[packet->stream_index]->time_base;
							var outputTimeBase = output->streams[target]->time_base;
							// Example: start 1.4 s (1_400_000 µs) in a 1/90000 time base gives
							// segmentStart 126000, and offset 10 s gives streamOffset 900000.
							long segmentStart = ffmpeg.av_rescale_q(start, ffmpeg.av_get_time_base_q(), outputTimeBase);
							long streamOffset = ffmpeg.av_rescale_q(offset, ffmpeg.av_get_time_base_q(), outputTimeBase);
							packet->pts = Rebase(packet->pts, inputTimeBase, outputTimeBase, segmentStart, streamOffset);
							packet->dts = Rebase(packet->dts, inputTimeBase, outputTimeBase, segmentStart, streamOffset);
							packet->duration = ffmpeg.av_rescale_q(packet->duration, inputTimeBase, outputTimeBase);
							// The muxer needs strictly rising decode times across the joint.
							if (packet->dts != ffmpeg.AV_NOPTS_VALUE && lastDts[target] != ffmpeg.AV_NOPTS_VALUE && packet->dts <= lastDts[target])
							{
								// Example: lastDts 900000 and an incoming dts 899998 become dts
								// 900001; pts is then raised to at least dts, since a pts below
								// dts is invalid.
								packet->dts = lastDts[target] + 1;
								if (packet->pts != ffmpeg.AV_NOPTS_VALUE && packet->pts < packet->dts)
									packet->pts = packet->dts;
							}
							if (packet->dts != ffmpeg.AV_NOPTS_VALUE)
								lastDts[target] = packet->dts;
							// The file's end is the furthest pts plus duration, converted back to
							// microseconds. Example: pts 900000 and duration 3000 in 1/90000 give
							// 903000, which is 10_033_333 µs.
							long last = packet->pts != ffmpeg.AV_NOPTS_VALUE ? packet->pts : packet->dts;
							if (last != ffmpeg.AV_NOPTS_VALUE)
								end = Math.Max(end, ffmpeg.av_rescale_q(last + Math.Max(0, packet->duration), outputTimeBase, ffmpeg.av_get_time_base_q()));
							packet->stream_index = target;
							// The byte position in the input file means nothing in the output.
							packet->pos = -1;
							ThrowIfError(ffmpeg.av_interleaved_write_frame(output, packet), "Could not write the joined video");
						}
						finally { ffmpeg.av_packet_unref(packet); }
					}
					// The next file begins where this one's latest packet ended.
					offset = end;
				}
				finally { ffmpeg.avformat_close_input(&input); }
			}
			ThrowIfError(ffmpeg.av_write_trailer(output), "Could not finish the joined video");
		}
		catch
		{
			CloseOutput(output);
			// Nulled so the finally block does not close the same context again.
			output = null;
			if (written && File.Exists(outputPath))
				File.Delete(outputPath);
			throw;
		}
		finally
		{
			CloseOutput(output);
			ffmpeg.av_packet_free(&packet);
		}
	}

	/// <summary>
	/// Closes pb only for formats that own a file, then frees the context; null is accepted.
	/// </summary>
	static unsafe void CloseOutput(AVFormatContext* output)
	{
		if (output == null) return;
		if ((output->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
			ffmpeg.avio_closep(&output->pb);
		ffmpeg.avformat_free_context(output);
	}
}
