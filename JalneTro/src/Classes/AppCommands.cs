/*
 * Opens, plays, pauses, stops and closes the view model's media element through lazily built
 * commands, and points the telemetry at the media being played. Opening is serialized by a
 * one-slot semaphore, and an optional callback lets an open that is no longer for the current
 * selection give up between its awaits. The static currentUri records the last requested path;
 * PlayOrOpenCommand and SetupTelemetry both read it. Opening tries hardware decoding first and, if
 * that open fails, tries once more with software decoding.
 */
using System;
using System.Linq;
using Alvilix.FF.Foundation;
using PCLUntils;
using MsBox.Avalonia.Enums;
using Avalonia.Threading;
using ReactiveUI;
using JalneTro.Helpers;
using System.Threading;
using System.Threading.Tasks;
using Alvilix.ME.Common;

namespace JalneTro.Classes
{
    public class AppCommands
    {
        // Commands
        private DelegateCommand m_OpenCommand;
        private DelegateCommand m_PauseCommand;
        private DelegateCommand m_PlayCommand;
        private DelegateCommand m_StopCommand;
        private DelegateCommand m_CloseCommand;
        private DelegateCommand m_PlayOrOpenCommand;
        private DelegateCommand m_importItemCommand;
        /// <summary>
        /// Allows one open at a time; a second OpenMediaPausedAsync call waits here until the first
        /// one releases the gate in its outer finally.
        /// </summary>
        private readonly SemaphoreSlim mediaOpenGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Static, so every instance shares it; it is set even for a blank request, which then
        /// clears the previous path.
        /// </summary>
        static string currentUri;

        internal AppCommands()
        {
        }

        public DelegateCommand OpenCommand =>
            m_OpenCommand ?? (m_OpenCommand = new DelegateCommand((object o) =>
            {
                // The task is discarded, so the command returns before the open finishes;
                // exceptions are caught and reported inside OpenMediaPausedAsync.
                _ = OpenMediaPausedAsync(o as string);
            }));

        public async Task<bool> OpenMediaPausedAsync(string uriString, Func<bool> isCurrentSelection = null)
        {
            await mediaOpenGate.WaitAsync();
            try
            {
                // A null callback counts as still current; only an explicit false abandons the
                // request, and this check is repeated after each slow step.
                if (isCurrentSelection?.Invoke() == false)
                {
                    return false;
                }

                currentUri = uriString;

                if (string.IsNullOrWhiteSpace(uriString))
                {
                    return false;
                }

                // View model state is read on the UI thread and returned as a tuple: the element,
                // the selected item's rotation (0 if none) and its framing (Default if none).
                var openingState = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var viewModel = App.ViewModel;
                    return (viewModel.MediaElement,
                        viewModel.SelectedGalleryItem?.VideoRotationDegrees ?? 0,
                        viewModel.SelectedGalleryItem?.Framing ?? VideoFraming.Default);
                });
                var m = openingState.MediaElement;
                // A relative or malformed string makes the Uri constructor throw, which ends in
                // the catch block below.
                Uri target = new Uri(uriString);

                if (m.IsPlaying)
                {
                    await m.Pause();
                }

                if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
                {
                    m.SetAudioPlaybackRanges(null);
                    m.ClipVolume = 1.0;
                }

                // Runs after currentUri is assigned, because SetupTelemetry picks its video from
                // currentUri.
                ResetTelemetry();
                await SetupTelemetry();

                if (isCurrentSelection?.Invoke() == false)
                {
                    return false;
                }

                bool useHardwareDecoding = true;
                bool hasHardwareCandidates = false;
                // A local closure: it reads useHardwareDecoding when the element raises
                // MediaOpening, so the retry below sees false and offers an empty candidate list;
                // it also writes hasHardwareCandidates for the retry check.
                void ConfigureOpenOptions(object sender, MediaOpeningEventArgs e)
                {
                    var video = e.Info.Streams
                        .Where(stream => stream.Value.CodecTypeName == "video")
                        .Select(stream => stream.Value)
                        .FirstOrDefault();
                    // With no video stream the decoder options, rotation, framing and scale are
                    // left as they are.
                    if (video == null)
                    {
                        return;
                    }

                    var candidates = useHardwareDecoding
                        ? PlaybackHardwareSelection.GetCandidates(video.HardwareDevices)
                        : Array.Empty<HardwareDeviceInfo>();
                    hasHardwareCandidates = candidates.Count > 0;
                    e.Options.VideoHardwareDevice = null;
                    e.Options.VideoHardwareCandidates = candidates;
                    App.Log.Info(
                        $"Playback decoder candidates: {(hasHardwareCandidates ? string.Join(", ", candidates.Select(device => device.DeviceTypeName)) : "software")}; " +
                        $"{video.PixelWidth}x{video.PixelHeight}.");

                    int decodedWidth = video.PixelWidth;
                    int decodedHeight = video.PixelHeight;
                    m.PlaybackRotationDegrees = openingState.Item2;
                    m.PlaybackFraming = openingState.Item3;
                    m.Scale(m.GetRateFromWidth(decodedWidth), decodedWidth, decodedHeight);
                }

                // Attached only for this call and detached in the finally, so repeated opens do
                // not stack handlers on the shared element.
                m.MediaOpening += ConfigureOpenOptions;
                try
                {
                    bool opened = await m.Open(new FileInputStream(target.LocalPath));
                    // The retry happens only if hardware devices were actually offered; a failed
                    // open with software decoding returns false right away.
                    if (!opened && hasHardwareCandidates)
                    {
                        App.Log.Warn("Hardware playback initialization failed; retrying with the software decoder.");
                        await m.Close();
                        useHardwareDecoding = false;
                        if (isCurrentSelection?.Invoke() == false)
                        {
                            return false;
                        }
                        opened = await m.Open(new FileInputStream(target.LocalPath));
                    }
                    // Even a successful open reports false if the selection changed while it ran.
                    return opened && (isCurrentSelection?.Invoke() ?? true);
                }
                finally
                {
                    m.MediaOpening -= ConfigureOpenOptions;
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user, logged and returned as false; the semaphore is
                // still released in the finally.
                string msg = $"Media Failed: {ex.GetType()}\r\n{ex.Message}";
                CxMessageBox.Show(msg, Icon.Error);
                App.Log.Error(msg);
                return false;
            }
            finally
            {
                mediaOpenGate.Release();
            }
        }

        public DelegateCommand CloseCommand =>
            m_CloseCommand ?? (m_CloseCommand = new DelegateCommand(async(object o) =>
            {
                await App.ViewModel.MediaElement.Close();
            }));

        public DelegateCommand PauseCommand =>
            m_PauseCommand ?? (m_PauseCommand = new DelegateCommand(async(object o) =>
            {
                await App.ViewModel.MediaElement.Pause();
            }));

        public DelegateCommand PlayCommand =>
            m_PlayCommand ?? (m_PlayCommand = new DelegateCommand(async(object o) =>
            {
                await SetupTelemetry();
                App.ViewModel.TL?.ViewModel?.SyncAudioPlaybackRanges();
                await App.ViewModel.PlayTimelineAsync(App.ViewModel.MediaElement);
            }));

        public DelegateCommand PlayOrOpenCommand =>
            m_PlayOrOpenCommand ?? (m_PlayOrOpenCommand = new DelegateCommand(async (object o) =>
            {
                string what = (o as string)?.ToLower();
                var vm = App.ViewModel;

                // The path comparison ignores case. Only the same path, already open and paused,
                // is resumed. Anything else, including a non-string argument (what is null), is
                // routed to OpenCommand.
                if (!string.IsNullOrEmpty(currentUri) && what == currentUri.ToLower() && vm.MediaElement.IsOpen && vm.MediaElement.IsPaused)
                {
                    // Clearing the cached field makes the PlayCommand getter build a new command
                    // instance before it runs.
                    m_PlayCommand = null;
                    await PlayCommand.ExecuteAsync();
                }
                else
                {
                    await OpenCommand.ExecuteAsync(o);
                }
            }));

        public DelegateCommand StopCommand =>
            m_StopCommand ?? (m_StopCommand = new DelegateCommand(async (object o) =>
            {
                await App.ViewModel.MediaElement.Stop();
                // The stop is awaited first, then the telemetry is reset.
                ResetTelemetry();
            }));

        public DelegateCommand ImportItemCommand =>
            m_importItemCommand ?? (m_importItemCommand = new DelegateCommand(async (arg) =>
            {
                await App.ViewModel._ImportHelper.Import();
            }));


        private async Task SetupTelemetry()
        {
            // Errors are shown and logged but not rethrown, so PlayCommand and
            // OpenMediaPausedAsync continue after a telemetry failure.
            try
            {
                // The stabilized copy plays with the GPS track kept under the project's video.
                var item = App.ViewModel.SelectedGalleryItem;
                await Alvilix.Metrics.Telemetry.Instance.SetupTelemetryAsync(App.ViewModel.ResxDir,
                    item != null && currentUri == item.StabilizedVideoFilePath ? item.VideoFilePath : currentUri);
            }
            catch (Exception ex)
            {
                string msg = "Error: Can't setup the telemetry.";
                CxMessageBox.Show(msg, Icon.Error);
                App.Log.Error(msg + ex.Message);
            }
        }

        private void ResetTelemetry()
        {
            // Unlike SetupTelemetry, a failure here is only logged and no dialog is shown.
            try
            {
                Alvilix.Metrics.Telemetry.Instance.Reset();
            }
            catch (Exception ex)
            {
                App.Log.Error("ResetTelemetry() error: " + ex.Message);
            }
        }

    }
}
