/*
 * Copies decoded BGRA video blocks into Avalonia bitmaps on the UI thread and hands each finished
 * bitmap to the view model. Three bitmaps are used in rotation, so the one just shown is not
 * written again until two later frames have been published. A generation counter, raised on seek
 * and close, lets queued UI work recognise and drop frames that belong to the earlier position.
 * Every cycle begun in `Render` is finished in its `finally` block, even when the frame is dropped
 * or the copy throws.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Alvilix.ME.Diagnostics;
using Alvilix.ME.Container;
using Alvilix.ME.Engine;
using FFmpeg.AutoGen;
using Alvilix.Metrics;
using SkiaSharp;

namespace Alvilix.ME.Rendering;

internal sealed class VideoRenderer : VideoRendererBase
{
	/// <summary>
	/// Only the formats listed here can be rendered. The constructor refuses any other configured
	/// pixel format.
	/// </summary>
	static readonly Dictionary<AVPixelFormat, SKColorType> MediaPixelFormats = new () {
		{ (AVPixelFormat)121, SKColorType.Bgra8888 },
		{ AVPixelFormat.AV_PIX_FMT_BGRA, SKColorType.Bgra8888 }
	};

	private const int FrameBufferCount = 3;

	private long m_RenderGeneration = 0;

	private WriteableBitmap[]? m_FrameBitmaps;
	private int m_NextBitmapIndex;
	private DateTime m_VideoCreationTime;
	private bool m_HasVideoCreationTime;

	/// <summary>
	/// The bitmap the next frame will be written into.
	/// </summary>
	private WriteableBitmap? TargetBitmap =>
		m_FrameBitmaps?[m_NextBitmapIndex];

	public VideoRenderer(MediaEngine mediaCore)
		: base(mediaCore)
	{
		if (!MediaPixelFormats.ContainsKey(Constants.VideoPixelFormat)) {
			throw new NotSupportedException(
				$"Unable to get equivalent pixel format from source: " +
				Constants.VideoPixelFormat);
		}
	}

	public override void Render(
		MediaBlock mediaBlock,
		TimeSpan clockPosition)
	{
		var videoBlock = BeginRenderingCycle(mediaBlock);
		if (videoBlock == null)
			return;

		// The generation is captured before dispatching, so a seek that happens while the work
		// waits on the UI thread makes it return at once.
		var renderGeneration = Volatile.Read(ref m_RenderGeneration);
		Dispatcher.UIThread.InvokeAsync(() =>
		{
			try
			{
				if (renderGeneration != Volatile.Read(
					ref m_RenderGeneration))
					return;

				if (PrepareVideoFrameBuffer(videoBlock))
					WriteVideoFrameBuffer(
						videoBlock,
						clockPosition,
						renderGeneration);
			}
			catch (Exception ex)
			{
				Logging.LogError(
					this,
					Aspects.VideoRenderer,
					"VideoRenderer.Render bitmap failed.",
					ex);
			}
			finally
			{
				FinishRenderingCycle();
			}
		});
	}

	public override void OnSeek()
	{
		Interlocked.Increment(ref m_RenderGeneration);
		base.OnSeek();
	}

	public override void OnClose()
	{
		Interlocked.Increment(ref m_RenderGeneration);
		base.OnClose();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private bool PrepareVideoFrameBuffer(VideoBlock block)
	{
		var needsBufferAllocation = m_FrameBitmaps == null
			&& MediaElement.HasVideo;
		var needsBufferReallocation = MediaElement.HasVideo
			&& TargetBitmap != null
			&& ((int)TargetBitmap.Size.Width != block.PixelWidth
				|| (int)TargetBitmap.Size.Height != block.PixelHeight);
		var blockHasDimensions = block.PixelWidth > 0
			&& block.PixelHeight > 0;

		// When nothing needs allocating, the existing set is reused. It is still null if the media
		// has no video, and the method returns false.
		if (!needsBufferAllocation
			&& !needsBufferReallocation
			&& blockHasDimensions)
			return TargetBitmap != null;

		if (!blockHasDimensions)
		{
			// A block without dimensions cannot be drawn, so the buffers are released and the
			// frame is skipped.
			DisposeFrameBuffers();
			return false;
		}

		DisposeFrameBuffers();
		m_FrameBitmaps = new WriteableBitmap[FrameBufferCount];
		for (int bitmapIndex = 0;
			bitmapIndex < m_FrameBitmaps.Length;
			bitmapIndex++)
		{
			m_FrameBitmaps[bitmapIndex] = new WriteableBitmap(
				new PixelSize(block.PixelWidth, block.PixelHeight),
				new Vector(DpiX, DpiY),
				PixelFormat.Bgra8888,
				AlphaFormat.Premul);
		}
		m_NextBitmapIndex = 0;

		return TargetBitmap != null;
	}

	private void DisposeFrameBuffers()
	{
		if (m_FrameBitmaps == null)
			return;

		foreach (var frameBitmap in m_FrameBitmaps)
			frameBitmap?.Dispose();

		m_FrameBitmaps = null;
		m_NextBitmapIndex = 0;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private unsafe void WriteVideoFrameBuffer(
		VideoBlock block,
		TimeSpan clockPosition,
		long renderGeneration)
	{
		if (TargetBitmap == null
			|| block == null
			|| block.IsDisposed
			|| !block.TryAcquireReaderLock(out var targetLock))
			return;

		try
		{
			var targetBitmap = TargetBitmap;
			using (var targetBuffer = targetBitmap.Lock())
			{
				var sourceStride = block.PictureBufferStride;
				var rowBytes = targetBuffer.RowBytes;
				// Copies at most the shorter of the two row widths. For example, a 7744-byte
				// padded source row copied into a 7680-byte bitmap row transfers 7680 bytes.
				var copyBytes = Math.Min(sourceStride, rowBytes);
				var source = (byte*)block.Buffer;
				var destination = (byte*)targetBuffer.Address;

				for (var row = 0; row < block.PixelHeight; row++)
				{
					Buffer.MemoryCopy(
						source + (row * sourceStride),
						destination + (row * rowBytes),
						rowBytes,
						copyBytes);
				}
			}

			// Checked again after the copy, since a seek may have begun meanwhile; the stale frame
			// is then not published and the index does not advance.
			if (renderGeneration != Volatile.Read(ref m_RenderGeneration))
				return;

			MediaElement.ViewModel.SetVideoFrame(
				targetBitmap,
				block.StartTime);
			// Moves to the next bitmap only after this one has been published.
			m_NextBitmapIndex = (m_NextBitmapIndex + 1)
				% FrameBufferCount;

			if (Telemetry.Instance.HasTelemetry)
			{
				// The creation time is parsed once and cached, even when parsing failed and it
				// holds `DateTime.MinValue`.
				if (!m_HasVideoCreationTime)
				{
					m_VideoCreationTime = GetCreationTime();
					m_HasVideoCreationTime = true;
				}
				Telemetry.Instance.VideoCreationTime = m_VideoCreationTime;
				Telemetry.Instance.FrameTime =
					block.EndTime - block.StartTime;
				var telemetry = Telemetry.Instance;
				telemetry.ComputeAt(
					telemetry.UsesEmbeddedMediaClock
						? block.StartTime
						: clockPosition);
			}

			MediaElement.RaiseDataFrameRenderedEvent();
		}
		finally
		{
			// Releases the block's reader lock on every path after it was acquired, including the
			// early return.
			targetLock.Dispose();
		}
	}

	private DateTime GetCreationTime()
	{
		DateTime result;
		try
		{
			// A missing `creation_time` key, or text that does not match this exact format, is
			// caught below and yields `DateTime.MinValue`.
			result = DateTime.ParseExact(
				MediaCore.MediaInfo.Metadata[
					"creation_time"],
				"yyyy-MM-ddTHH:mm:ss.ffffffZ",
				null);
			result = result.ToUniversalTime();
		}
		catch
		{
			result = DateTime.MinValue;
		}

		return result;
	}
}
