/*
 * Drives the export dialog from setup to a running export. The constructor fills the resolution
 * combo box from the source video's width, enables each entry against the current account grant,
 * and preselects either the source size or the free entry. Export checks the name and folder,
 * refreshes the grant for video outputs, rechecks the chosen size, then starts StartExport without
 * awaiting it and closes the dialog. StartExport builds the filter plan and output paths and
 * registers an ExportModel in the shared ExportingFiles list, with a cancellation source keyed by
 * its Guid. It then runs one or two exporter passes on a worker thread, and every status change
 * reaches the list through UpdateStatus on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alvilix.ME;
using Alvilix.ME.Common;
using Alvilix.Models;
using FFmpeg.AutoGen;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Exporter;
using JalneTro.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.Views;

public partial class ExportDialog : UserControl
{
    /// <summary>
    /// Cancelled when the dialog leaves the visual tree; its token goes to RefreshAsync, so a
    /// pending account refresh is stopped once the dialog is gone.
    /// </summary>
    private readonly CancellationTokenSource _accessValidation = new();
    /// <summary>
    /// Set on detach and checked after every await in Export and the resolution prompt, so no
    /// further UI work runs against a dismissed dialog.
    /// </summary>
    private bool _dialogClosed;
    /// <summary>
    /// Records whether the notice shown to the user promised watermark-free export. Export compares
    /// this snapshot with the freshly refreshed grant to catch a plan that changed between display
    /// and click.
    /// </summary>
    private bool _advertisedClean;
    /// <summary>
    /// Re-entrancy guard: the handler sets SelectedIndex itself, which raises SelectionChanged
    /// again, and this flag makes that nested call return at once.
    /// </summary>
    private bool _resolutionPromptOpen;
    /// <summary>
    /// Index of the combo entry that matches FitFreeResolution; the selection falls back here
    /// whenever a chosen size is refused.
    /// </summary>
    private int _freeResolutionIndex;
    /// <summary>
    /// One cancellation source per running export, keyed by ExportModel.Id. StartExport adds the
    /// entry before its first await and removes it in its finally; CancellationRequested looks it
    /// up.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _exportTokens = new();

    public ExportDialog()
    {
        InitializeComponent();

        // Detach marks the dialog closed and cancels the refresh token, so an Export still
        // awaiting RefreshAsync ends quietly instead of touching the closed view.
        DetachedFromVisualTree += (_, _) =>
        {
            _dialogClosed = true;
            _accessValidation.Cancel();
        };

        DataContext = new ExportDialogViewModel();
        var model = (ExportDialogViewModel)DataContext;
        // SelectedGalleryItem must be set before the dialog is built, because its VideoFilePath is
        // dereferenced here; the name keeps its extension.
        model.ExportFileName = new FileInfo(App.ViewModel.SelectedGalleryItem.VideoFilePath).Name;

        // Total base-video length, summed over the clips of the first track marked IsBaseVideo;
        // e.g. clips of 12.5 s and 7.5 s give 20 s. A null link in the timeline chain yields null
        // and leaves Duration unset, but First throws when tracks exist and none is a base video.
        double? videoTimelineSec = App.ViewModel?.TL?.ViewModel?
            .Tracks
            .Where(x => x.IsBaseVideo)
            .First()
            .Clips
            .Sum(x => x.Duration.TotalSeconds);

        if (videoTimelineSec != null)
        {
            model.Duration = Backend.FormatTime((double)videoTimelineSec, false);
        }

        var me = App.ViewModel.MediaElement;
        if (me != null)
        {
            // The original dimensions are preferred when positive; otherwise the decoder's natural
            // size is used.
            var videoWidth = me.OriginalWidth > 0 ? me.OriginalWidth : me.NaturalVideoWidth;
            var videoHeight = me.OriginalHeight > 0 ? me.OriginalHeight : me.NaturalVideoHeight;
            // The first entry is always the source's own size. A width that GetSize does not
            // bucket has a null Name, so the label is just the dimensions in parentheses after a
            // space.
            cbResolutions.Items.Add(new ComboBoxItem
            {
                Tag = new Avalonia.Size(videoWidth, videoHeight),
                Content = new TextBlock { Text = $"{GetSize(videoWidth).Name} ({videoWidth}x{videoHeight})" }
            });

            // Standard sizes strictly below the source's bucket, largest first; e.g. a 3840-wide
            // source gives 2.7k, Full HD and HD after the source entry.
            var lstExportResolutions = GetAvailableSizes(videoWidth)
                .OrderByDescending(x => x.Size)
                .ToList();
            foreach (var size in lstExportResolutions)
            {
                cbResolutions.Items.Add(new ComboBoxItem
                {
                    Tag = new Avalonia.Size(size.Width, size.Height),
                    Content = new TextBlock { Text = $"{GetSize(size.Width).Name} ({size.Width}x{size.Height})" }
                });
            }

            var freeResolution = ExportAccess.FitFreeResolution(videoWidth, videoHeight);
            _freeResolutionIndex = -1;
            // One pass both enables or disables each entry and finds the free entry; if several
            // entries match the free size, the last one wins.
            for (int i = 0; i < cbResolutions.Items.Count; i++)
            {
                if (cbResolutions.Items[i] is ComboBoxItem item && item.Tag is Avalonia.Size s)
                {
                    item.IsEnabled = ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant)
                        || ExportAccess.IsFreeResolution((int)s.Width, (int)s.Height);
                    if ((int)s.Width == freeResolution.Width && (int)s.Height == freeResolution.Height)
                        _freeResolutionIndex = i;
                }
            }

            // When no listed size equals the free size, an extra entry is appended with a fixed
            // "Full HD" label. It is added after the enabling loop, so it keeps the default
            // enabled state.
            if (_freeResolutionIndex < 0)
            {
                _freeResolutionIndex = cbResolutions.Items.Count;
                cbResolutions.Items.Add(new ComboBoxItem
                {
                    Tag = new Avalonia.Size(freeResolution.Width, freeResolution.Height),
                    Content = new TextBlock { Text = $"Full HD ({freeResolution.Width}x{freeResolution.Height})" }
                });
            }

            // A clean grant starts on index 0, the source size; otherwise on the free entry. The
            // handler is attached only after this, so the initial selection never opens the
            // prompt.
            cbResolutions.SelectedIndex = ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant)
                ? 0
                : _freeResolutionIndex;
            cbResolutions.SelectionChanged += Resolution_SelectionChanged;
        }
        // Snapshot of the grant at display time, compared later in Export.
        _advertisedClean = ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant);
        AccessNotice.Text = _advertisedClean
            ? $"{PlanAccess.Label(CloudAccountClient.Current.CurrentGrant?.Plan)} · watermark-free video export"
            : "Free · Full HD exports include a watermark. Higher resolutions require Pro.";
        // Only the first step panel is visible when the dialog opens.
        Step1.IsVisible = true;
        StepTrial.IsVisible = false;
        pnlLoading.IsVisible = false;
    }

    /// <summary>
    /// Lets allowed sizes through. For a refused size it remembers the request, snaps back to the
    /// free entry, shows the upgrade prompt, and restores the request only if the grant is clean
    /// afterwards. Project packages and nested calls skip all of this. As an async void handler it
    /// catches its own errors and logs only the exception type.
    /// </summary>
    private async void Resolution_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_resolutionPromptOpen || _dialogClosed
            || (DataContext as ExportDialogViewModel)?.SelectedOutput?.Kind == ExportOutputKind.ProjectPackage)
            return;
        if (cbResolutions.SelectedItem is ComboBoxItem { Tag: Avalonia.Size selectedSize }
            && ExportAccess.CanExportResolution((int)selectedSize.Width, (int)selectedSize.Height, ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant)))
        {
            return;
        }

        // Captured before the reset below overwrites SelectedIndex.
        int requestedIndex = cbResolutions.SelectedIndex;
        _resolutionPromptOpen = true;
        try
        {
            // This assignment raises SelectionChanged again; the flag set above makes that nested
            // call return immediately.
            cbResolutions.SelectedIndex = _freeResolutionIndex;
            await ShowProResolutionPromptAsync();
            // Activation may have changed the grant while the prompt was open, so the check reads
            // the current grant again rather than any earlier value.
            if (!_dialogClosed && ExportAccess.IsClean(CloudAccountClient.Current.CurrentGrant))
                cbResolutions.SelectedIndex = requestedIndex;
        }
        catch (Exception ex)
        {
            App.Log.Warn($"Resolution prompt failed: {ex.GetType().Name}");
        }
        finally
        {
            _resolutionPromptOpen = false;
        }
    }

    /// <summary>
    /// Both windows are modal over the main window. The activation window opens only when the first
    /// one returns true and the dialog has not been closed in the meantime.
    /// </summary>
    private async Task ShowProResolutionPromptAsync()
    {
        bool requestedUpgrade = await new ProExportWindow().ShowDialog<bool>(App.MainWindow);
        if (requestedUpgrade && !_dialogClosed)
            await new ActivationWindow().ShowDialog(App.MainWindow);
    }

    private void BtnUpgrade_Click(object? sender, RoutedEventArgs e)
    {
        // Opens activation through the licensing helper, unlike the resolution prompt, which shows
        // its own windows.
        Licensing.DisplayActivationWindow();
    }

    /// <summary>
    /// Maps a width to a label and an ordering key. Only exactly 1280 and 1920 match those two;
    /// other buckets are ranges, e.g. 2704 gives 2.7k. Any other width, such as 1366, gets a
    /// default VideoSize with Size 0 and a null Name.
    /// </summary>
    private VideoSize GetSize(double w)
    {
        return w switch
        {
            1280 => new VideoSize() { Name = "HD", Size = 0 },
            1920 => new VideoSize() { Name = "Full HD", Size = 1 },
            > 2100 and < 2800 => new VideoSize() { Name = "2.7k", Size = 2.7 },
            > 3500 and < 4100 => new VideoSize() { Name = "4k", Size = 4 },
            > 4800 and <= 5312 => new VideoSize() { Name = "5k", Size = 5 },
            _ => new VideoSize()
        };
    }

    /// <summary>
    /// Gets all resolution only smaller than the provided width
    /// </summary>    
    private List<VideoSize> GetAvailableSizes(double w)
    {
        // The strict comparison leaves out the source's own bucket, which the constructor already
        // added. For example, 5120 gives key 5 and returns HD, Full HD, 2.7k and 4k, while a 1366
        // width gives key 0 and returns nothing.
        var avalaiblesize = GetSize(w).Size;
        var sizes = new List<VideoSize>();
        var resolutions = new[]
        {
            new VideoSize() { Size = 0, Width = 1280, Height = 720 }, //HD
            new VideoSize() { Size = 1, Width = 1920, Height = 1080  }, //FHD
            new VideoSize() { Size = 2.7, Width = 2704, Height = 1520 }, //2.7k
            new VideoSize() { Size = 4, Width = 3840, Height = 2160 }, //4k
            new VideoSize() { Size = 5, Width = 5120, Height = 2880 } //5k
        };
        foreach (var resolution in resolutions)
        {
            if (resolution.Size < avalaiblesize)
                sizes.Add(new VideoSize() { Size = resolution.Size, Width = resolution.Width, Height = resolution.Height });
        }
        return sizes;
    }

    /// <summary>
    /// Size is only an ordering key for the buckets, not a pixel count. Name is set only by
    /// GetSize, and Width and Height only by the table in GetAvailableSizes.
    /// </summary>
    private class VideoSize
    {
        public double Size { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Open button click event for folder picker
    /// </summary>     
    private async void OnFileOpen(object sender, RoutedEventArgs e)
    {
        // Returns silently when there is no main window or folder picking is unsupported.
        var storageProvider = App.MainWindow?.StorageProvider;
        if (storageProvider == null || !storageProvider.CanPickFolder) return;

        var folder = (await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Media Files",
            AllowMultiple = false
        })).FirstOrDefault();
        // Cancelling the picker yields no item. TryGetLocalPath can give null for storage without
        // a local path, and Export then reports an empty folder.
        if (folder == null) return;

        ((ExportDialogViewModel)this.DataContext).SelectedFolder = folder.TryGetLocalPath();

    }
    /// <summary>
    /// Export button click event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void Export(object sender, RoutedEventArgs e)
    {
        // Checks the name and folder, then for video outputs refreshes and checks the account
        // before anything starts. Errors from validation are shown in the dialog; anything
        // escaping the inner block is only logged, since this is an async void handler.
        var model = App.ViewModel;
        try
        {
            var exportModel = (ExportDialogViewModel)DataContext;
            // Clears the previous message so a stale error does not stay visible after a retry.
            exportModel.ErrorMessage = string.Empty;

            // This checks NewFileName, a different property from the ExportFileName the
            // constructor fills in.
            if (string.IsNullOrEmpty(exportModel?.NewFileName))
            {
                exportModel.ErrorMessage = "Export Video Name cannot be empty.";
                return;
            }
            if (string.IsNullOrEmpty(exportModel?.SelectedFolder))
            {
                exportModel.ErrorMessage = "Selected folder cannot be empty.";
                return;
            }

            // Taken before the refresh below overwrites the field, so it reflects what the user
            // saw when clicking.
            bool advertisedClean = _advertisedClean;
            // Starts as trial; project packages skip the access check and keep this value.
            bool actualTrial = true;
            bool exportUsesVideoPipeline = exportModel.SelectedOutput?.Kind != ExportOutputKind.ProjectPackage;
            // Disabled across the awaits to block a second click; the finally re-enables it on
            // every path, including early returns.
            if (sender is Button button)
                button.IsEnabled = false;

            try
            {
                if (exportUsesVideoPipeline)
                {
                    Entitlement? grant;
                    try
                    {
                        // If the dialog detaches, the token cancels this call. The resulting
                        // OperationCanceledException is not filtered here, so it reaches the outer
                        // catch, which returns quietly because _dialogClosed is set.
                        grant = await CloudAccountClient.Current.RefreshAsync(_accessValidation.Token);
                    }
                    catch (Exception refreshError) when (refreshError is not OperationCanceledException)
                    {
                        // Any other refresh failure falls back to the cached grant instead of
                        // blocking the export.
                        App.Log.Warn($"Export account refresh unavailable: {refreshError.GetType().Name}");
                        grant = CloudAccountClient.Current.CurrentGrant;
                    }

                    if (_dialogClosed)
                        return;

                    // A non-null result is a user-facing message; it is rethrown as
                    // InvalidOperationException so the catch below shows its text.
                    string? entitlementError = ProjectAccess.ExportRestriction(
                        grant, exportModel.SelectedOutput?.Kind ?? ExportOutputKind.VideoWithWidgets, model?.WidgetConfigs,
                        model?.TL?.ViewModel?.ActiveStoryPlan, model?.TL?.ViewModel?.ActiveSpeedPlan, null);
                    if (entitlementError != null)
                        throw new InvalidOperationException(entitlementError);

                    // The button advertised stable watermark state. If we refreshed after that choice and the
                    // plan changed, stop so the resolution/watermark prompt matches the account just loaded.
                    actualTrial = !ExportAccess.IsClean(grant);
                    AccessNotice.Text = actualTrial
                        ? "Free · video exports include a JalneTro watermark."
                        : $"{PlanAccess.Label(CloudAccountClient.Current.CurrentGrant?.Plan)} · watermark-free video export";
                    // Updating the field makes a second click see the refreshed state. For
                    // example, advertised clean but refreshed as trial: the check below throws
                    // once, and the next click passes it as a Free export.
                    _advertisedClean = !actualTrial;

                    // A missing or untagged selection stops the export with a readable message.
                    if (cbResolutions.SelectedItem is not ComboBoxItem { Tag: Avalonia.Size exportResolution })
                        throw new InvalidOperationException("Choose an export resolution.");
                    var cropAspect = App.ViewModel?.TL?.ViewModel?.ActiveStoryPlan?.Treatment.AspectRatio
                        ?? StoryAspectRatio.Source;
                    // Built the same way StartExport builds it. The check uses the plan's size
                    // because framing or aspect ratio can change it; e.g. 1920:1080 with Square1x1
                    // becomes 1080x1080.
                    var exportPlan = BuildExportVideoPlan($"{(int)exportResolution.Width}:{(int)exportResolution.Height}",
                        ResizeMode.Contain, cropAspect, App.ViewModel?.SelectedGalleryItem?.VideoRotationDegrees ?? 0,
                        App.ViewModel?.SelectedGalleryItem?.Framing);
                    // A refused size snaps the selection to the free entry and shows the prompt
                    // unless one is already open; the export does not start.
                    if (!ExportAccess.CanExportResolution((int)exportPlan.VideoSize.Width,
                            (int)exportPlan.VideoSize.Height, !actualTrial))
                    {
                        cbResolutions.SelectedIndex = _freeResolutionIndex;
                        if (!_resolutionPromptOpen)
                            await ShowProResolutionPromptAsync();
                        return;
                    }

                    // The user was promised watermark-free output but the account now reads as
                    // trial, so the export stops here instead of silently adding a watermark.
                    if (advertisedClean && actualTrial)
                        throw new InvalidOperationException(
                            "Your paid plan could not be confirmed. Connect to the internet or sign in again, or click Export again to use Free export.");
                }
            }
            catch (Exception error)
            {
                if (_dialogClosed)
                    return;

                // Only InvalidOperationException messages are shown as written; any other error
                // gets a generic text.
                exportModel.ErrorMessage = error is InvalidOperationException
                    ? error.Message
                    : "Could not validate account access. Please try again.";
                return;
            }
            finally
            {
                if (sender is Button enabledButton)
                    enabledButton.IsEnabled = true;
            }

            // Not awaited: the dialog closes right away while the export continues, and its
            // progress arrives through UpdateStatus.
            StartExport(exportModel, actualTrial);
            // Set at once so the app shows an active export; UpdateStatus recomputes it from the
            // list later.
            model.IsExporting = true;
            Step1.IsVisible = false;
            ShowProgressWindow();
            Close(null, null);
        }
        catch (Exception ex)
        {
            App.Log.Error($"Error starting the Export process: {ex.Message}");

        }
    }

    /// <summary>
    /// Output pixel size plus the FFmpeg filter chain that produces it.
    /// </summary>
    private sealed class ExportVideoPlan
    {
        public Avalonia.Size VideoSize { get; init; }
        public string VideoFilter { get; init; } = string.Empty;
    }

    /// <summary>
    /// Cover scales up and crops to fill the frame; Contain scales down and pads with borders.
    /// </summary>
    private enum ResizeMode
    {
        Cover,
        Contain
    }

    /// <summary>
    /// Takes one of three paths. Non-default framing returns early and ignores aspectRatio and
    /// resizeMode. A square, 4:5 or 9:16 story aspect reshapes the size and forces Cover. Otherwise
    /// the requested resizeMode applies.
    /// </summary>
    private static ExportVideoPlan BuildExportVideoPlan(
        string selectedScale,
        ResizeMode resizeMode = ResizeMode.Contain,
        StoryAspectRatio aspectRatio = StoryAspectRatio.Source,
        int rotationDegrees = 0,
        VideoFraming? framing = null)
    {
        var outputSize = ParseVideoSizeFromScale(selectedScale);
        int width = MakeEven((int)outputSize.Width);
        int height = MakeEven((int)outputSize.Height);
        // The source framing goes as the player applies it: its canvas, at the turned size, fitted
        // within the chosen resolution, then its crop, flips, fit or fill and transform.
        if (framing != null && framing != VideoFraming.Default)
        {
            // For a normalized rotation that is not a multiple of 180 the box is swapped, e.g.
            // 1920x1080 turned by 90 gives a 1080x1920 box.
            var (boxWidth, boxHeight) = VideoOrientation.Normalize(rotationDegrees) % 180 == 0 ? (width, height) : (height, width);
            var (canvasWidth, canvasHeight) = framing.Canvas(boxWidth, boxHeight);
            // The scale never exceeds 1, so the canvas is only shrunk. E.g. a 2160x2160 canvas in
            // a 1920x1080 box gives min(1, 0.889, 0.5) = 0.5, which is 1080x1080.
            var fit = Math.Min(1, Math.Min((double)boxWidth / canvasWidth, (double)boxHeight / canvasHeight));
            (width, height) = (MakeEven((int)(canvasWidth * fit)), MakeEven((int)(canvasHeight * fit)));
            return new ExportVideoPlan
            {
                VideoSize = new Avalonia.Size(width, height),
                VideoFilter = framing.Filter(width, height, rotationDegrees)
            };
        }
        if (aspectRatio is StoryAspectRatio.Square1x1
            or StoryAspectRatio.Portrait4x5
            or StoryAspectRatio.Vertical9x16)
        {
            // Keeps the short side and derives the long one with integer math. From 1920x1080:
            // square gives 1080x1080, 4:5 gives 1080x1350, and 9:16 gives 1080x1920.
            int shortSide = MakeEven(Math.Min(width, height));
            (width, height) = aspectRatio switch
            {
                StoryAspectRatio.Square1x1 => (shortSide, shortSide),
                StoryAspectRatio.Portrait4x5 => (shortSide, MakeEven(shortSide * 5 / 4)),
                _ => (shortSide, MakeEven(shortSide * 16 / 9))
            };
            // Cover is forced so the source fills the new shape by cropping instead of being
            // padded.
            resizeMode = ResizeMode.Cover;
        }
        // force_original_aspect_ratio=increase scales until both sides cover the target and crop
        // trims the centre. decrease scales until both fit and pad centres the picture. setsar=1
        // sets square pixels. The fallback arm matches Contain.
        string resizeFilter = resizeMode switch
        {
            ResizeMode.Cover =>
                $"scale={width}:{height}:force_original_aspect_ratio=increase," +
                $"crop={width}:{height}," +
                "setsar=1",

            ResizeMode.Contain =>
                $"scale={width}:{height}:force_original_aspect_ratio=decrease," +
                $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2," +
                "setsar=1",

            _ =>
                $"scale={width}:{height}:force_original_aspect_ratio=decrease," +
                $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2," +
                "setsar=1"
        };

        return new ExportVideoPlan
        {
            VideoSize = new Avalonia.Size(width, height),
            VideoFilter = VideoOrientation.ApplyBeforeResize(resizeFilter, rotationDegrees)
        };
    }

    /// <summary>
    /// Expects exactly two non-empty integer parts, e.g. "1920:1080"; anything else throws
    /// InvalidOperationException, which Export shows as an error. Odd parts are rounded down, so
    /// "2704:1521" gives 2704x1520.
    /// </summary>
    private static Avalonia.Size ParseVideoSizeFromScale(string scale)
    {
        var parts = scale.Split(':', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 2)
            throw new InvalidOperationException("Invalid export scale: " + scale);

        if (!int.TryParse(parts[0], out int width))
            throw new InvalidOperationException("Invalid export width: " + scale);

        if (!int.TryParse(parts[1], out int height))
            throw new InvalidOperationException("Invalid export height: " + scale);

        // Make them even for H.264 safety
        width = MakeEven(width);
        height = MakeEven(height);

        return new Avalonia.Size(width, height);
    }

    /// <summary>
    /// Zero or negative becomes 2, and odd values drop by one, e.g. 1521 becomes 1520.
    /// </summary>
    private static int MakeEven(int value)
    {
        if (value <= 0)
            return 2;

        return value % 2 != 0
            ? value - 1
            : value;
    }

    // PNG sequence, alpha MOV, WebM, and chroma-key export all run through
    // the exporter. Alpha-matte export adds a second pass that renders the
    // alpha matte next to the overlay.
    private async void StartExport(ExportDialogViewModel exportModel, bool exportIsTrial)
    {
        // Runs the export end to end; as an async void method it reports every outcome only
        // through ExportingFiles, as Finished, Cancelled or Fail. The finally unhooks
        // cancellation, removes the token entry and disposes the source whatever happened.
        var insights = DesktopInsights.Client;
        var sw = Stopwatch.StartNew();
        insights?.Track("export_started");

        // This id ties together the list entry, its cancellation source and the exporter's
        // progress events.
        var id = Guid.NewGuid();
        ExportModel? model = null;
        CancellationTokenSource? cts = null;

        try
        {
            var outputKind = exportModel.SelectedOutput?.Kind ?? ExportOutputKind.VideoWithWidgets;
            string exportBase = NormalizeExportBaseName(exportModel.NewFileName);
            // Resolved to an absolute directory path before it is handed to the exporter.
            var resourcePath = new DirectoryInfo(Path.GetFullPath(App.ViewModel.ResxDir)).FullName;
            string sourceVideoPath = App.ViewModel.SelectedGalleryItem?.EffectiveVideoFilePath
                ?? throw new InvalidOperationException("No source video is selected.");
            if (cbResolutions.SelectedItem is not ComboBoxItem { Tag: Avalonia.Size selectedResolution })
                throw new InvalidOperationException("No export resolution is selected.");

            // The plan is rebuilt from the current selection with the same inputs Export just
            // validated, so both arrive at the same size.
            string selectedScale = $"{(int)selectedResolution.Width}:{(int)selectedResolution.Height}";
            var exportPlan = BuildExportVideoPlan(
                selectedScale,
                ResizeMode.Contain,
                App.ViewModel?.TL?.ViewModel?.ActiveStoryPlan?.Treatment.AspectRatio
                    ?? StoryAspectRatio.Source,
                App.ViewModel?.SelectedGalleryItem?.VideoRotationDegrees ?? 0,
                App.ViewModel?.SelectedGalleryItem?.Framing);
            // The JSON round trip produces a separate copy of the widget settings, so the export
            // works from a snapshot; a null result becomes an empty list.
            var widgetConfig = JsonConvert
                .DeserializeObject<List<WidgetConfig>>(JsonConvert.SerializeObject(App.ViewModel.WidgetConfigs))
                ?? new List<WidgetConfig>();
            // Source-time spans of the base clips, e.g. SourceStart 10 s with Duration 5 s gives
            // (10, 15); empty when the timeline chain is missing.
            var keepSegments = App.ViewModel?.TL?.ViewModel?.Tracks
                .Where(track => track.IsBaseVideo)
                .SelectMany(track => track.Clips)
                .Select(clip => (clip.SourceStart.TotalSeconds,
                                 (clip.SourceStart + clip.Duration).TotalSeconds))
                .ToList() ?? new List<(double Start, double End)>();
            var destination = BuildExportDestination(exportModel.SelectedFolder!, exportBase, outputKind);

            // Added to the shared list before any work starts so the status dialog shows the entry
            // from the beginning.
            model = new ExportModel
            {
                Id = id,
                Name = destination.DisplayName,
                OutputPath = destination.DisplayPath,
                Status = ExportStatus.InProgress
            };
            App.ViewModel.ExportingFiles.Add(model);

            cts = new CancellationTokenSource();
            // Registered before the first await so a cancel from the list can find it at any
            // point.
            _exportTokens[id] = cts;
            model.OnCancellationRequested += CancellationRequested;

            // SaveCurrent reads the main window's view model, which only the UI thread may touch.
            if (outputKind == ExportOutputKind.ProjectPackage)
                ProjectPackageService.SaveCurrent(destination.PrimaryPath);
            else if (outputKind == ExportOutputKind.OverlayWithAlphaMatte)
            {
                // The two passes run one after the other, mapped to 0–50 and 50–100 percent. The
                // matte pass starts only if the overlay pass returns normally, and SecondaryPath
                // is always set for this output kind.
                await RunExporterAsync(
                    id,
                    cts.Token,
                    ExportOutputKind.OverlayWithAlphaMatte,
                    destination.PrimaryPath,
                    sourceVideoPath,
                    resourcePath,
                    exportPlan,
                    widgetConfig,
                    keepSegments,
                    exportModel.ChromaColor,
                    exportIsTrial,
                    progressStart: 0,
                    progressSpan: 50);

                await RunExporterAsync(
                    id,
                    cts.Token,
                    ExportOutputKind.AlphaMatte,
                    destination.SecondaryPath!,
                    sourceVideoPath,
                    resourcePath,
                    exportPlan,
                    widgetConfig,
                    keepSegments,
                    exportModel.ChromaColor,
                    exportIsTrial,
                    progressStart: 50,
                    progressSpan: 50);
            }
            else
            {
                // A PNG sequence writes into its own folder, which for this kind is DisplayPath,
                // so that folder is created first.
                if (outputKind == ExportOutputKind.TransparentPngSequence)
                    Directory.CreateDirectory(destination.DisplayPath);
                await RunExporterAsync(
                    id,
                    cts.Token,
                    outputKind,
                    destination.PrimaryPath,
                    sourceVideoPath,
                    resourcePath,
                    exportPlan,
                    widgetConfig,
                    keepSegments,
                    exportModel.ChromaColor,
                    exportIsTrial,
                    progressStart: 0,
                    progressSpan: 100);
            }

            // Marked Finished only after every pass has returned, since RunExporterAsync itself
            // reports Finished events as in progress.
            UpdateStatus(id, ExportStatus.Finished, 100);
            insights?.Track("export_completed", sw.Elapsed.TotalSeconds);
            insights?.ExportCompleted();
        }
        catch (OperationCanceledException)
        {
            // Covers both token-driven cancellation and a Cancelled result, which RunExporterAsync
            // converts into this exception.
            UpdateStatus(id, ExportStatus.Cancelled);
            insights?.Track("export_cancelled", sw.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            // The exception message becomes the entry's status text in the list.
            App.Log.Error($"Error starting the Export process: {ex.Message}");
            DesktopInsights.RecordError(ex);
            insights?.Track("export_failed", sw.Elapsed.TotalSeconds);
            UpdateStatus(id, ExportStatus.Fail, message: ex.Message);
        }
        finally
        {
            // Unhooked so later cancel requests on a finished entry no longer reach this dialog.
            if (model != null)
                model.OnCancellationRequested -= CancellationRequested;
            _exportTokens.Remove(id);
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Builds an exporter, listens only to progress events carrying this id, and runs Execute on a
    /// pool thread. It then throws OperationCanceledException on cancellation and
    /// InvalidOperationException unless a Finished event arrived, passing on the first message
    /// reported.
    /// </summary>
    private async Task RunExporterAsync(
        Guid id,
        CancellationToken token,
        ExportOutputKind outputKind,
        string outputPath,
        string sourceVideoPath,
        string resourcePath,
        ExportVideoPlan exportPlan,
        IReadOnlyList<WidgetConfig> widgetConfigs,
        IReadOnlyList<(double Start, double End)> keepSegments,
        string chromaColor,
        bool exportIsTrial,
        double progressStart,
        double progressSpan)
    {
        // ExportFolder is the directory of the output path, which for a PNG sequence is the
        // sequence folder.
        var exporter = new JalneTro.Exporter.Exporter
        {
            Id = id,
            ExportNewFile = outputPath,
            ExportFolder = Path.GetDirectoryName(outputPath) ?? string.Empty,
            ExportOriginalFile = sourceVideoPath,
            ProjectVideoFile = App.ViewModel?.SelectedGalleryItem?.VideoFilePath,
            ResxBasePath = resourcePath,
            VideoFilter = exportPlan.VideoFilter,
            VideoSize = exportPlan.VideoSize,
            WidgetConfigs = widgetConfigs,
            KeepSegments = keepSegments,
            IsTrial = exportIsTrial,
            IsStabilize = false,
            StoryPlan = App.ViewModel?.TL?.ViewModel?.ActiveStoryPlan,
            SpeedPlan = App.ViewModel?.TL?.ViewModel?.ActiveSpeedPlan,
            VideoEffects = App.ViewModel?.TL?.ViewModel?.CurrentVideoEffects ?? Array.Empty<TimedVideoEffect>(),
            CutTransitions = App.ViewModel?.TL?.ViewModel?.ActiveCutTransitions ?? Array.Empty<TimedCutTransition>(),
            // One span per kept base clip, in source time like KeepSegments.
            ClipAudio = App.ViewModel?.TL?.ViewModel?.Tracks.Where(track => track.IsBaseVideo).SelectMany(track => track.Clips)
                .Select(clip => new JalneTro.Rendering.ClipAudioSpan(clip.SourceStart.TotalSeconds,
                    (clip.SourceStart + clip.Duration).TotalSeconds, clip.Audio ?? JalneTro.Rendering.ClipAudioSettings.Default))
                .ToList() ?? new List<JalneTro.Rendering.ClipAudioSpan>(),
            OutputKind = outputKind,
            ChromaColor = chromaColor
        };
        // Starts as InProgress, so a run that returns without any Finished event counts as failed.
        ExportStatus finalStatus = ExportStatus.InProgress;
        string? failure = null;
        // Maps pass progress into the overall range; e.g. start 50, span 50 and 40 percent give
        // 70.
        EventHandler<ProgressEventArgs> progressHandler = (_, e) =>
        {
            if (e.Id != id) return;
            // Keeps the first non-null message of any event, not only of a failure.
            failure ??= e.Message;
            if (e.ProgressState is
                ExportStatus.Fail or
                ExportStatus.Cancelled)
            {
                // Fail or Cancelled is shown immediately; the throw after Execute returns then
                // ends the export.
                finalStatus = e.ProgressState;
                UpdateStatus(id, e.ProgressState,
                    progressStart + progressSpan * e.Percentage / 100.0);
                return;
            }
            // Finished is only remembered here and still shown as in progress, because another
            // pass may follow.
            if (e.ProgressState == ExportStatus.Finished)
                finalStatus = ExportStatus.Finished;
            UpdateStatus(
                id,
                ExportStatus.InProgress,
                progressStart + progressSpan * e.Percentage / 100.0);
        };
        exporter.ProgressChanged += progressHandler;
        try
        {
            // If the token is already cancelled, the task never starts and the await throws
            // OperationCanceledException.
            await Task.Run(() => exporter.Execute(token), token);
        }
        finally { exporter.ProgressChanged -= progressHandler; }
        // A cancel that arrives while Execute runs surfaces as cancellation even if Execute
        // returned normally, so StartExport records Cancelled rather than Fail.
        token.ThrowIfCancellationRequested();
        if (finalStatus != ExportStatus.Finished)
            throw new InvalidOperationException(
                failure ?? $"{outputKind} export failed.");
    }

    /// <summary>
    /// DisplayName and DisplayPath label the list entry, PrimaryPath goes to the exporter, and
    /// SecondaryPath is set only for the alpha-matte second pass.
    /// </summary>
    private sealed record ExportDestination(
        string DisplayName,
        string DisplayPath,
        string PrimaryPath,
        string? SecondaryPath = null);

    /// <summary>
    /// Chooses file names by suffix and extension, e.g. base "Trip" with ChromaOverlay gives
    /// folder/Trip_chroma.mp4; kinds without their own arm, such as VideoWithWidgets, get a plain
    /// .mp4.
    /// </summary>
    private static ExportDestination BuildExportDestination(
        string folder,
        string baseName,
        ExportOutputKind outputKind) => outputKind switch
    {
        ExportOutputKind.TransparentPngSequence => BuildPngDestination(folder, baseName),
        ExportOutputKind.TransparentMov => BuildSingleFileDestination(folder, baseName + "_overlay", ".mov"),
        ExportOutputKind.TransparentWebM => BuildSingleFileDestination(folder, baseName + "_overlay", ".webm"),
        ExportOutputKind.ProRes4444 => BuildSingleFileDestination(folder, baseName + "_prores4444", ".mov"),
        ExportOutputKind.ChromaOverlay => BuildSingleFileDestination(folder, baseName + "_chroma", ".mp4"),
        ExportOutputKind.ProjectPackage => BuildSingleFileDestination(folder, baseName, ".jalnetro"),
        ExportOutputKind.OverlayWithAlphaMatte => BuildAlphaMatteDestination(folder, baseName),
        _ => BuildSingleFileDestination(folder, baseName, ".mp4")
    };

    private static ExportDestination BuildPngDestination(string folder, string baseName)
    {
        // The primary path is a frame pattern in which %06d becomes a six-digit zero-padded frame
        // number, e.g. Trip_png/frame_000001.png.
        string directory = Path.Combine(folder, baseName + "_png");
        return new(baseName + " — PNG sequence", directory,
            Path.Combine(directory, "frame_%06d.png"));
    }

    private static ExportDestination BuildSingleFileDestination(
        string folder, string baseName, string extension)
    {
        // For a single file, the display path and the exporter's path are the same.
        string path = Path.Combine(folder, baseName + extension);
        return new(Path.GetFileName(path), path, path);
    }

    private static ExportDestination BuildAlphaMatteDestination(string folder, string baseName)
    {
        // The overlay and the matte are separate .mp4 files side by side, and the entry points at
        // the folder that holds both.
        string overlay = Path.Combine(folder, baseName + "_overlay.mp4");
        string matte = Path.Combine(folder, baseName + "_alpha.mp4");
        return new(baseName + " — overlay + alpha matte", folder, overlay, matte);
    }

    /// <summary>
    /// Trims the input and drops any directory part and the last extension, e.g. " clip.final.mp4 "
    /// gives "clip.final". Null, blank or ".mp4" all fall back to "Export".
    /// </summary>
    internal static string NormalizeExportBaseName(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName?.Trim());
        return string.IsNullOrWhiteSpace(name) ? "Export" : name;
    }

    /// <summary>
    /// Subscribed per ExportModel. It cancels the export's token if the export is still registered,
    /// marks the entry Cancelled at once, and recomputes IsExporting.
    /// </summary>
    private void CancellationRequested(object? sender, EventArgs e)
    {
        if (sender is ExportModel model)
        {
            if (_exportTokens.TryGetValue(model.Id, out var c))
                c.Cancel();

            UpdateStatus(model.Id, ExportStatus.Cancelled);

            App.ViewModel.IsExporting = App.ViewModel.ExportingFiles
                .Any(x => x.Status == ExportStatus.InProgress);

        }
    }

    /// <summary>
    /// Posts the change to the UI thread without waiting and does nothing if the id is no longer
    /// listed. A negative pct leaves the percentage as it was, and a null message keeps the old
    /// text. IsExporting is then recomputed over all entries.
    /// </summary>
    private void UpdateStatus(Guid id, ExportStatus status, double pct = -1, string? message = null)
    {
        _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var export = App.ViewModel.ExportingFiles.Where(x => x.Id == id).FirstOrDefault();
            if (export != null)
            {
                if (pct > -1)
                {
                    export.Percentage = pct;
                }

                export.Status = status;
                if (message != null)
                    export.StatusMessage = message;

                App.ViewModel.IsExporting = App.ViewModel.ExportingFiles
                    .Any(x => x.Status == ExportStatus.InProgress);
            }
        });
    }

    /// <summary>
    /// Closes the export dialog window
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Close(object? sender, RoutedEventArgs e)
    {
        (Parent as Window).Close();
        // Close casts Parent to Window and dereferences it, so the dialog must be hosted directly
        // in a Window; the main view model's OpacityGrid is hidden afterwards.
        App.ViewModel.OpacityGrid.IsVisible = false;
    }
    /// <summary>
    /// Shows progress window
    /// </summary>
    private void ShowProgressWindow()
    {
        // Opens the status dialog in a borderless, non-resizable window sized to its content and
        // centred on the main window.
        var exportControl = new ExportStatusDialog();

        var window = new Window
        {
            Content = exportControl,
            ShowInTaskbar = false,

            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowDecorations = Avalonia.Controls.WindowDecorations.BorderOnly,
            CanResize = false,

            SizeToContent = SizeToContent.WidthAndHeight
        };

        // Not awaited, so this returns immediately after opening the window and Export can go on
        // to close the dialog.
        window.ShowDialog(App.MainWindow);

        App.ViewModel.OpacityGrid.IsVisible = true;
    }

    /// <summary>
    /// Stabilise
    /// </summary>
    /// <param name="onCompleted"></param>
    public static void CreateStabVideo(Action<bool> onCompleted)
    {
        // The app's own folder, also when the dotnet host runs it.
        string appPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Exporter.exe");

        // Launches Exporter.exe from the app folder with "stabilize", the video path and a new
        // Guid, and returns right after start. Output lines decide the result: the same Guid calls
        // onCompleted(true), "0" or "-1" call onCompleted(false), and other lines are ignored. The
        // callback runs on the thread reading output, not on the UI thread.
        string videoPath = App.ViewModel.SelectedGalleryItem.VideoFilePath;
        var id = Guid.NewGuid();
        // Shell execution must be off for standard output and error to be redirected.
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,

            RedirectStandardOutput = true,
            RedirectStandardError = true,

            FileName = appPath
        };
        // ArgumentList passes each value as its own argument, so a video path with spaces arrives
        // intact.
        psi.ArgumentList.Add("stabilize");
        psi.ArgumentList.Add(videoPath);
        psi.ArgumentList.Add(id.ToString());

        var process = new Process
        {
            StartInfo = psi
        };
        process.ErrorDataReceived += (sender, e) =>
        {
            var err = e.Data;
        };
        process.OutputDataReceived += (sender, e) =>
        {
            var outStr = e.Data;
            if (outStr != null)
            {
                // The Guid is tested first; the numeric lines "0" and "-1" never parse as a Guid,
                // so these cases cannot overlap.
                if (Guid.TryParse(outStr, out Guid tempId) && tempId == id)
                    onCompleted.Invoke(true);
                else if (int.TryParse(outStr, out int exitCode) && exitCode == 0)
                    onCompleted.Invoke(false);
                else if (int.TryParse(outStr, out exitCode) && exitCode == -1)
                    onCompleted.Invoke(false);
            }
        };
        // The asynchronous line readers can only begin after Start, and output events fire only
        // once they are running.
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
    }
}
