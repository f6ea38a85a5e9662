/*
 * Styles and positions a story title overlay and a fade overlay so they sit inside the area the
 * video actually covers within the media element. It also turns media playback states into a
 * taskbar progress state and shows playback failures in a message box. The stabilization flow
 * stops playback, disables the play button, shows a progress grid and calls
 * ExportDialog.CreateStabVideo. Its completion step, on the UI thread, restores those controls
 * and, when a video was created, opens the "_stab" file beside the source. That completion logic
 * appears in the click handler, in a parameterless overload and in a standalone callback.
 */
using System;
using System.IO;
using Path = System.IO.Path;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.PropertyStore;

using JalneTro.Helpers;
using JalneTro.Common;
using JalneTro.Controls;
using JalneTro.ViewModels;
using JalneTro.Models;
using JalneTro.SourceLoaders;

using PCLUntils;

using FFmpegLib;

using SkiaSharp;

using Itp;

using Alvilix.ME;
using Alvilix.ME.Common;

namespace JalneTro.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Sets background, border, border thickness, corner radius and padding together for each
	/// style, so switching styles leaves no value from the previous one; any style other than
	/// Minimal or AccentBanner gets the default look.
	/// </summary>
	private void ApplyStoryTitleStyle(StoryTitleStyle style)
	{
		switch (style)
		{
			case StoryTitleStyle.Minimal:
				StoryTitleOverlay.Background = Brushes.Transparent;
				StoryTitleOverlay.BorderBrush = Brushes.Transparent;
				StoryTitleOverlay.BorderThickness = new Thickness(0);
				StoryTitleOverlay.CornerRadius = new CornerRadius(0);
				// Minimal drops all visible chrome and keeps only a small 4-unit padding.
				StoryTitleOverlay.Padding = new Thickness(4);
				break;
			case StoryTitleStyle.AccentBanner:
				StoryTitleOverlay.Background = new SolidColorBrush(Color.Parse("#D9152232"));
				StoryTitleOverlay.BorderBrush = new SolidColorBrush(Color.Parse("#FF2B91F8"));
				// The accent banner draws its border on the left edge only.
				StoryTitleOverlay.BorderThickness = new Thickness(3, 0, 0, 0);
				StoryTitleOverlay.CornerRadius = new CornerRadius(2);
				StoryTitleOverlay.Padding = new Thickness(16, 10);
				break;
			default:
				StoryTitleOverlay.Background = new SolidColorBrush(Color.Parse("#B0101722"));
				StoryTitleOverlay.BorderBrush = new SolidColorBrush(Color.Parse("#804DA7FF"));
				// The default look draws its border along the bottom edge only.
				StoryTitleOverlay.BorderThickness = new Thickness(0, 0, 0, 2);
				StoryTitleOverlay.CornerRadius = new CornerRadius(5);
				StoryTitleOverlay.Padding = new Thickness(14, 10);
				break;
		}
	}

	/// <summary>
	/// Works out the uniformly scaled video rectangle inside the media element, then fits both
	/// overlays to it. It returns without changes until the element has a positive size and the
	/// natural video size is known.
	/// </summary>
	private void UpdateStoryOverlayBounds()
	{
		var media = App.ViewModel?.MediaElement;
		if (media == null || media.Bounds.Width <= 0 || media.Bounds.Height <= 0)
			return;

		int videoW = media.NaturalVideoWidth;
		int videoH = media.NaturalVideoHeight;
		if (videoW <= 0 || videoH <= 0)
			return;

		// The scale that fits the whole video is the smaller ratio. Example: element 1000x600 and
		// video 1920x1080 give min(0.5208, 0.5556) = 0.5208, so the display is 1000x562.5 with
		// offsetX 0 and offsetY 18.75.
		double scale = Math.Min(media.Bounds.Width / videoW, media.Bounds.Height / videoH);
		double displayW = videoW * scale;
		double displayH = videoH * scale;
		double offsetX = (media.Bounds.Width - displayW) / 2;
		double offsetY = (media.Bounds.Height - displayH) / 2;

		// Left/Top alignment makes the margin act as an absolute offset from the element's
		// top-left corner.
		StoryFadeOverlay.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
		StoryFadeOverlay.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
		StoryFadeOverlay.Width = displayW;
		StoryFadeOverlay.Height = displayH;
		StoryFadeOverlay.Margin = new Thickness(offsetX, offsetY, 0, 0);

		// The insets keep the title clear of the video edge; in the example they are 45
		// horizontally and about 42.19 vertically.
		double inset = displayW * 0.045;
		double verticalInset = displayH * 0.075;
		// The position falls back to BottomLeft when there is no view model, timeline, active plan
		// or title position.
		var position = App.ViewModel?.TL?.ViewModel?.ActiveStoryPlan?.Treatment.TitlePosition ?? StoryTitlePosition.BottomLeft;
		// The center positions set neither left nor right (nor top nor bottom), so that axis falls
		// through to Center.
		bool alignLeft = position is StoryTitlePosition.TopLeft or StoryTitlePosition.CenterLeft or StoryTitlePosition.BottomLeft;
		bool alignRight = position is StoryTitlePosition.TopRight or StoryTitlePosition.CenterRight or StoryTitlePosition.BottomRight;
		bool alignTop = position is StoryTitlePosition.TopLeft or StoryTitlePosition.TopCenter or StoryTitlePosition.TopRight;
		bool alignBottom = position is StoryTitlePosition.BottomLeft or StoryTitlePosition.BottomCenter or StoryTitlePosition.BottomRight;

		StoryTitleOverlay.HorizontalAlignment = alignLeft
			? Avalonia.Layout.HorizontalAlignment.Left
			: alignRight
				? Avalonia.Layout.HorizontalAlignment.Right
				: Avalonia.Layout.HorizontalAlignment.Center;
		StoryTitleOverlay.VerticalAlignment = alignTop
			? Avalonia.Layout.VerticalAlignment.Top
			: alignBottom
				? Avalonia.Layout.VerticalAlignment.Bottom
				: Avalonia.Layout.VerticalAlignment.Center;
		// Only the anchored side gets a margin: the letterbox offset plus the inset. A centered
		// axis keeps zero on both sides. In the example, BottomLeft gives left 45 and bottom 18.75
		// + 42.19 ≈ 60.94.
		StoryTitleOverlay.Margin = new Thickness(
			alignLeft ? offsetX + inset : 0,
			alignTop ? offsetY + verticalInset : 0,
			alignRight ? offsetX + inset : 0,
			alignBottom ? offsetY + verticalInset : 0);
		// The title may use 72% of the displayed width but never less than 180; 1000 gives 720,
		// while 200 gives 180 rather than 144.
		StoryTitleOverlay.MaxWidth = Math.Max(180, displayW * 0.72);
	}
	
    /// <summary>
    /// Play shows normal progress only for seekable media and indeterminate progress otherwise.
    /// Manual and Pause both show as paused, and Stop or any other state clears the indicator.
    /// </summary>
    private void OnMediaStateChanged(object sender, MediaStateChangedEventArgs e)
        {
            var media = sender as MediaElement;

            var vm = App.ViewModel;
                       
            switch (e.MediaState)
            {
                case MediaPlaybackState.Play:
                    vm.PlaybackProgressState = media.IsSeekable ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.Indeterminate;
                    break;
                      case MediaPlaybackState.Manual:
                      case MediaPlaybackState.Pause:
                    vm.PlaybackProgressState = TaskbarItemProgressState.Paused;
                    break;
                    case MediaPlaybackState.Stop:
                    vm.PlaybackProgressState = TaskbarItemProgressState.None;
                    break;
                    default:
                        vm.PlaybackProgressState = TaskbarItemProgressState.None;
                        break;
            }

        }

        private void OnMediaFailed(object sender, MediaFailedEventArgs e)
        {
            // Only a TimeoutException is labelled "Timeout"; every other exception is "General",
            // and both cases show the exception type and message.
            var errorCause = e.ErrorException is TimeoutException ? "Timeout" : "General";
            CxMessageBox.Show($"Media Failed ({errorCause}): {e.ErrorException.GetType()}\r\n{e.ErrorException.Message}", MsBox.Avalonia.Enums.Icon.Error);
        }

        private void OnPlayerPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Clicking the player surface clears any widget selection.
            UnselectWidgets();
        }

	/// <summary>
	/// Playback is stopped before stabilizing. The button stays disabled and the progress grid
	/// visible until the callback reports back.
	/// </summary>
	private void playBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                App.ViewModel.MediaElement.Stop();
                this.playBtn.IsEnabled = false;
                this.progreessGrid.IsVisible = true;
                ExportDialog.CreateStabVideo((created) =>
                {
                    // The completion callback marshals back to the UI thread before touching
                    // controls.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        this.progreessGrid.IsVisible = false;
                        this.playBtn.IsEnabled = true;
                        if (created)
                        {
                            // The opened path is the source file's folder plus its name with
                            // "_stab" before the extension, e.g. /clips/a.mp4 becomes
                            // /clips/a_stab.mp4.
                            var dir = new DirectoryInfo(App.ViewModel.SelectedGalleryItem.VideoFilePath).Parent.FullName;
                            var name = Path.GetFileNameWithoutExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath) + "_stab";
                            var ext = Path.GetExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath);
                            var destination = Path.Combine(dir, name + ext);
                            // The item is flagged as stabilized before the new file is opened.
                            App.ViewModel.SelectedGalleryItem.IsStabilized = true;
                            App.ViewModel.Commands.OpenCommand.Execute(destination);
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Same sequence as the click handler, but the initial steps run directly on the caller's
        /// thread instead of being dispatched, so callers must already be on the UI thread.
        /// </summary>
        private void playBtn_Click()
        {
            App.ViewModel.MediaElement.Stop();
            this.playBtn.IsEnabled = false;
            this.progreessGrid.IsVisible = true;
            ExportDialog.CreateStabVideo((created) =>
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    this.progreessGrid.IsVisible = false;
                    this.playBtn.IsEnabled = true;
                    if (created)
                    {
                        var dir = new DirectoryInfo(App.ViewModel.SelectedGalleryItem.VideoFilePath).Parent.FullName;
                        var name = Path.GetFileNameWithoutExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath) + "_stab";
                        var ext = Path.GetExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath);
                        var destination = Path.Combine(dir, name + ext);
                        App.ViewModel.SelectedGalleryItem.IsStabilized = true;
                        App.ViewModel.Commands.OpenCommand.Execute(destination);
                    }
                });
            });
        }

        /// <summary>
        /// Same completion steps as the inline callbacks: it re-enables the button, hides the
        /// progress grid and opens the "_stab" file only when created is true.
        /// </summary>
        private void CreateStabVideoCallback(bool created)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                this.progreessGrid.IsVisible = false;
                this.playBtn.IsEnabled = true;
                if (created)
                {
                    var dir = new DirectoryInfo(App.ViewModel.SelectedGalleryItem.VideoFilePath).Parent.FullName;
                    var name = Path.GetFileNameWithoutExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath)+"_stab";
                    var ext = Path.GetExtension(App.ViewModel.SelectedGalleryItem.VideoFilePath);
                    var destination = Path.Combine(dir, name + ext);
                    App.ViewModel.SelectedGalleryItem.IsStabilized = true;
                    App.ViewModel.Commands.OpenCommand.Execute(destination);
                }
            });
        }
}
