/*
 * Shows the technical properties of the recording selected in the gallery. While the control is
 * loaded it listens for gallery selections. Each selection puts one MediaOpened handler on the
 * shared media element. When the video opens, that handler builds a new VideoInfoViewModel as
 * DataContext and fills it from the selected item and the element's stream details. Unloading
 * removes both subscriptions.
 */
using Alvilix.ME.Common;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FFmpeg.AutoGen;
using JalneTro.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalneTro.Views;
public partial class VideoInfo : UserControl
{
    /// <summary>
    /// Keeps the MediaOpened handler that is currently attached, so the next selection or unload
    /// can detach that exact delegate.
    /// </summary>
    private EventHandler<MediaOpenedEventArgs>? _mediaOpened;

    public VideoInfo()
    {
        InitializeComponent();
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    // ── Subscribe when panel becomes visible ──────────────────
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        App.ViewModel.GalleryItemSelected += ViewModel_GalleryItemSelected;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        App.ViewModel.GalleryItemSelected -= ViewModel_GalleryItemSelected;
        // Before any selection the field is null, and removing a null handler does nothing.
        if (App.ViewModel.MediaElement is { } mediaElement)
            mediaElement.MediaOpened -= _mediaOpened;
    }

    private void ViewModel_GalleryItemSelected(object? sender, GalleryItemSelectedEventArgs e)
    {
        // The handler below captures this element instance, so it reads from the element that was
        // current when the item was selected.
        var mediaElement = App.ViewModel?.MediaElement;

        if (mediaElement is null)
            return;

        // Each selection replaces the previous selection's MediaOpened handler, so one open runs
        // one handler; Unloaded removes it.
        mediaElement.MediaOpened -= _mediaOpened;
        // The lambda is assigned to the field and subscribed in one step, so the later -= removes
        // this same delegate.
        mediaElement.MediaOpened += _mediaOpened = (s, args) =>
        {
            // A selection cleared while the video was opening (a new project, a removed item)
            // leaves no recording to describe.
            if (App.ViewModel.SelectedGalleryItem is null) return;
            // A new view model is built on every open, so no value from the previous recording
            // carries over.
            DataContext = new VideoInfoViewModel();

            if (DataContext is VideoInfoViewModel vm)
            {
                var item = App.ViewModel.SelectedGalleryItem;
                vm.FileName = item.Title;
                vm.FilePath = item.VideoFilePath;
                vm.FileSizeBytes = mediaElement.MediaStreamSize;
                vm.Duration = mediaElement.PlaybackEndTime.Value;
                vm.VideoCodec = mediaElement.VideoCodec;
                vm.DateCreated = GetCreationDate(mediaElement.MediaInfo.Metadata);
                // Original dimensions are used when they are positive, otherwise the natural ones.
                // For example, OriginalWidth 0, NaturalVideoWidth 1920 and OriginalHeight 1080
                // give "1920 x 1080".
                vm.Resolution = $"{(mediaElement.OriginalWidth > 0 ? mediaElement.OriginalWidth : mediaElement.NaturalVideoWidth)} x " +
                $"{(mediaElement.OriginalHeight > 0 ? mediaElement.OriginalHeight : mediaElement.NaturalVideoHeight)}";
                // Math.Round rounds half to even: 29.97 gives "30", and 24.5 gives "24".
                vm.FrameRate = Math.Round(mediaElement.VideoFrameRate).ToString();
                vm.BitRate = mediaElement.BitRate;
                // Describes only the stream at VideoStreamIndex, the one chosen for playback.
                vm.PixelFormat = FormatPixelFormat(mediaElement.MediaInfo.Streams[mediaElement.VideoStreamIndex].PixelFormat);
                vm.HasTelemetry = false; /* Not supported yet */
            }
        };
    }

    private DateTime GetCreationDate(IReadOnlyDictionary<string, string> creationDate)
    {
        // creation_time is read as UTC, e.g. "2024-05-01T10:20:30.000000Z" or "2024-05-01 10:20:30".
        // A missing key, or a value that is no date, yields DateTime.MinValue.
        if(creationDate.ContainsKey("creation_time") && DateTime.TryParse(creationDate["creation_time"], CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created))
            return created;
        else return DateTime.MinValue;
    }

    /// <summary>
    /// Turns the listed FFmpeg pixel formats into readable labels. AV_PIX_FMT_NONE and every format
    /// not listed give "Unknown".
    /// </summary>
    public string FormatPixelFormat(AVPixelFormat format) => format switch
    {
        AVPixelFormat.AV_PIX_FMT_YUV420P => "YUV 4:2:0 (8-bit)",
        AVPixelFormat.AV_PIX_FMT_YUV422P => "YUV 4:2:2 (8-bit)",
        AVPixelFormat.AV_PIX_FMT_YUV444P => "YUV 4:4:4 (8-bit)",
        AVPixelFormat.AV_PIX_FMT_YUV420P10LE => "YUV 4:2:0 (10-bit)",
        AVPixelFormat.AV_PIX_FMT_YUV422P10LE => "YUV 4:2:2 (10-bit)",
        AVPixelFormat.AV_PIX_FMT_YUV444P10LE => "YUV 4:4:4 (10-bit)",
        AVPixelFormat.AV_PIX_FMT_YUVJ420P => "YUV 4:2:0 (8-bit, Full Range)",
        AVPixelFormat.AV_PIX_FMT_YUVJ422P => "YUV 4:2:2 (8-bit, Full Range)",
        AVPixelFormat.AV_PIX_FMT_YUVJ444P => "YUV 4:4:4 (8-bit, Full Range)",
        AVPixelFormat.AV_PIX_FMT_RGB24 => "RGB (24-bit)",
        AVPixelFormat.AV_PIX_FMT_RGBA => "RGBA (32-bit)",
        AVPixelFormat.AV_PIX_FMT_BGRA => "BGRA (32-bit)",
        AVPixelFormat.AV_PIX_FMT_GRAY8 => "Grayscale (8-bit)",
        AVPixelFormat.AV_PIX_FMT_NV12 => "NV12 (YUV 4:2:0, 8-bit)",
        AVPixelFormat.AV_PIX_FMT_P010LE => "P010 (YUV 4:2:0, 10-bit)",
        AVPixelFormat.AV_PIX_FMT_NONE => "Unknown",
        _ => "Unknown"
    };
}
