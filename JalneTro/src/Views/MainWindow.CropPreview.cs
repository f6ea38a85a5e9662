/*
 * Shows a still frame of the selected video in the crop editor, or swaps a fresh frame into an
 * editor that is already open. OpenCropPreviewAsync checks the player state, pauses playback when
 * opening, and decodes the frame at the current position on a worker thread. The shared
 * cropFrameRequest field holds the newest request, so a newer call cancels an older one. The
 * cropItem field records which gallery item the editor is showing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Alvilix.Metrics;
using JalneTro.ViewModels;
using JalneTro.Models;
using JalneTro.Helpers;

namespace JalneTro.Views
{
    public partial class MainWindow : Window
    {
        private sealed record TelemetrySuggestionInput(GalleryItem Item, string Path, double DurationSeconds,
            SpeedEnhancementSource? Gps);

        private sealed record PreparedCut(
            TimedCutTransition Cut,
            List<TransitionSample.Frame> Outgoing,
            List<TransitionSample.Frame> Incoming);

        private async Task OpenCropPreviewAsync(bool opening = true)
        {
            GalleryItem? item = App.ViewModel?.SelectedGalleryItem;
            Alvilix.ME.MediaElement? media = App.ViewModel?.MediaElement;
            // With opening false this only refreshes, so it goes on only when the editor already
            // shows the selected item.
            if (!opening && !ReferenceEquals(cropItem, item))
                return;
            if (item is null || media is null || !media.IsOpen || !media.HasVideo || media.IsChanging ||
                media.Source is not { } source || VideoSwitchCover.IsVisible || _isRotatingVideo)
                return;

            // The using disposes this token source when the method returns, so the field may
            // briefly hold a disposed source until the finally block clears it.
            cropFrameRequest?.Cancel();
            using CancellationTokenSource request = new();
            cropFrameRequest = request;
            if (opening)
            {
                adjustCropButton.Classes.Set("active", true);
                CropPreviewLoading.IsVisible = true;
                CropEditor.IsVisible = true;
                RefreshButtons();
            }
            try
            {
                if (opening && media.IsPlaying)
                    await media.Pause();

                string? path = GetCropSourcePath(source);
                if (path is null)
                    return;
                // The player's actual position is used when it has one, and the requested position
                // otherwise.
                TimeSpan position = media.ActualPosition ?? media.Position;
                (PixelSize size, byte[] pixels) = await Task.Run(
                    () => ReadCropFrame(path, position, request.Token), request.Token);
                // Player state can change during the await, so the decoded frame is dropped if the
                // selection, source or player state no longer matches.
                if (request.IsCancellationRequested || item != App.ViewModel?.SelectedGalleryItem ||
                    !Equals(source, media.Source) || !media.IsOpen || media.IsChanging || _isRotatingVideo)
                    return;

                WriteableBitmap bitmap = CreateCropBitmap(size, pixels);
                // A refresh swaps only the bitmap, leaving the editor's crop, rotation and flip
                // settings as they are.
                if (!opening)
                {
                    CropEditor.ReplaceFrame(bitmap);
                    return;
                }
                Alvilix.ME.Common.VideoFraming framing = CurrentFraming;
                int degrees = item.VideoRotationDegrees;
                // The stored insets are first rotated by the item's rotation and then mirrored by
                // the flip flags, so they match the frame as it is displayed.
                Thickness visibleInsets = MirrorInsets(RotateInsets(
                    new(framing.Left, framing.Top, framing.Right, framing.Bottom), degrees), framing);
                CropEditor.ShowFrame(bitmap, visibleInsets, degrees, framing.FlipHorizontal, framing.FlipVertical);
                cropItem = item;
                CropPreviewLoading.IsVisible = false;
                CropEditor.Focus();
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                App.Log.Error("Could not open the source crop preview.", ex);
                // The error dialog appears only for a failed open, not for a cancelled or refresh
                // request.
                if (opening && !request.IsCancellationRequested)
                    CxMessageBox.Show(
                        "Could not open the crop preview. Please try again.",
                        icon: MsBox.Avalonia.Enums.Icon.Error);
            }
            finally
            {
                // Only the newest request clears the field, so a stale call cannot clear a newer
                // request.
                if (ReferenceEquals(cropFrameRequest, request))
                {
                    cropFrameRequest = null;
                    // If opening never recorded an item, the editor made visible above is closed
                    // again.
                    if (opening && cropItem is null)
                        CloseCropPreview();
                }
            }
        }
    }
}
