/*
 * Provides lazily created commands that open, play, pause, stop and close the view model's media
 * element and run an import, with opening serialized by a one-slot semaphore. OpenMediaPausedAsync
 * reads the element and the selected item's rotation on the UI thread, pauses playback, resets and
 * sets up telemetry, then opens the file. A temporary MediaOpening handler picks hardware decoder
 * candidates and scales the output, and a failed hardware open is retried once with software
 * decoding. The static currentUri links the open path to PlayOrOpenCommand's resume check and to
 * SetupTelemetry. The optional isCurrentSelection callback lets a caller abandon an open once it
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Alvilix.FF.Foundation;
using Alvilix.ME;
using Alvilix.ME.Common;
using Alvilix.Metrics;
using JalneTro.Helpers;

namespace JalneTro.Classes
{
    public class AppCommands
    {
        private DelegateCommand m_OpenCommand = null;
        private DelegateCommand m_PauseCommand = null;
        private DelegateCommand m_PlayCommand = null;
        private DelegateCommand m_StopCommand = null;
        private DelegateCommand m_CloseCommand = null;
        private DelegateCommand m_PlayOrOpenCommand = null;
        private DelegateCommand m_importItemCommand = null;

        // make Open command thread safe - one media open at a time
        private readonly SemaphoreSlim mediaOpenGate = new(1, 1);

        internal AppCommands() { }

        public DelegateCommand OpenCommand
        {
            get
            {
                if (m_OpenCommand == null)
                {
                    // The action starts OpenMediaPausedAsync without awaiting it, so its bool
                    // result is not observed here.
                    m_OpenCommand = new DelegateCommand(
                       (uriString) => { OpenMediaPausedAsync(uriString as string); });
                }

                return m_OpenCommand;
            }
        }

        /// <summary>
        /// Static, so it is shared by every AppCommands instance; it is assigned before the blank
        /// check, so a blank uri still overwrites it.
        /// </summary>
        private static string currentUri;

        /// <summary>
        /// Returns true only if an open succeeded, possibly on the software retry, and
        /// isCurrentSelection, when given, still returns true. A false callback, a blank uri, a
        /// failed open or any exception gives false, and an exception is also shown and logged.
        /// </summary>
        public async Task<bool> OpenMediaPausedAsync(string uriString, Func<bool> isCurrentSelection = null)
        {
            // finish media open in order
            await mediaOpenGate.WaitAsync();
            try
            {
                // Both flags are captured by the MediaOpening closure below, so changing
                // useHardwareDecoding before the second Open changes what the handler offers.
                bool useHardwareDecoding = true;
                bool hasHardwareCandidates = false;

                // Checked before currentUri is assigned, so a superseded request leaves the
                // previous uri in place.
                if (isCurrentSelection?.Invoke() == false)
                    return false;

                currentUri = uriString;
                // empty image
                if (string.IsNullOrWhiteSpace(uriString)) { return false; }

                // media element
                MediaElement m;
                // Both view-model reads happen in one UI-thread dispatch; the rotation falls back
                // to 0 when nothing is selected.
                var (openingMediaElement, galleryRotationDegrees) = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var viewModel = App.ViewModel;
                    return (viewModel.MediaElement, viewModel.SelectedGalleryItem?.VideoRotationDegrees ?? 0);
                });
                m = openingMediaElement;

                // media Uri
                Uri target = new(uriString);

                if (m.IsPlaying) await m.Pause();

                // setup the telemetry
                ResetTelemetry();
                // Reset runs before setup so telemetry starts fresh for the currentUri just
                // assigned.
                await SetupTelemetry();

                // Checked again because the selection may have changed during the awaits above.
                if (isCurrentSelection?.Invoke() == false)
                    return false;

                EventHandler<MediaOpeningEventArgs> onMediaOpening = (_, e) =>
                {
                    // Takes the first stream whose codec type name is "video"; media without one
                    // leaves decoder options and scaling untouched.
                    StreamInfo video = e.Info.Streams
                        .Where(stream => stream.Value.CodecTypeName == "video")
                        .Select(stream => stream.Value)
                        .FirstOrDefault();

                    if (video is null)
                        return;

                    IReadOnlyList<HardwareDeviceInfo> hardwareCandidates = useHardwareDecoding
                        ? PlaybackHardwareSelection.GetCandidates(video.HardwareDevices)
                        : Array.Empty<HardwareDeviceInfo>();

                    // Records whether this attempt offered hardware, which decides below whether a
                    // failed open gets a software retry.
                    hasHardwareCandidates = hardwareCandidates.Count > 0;
                    e.Options.VideoHardwareDevice = null;
                    e.Options.VideoHardwareCandidates = hardwareCandidates;
                    App.Log.Info(
                        "Playback decoder candidates: " +
                        (hasHardwareCandidates
                            ? string.Join(", ", hardwareCandidates.Select(device => device.DeviceTypeName))
                            : "software") + "; " +
                        $"{video.PixelWidth}x{video.PixelHeight}.");

                    int w = video.PixelWidth;
                    int h = video.PixelHeight;
                    m.PlaybackRotationDegrees = galleryRotationDegrees;

                    // Re-compute the rate to maintain resolution etc.
                    m.Scale(m.GetRateFromWidth(w), w, h);
                };
                // Attached only for this open; the inner finally detaches it on every exit, so
                // later opens of the same element do not run this closure with its captured
                // values.
                m.MediaOpening += onMediaOpening;

                try
                {
                    bool openSucceeded = await m.Open(new FileInputStream(target.LocalPath));
                    // Example: candidates were offered and Open returns false, so the element is
                    // closed, hardware is disabled, and the second Open runs the handler again
                    // with an empty list, which logs "software". With no candidates, a failed open
                    // returns false without a retry.
                    if (!openSucceeded && hasHardwareCandidates)
                    {
                        App.Log.Warn("Hardware playback initialization failed; retrying with the software decoder.");
                        await m.Close();
                        useHardwareDecoding = false;
                        if (isCurrentSelection?.Invoke() == false)
                            return false;
                        openSucceeded = await m.Open(new FileInputStream(target.LocalPath));
                    }

                    if (!openSucceeded)
                        return false;

                    // With no callback, success alone decides the result.
                    return isCurrentSelection?.Invoke() ?? true;
                }
                finally
                {
                    m.MediaOpening -= onMediaOpening;
                }
            }
            catch (Exception ex)
            {
                var fullErrorMsg = $"Media Failed: {ex.GetType()}\r\n{ex.Message}";
                CxMessageBox.Show(fullErrorMsg, MsBox.Avalonia.Enums.Icon.Error);
                App.Log.Error(fullErrorMsg);
                return false;
            }
            finally
            {
                // Released here so that every return inside the try and the catch frees the slot
                // for the next queued open.
                mediaOpenGate.Release();
            }
        }

        public DelegateCommand CloseCommand
        {
            get
            {
                if (m_CloseCommand == null)
                {
                    m_CloseCommand = new DelegateCommand( async (args) => await App.ViewModel.MediaElement.Close() );
                }

                return m_CloseCommand;
            }
        }

        public DelegateCommand PauseCommand
        {
            get
            {
                if (m_PauseCommand == null)
                {
                    m_PauseCommand = new DelegateCommand(async (args) => await App.ViewModel.MediaElement.Pause());
                }

                return m_PauseCommand;
            }
        }

        public DelegateCommand PlayCommand
        {
            get
            {
                if (m_PlayCommand == null)
                {
                    m_PlayCommand = new DelegateCommand(async (args) =>
                    {
                        // Telemetry is set up again before each play, using the uri of the last
                        // open attempt.
                        await SetupTelemetry();
                        await App.ViewModel.MediaElement.Play();
                    }
                    );
                }

                return m_PlayCommand;
            }
        }

        public DelegateCommand PlayOrOpenCommand
        {
            get
            {
                if (m_PlayOrOpenCommand == null)
                {
                    Action<object> playOrOpenCmd = async (object openedMediaUri) =>
                    {
                        // compare the method arguement to currently opened - they equal then continue to current media
                        //&& open && paused
                        var checkUri = (openedMediaUri as string)?.ToLower();

                        // Both sides are lowercased, so the comparison ignores case. Playback
                        // resumes only when the same uri is open and paused; anything else goes
                        // through a fresh open.
                        if (!string.IsNullOrEmpty(currentUri) &&
                            checkUri == currentUri.ToLower() &&
                            App.ViewModel.MediaElement.IsOpen && App.ViewModel.MediaElement.IsPaused)
                        {
                            // Clearing the field makes the PlayCommand getter build a new
                            // DelegateCommand before it is executed.
                            m_PlayCommand = null;
                            await PlayCommand.ExecuteAsync();
                        }
                        else
                        {
                            await OpenCommand.ExecuteAsync(openedMediaUri);
                        }
                    };

                    m_PlayOrOpenCommand = new DelegateCommand(playOrOpenCmd);
                }

                return m_PlayOrOpenCommand;
            }
        }

        public DelegateCommand StopCommand
        {
            get
            {
                if (m_StopCommand == null)
                {
                    m_StopCommand = new DelegateCommand(
                        async (args) =>
                        {
                            await App.ViewModel.MediaElement.Stop();
                            // Telemetry is reset only after the stop has completed.
                            ResetTelemetry();
                        } );
                }

                return m_StopCommand;
            }
        }

        public DelegateCommand ImportItemCommand
        {
            get
            {
                if (m_importItemCommand == null)
                {
                    m_importItemCommand = new DelegateCommand(
                        async (arg) => await App.ViewModel._ImportHelper.Import() );
                }

                return m_importItemCommand;
            }
        }

        // Telemetry Start / Stop
        private async Task SetupTelemetry()
        {
            // create the file
            try
            {
                // Failures are shown and logged but not rethrown, so opening or playing carries on
                // without telemetry.
                await Telemetry.Instance.SetupTelemetryAsync(App.ViewModel.ResxDir, currentUri);
            }
            catch (Exception ex)
            {
                string msg = "Error: Can't setup the telemetry.";
                CxMessageBox.Show(msg, MsBox.Avalonia.Enums.Icon.Error);
                App.Log.Error(msg + ex.Message);
            }
        }

        private void ResetTelemetry()
        {
            // Reset errors are only logged, with no message box.
            try { Telemetry.Instance.Reset(); }
            catch (Exception ex) { App.Log.Error("ResetTelemetry() error: " + ex.Message); }
        }
    }
}
