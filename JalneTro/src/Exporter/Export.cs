/*
 * Runs one transcode and turns its outcome into progress events. Run copies its settings onto a
 * Transcoder and forwards that transcoder's progress events as its own while it executes. It then
 * reports Finished, Error, Cancelled or Fail, depending on the return code, the output check and
 * any exception. IsValidExport judges success by checking the written output on disk, retrying
 * briefly while the file may still be held open.
 */
using Avalonia;
using Alvilix.Models;
using JalneTro.Models;
using JalneTro.Rendering;
using System.IO;

namespace JalneTro.Exporter
{
    internal class Export
    {
        public string ResxBasePath { get; set; }
        public string ExportFolder { get; set; }
        public string ExportNewFile { get; set; }
        public string ExportOriginalFile { get; set; }
        public string? ProjectVideoFile { get; set; }
        public Size? VideoSize { get; set; }
        public IReadOnlyList<WidgetConfig> WidgetConfigs { get; set; }
        public IReadOnlyList<(double Start, double End)>? KeepSegments { get; set; }
        public IReadOnlyList<ClipAudioSpan> ClipAudio { get; set; } = Array.Empty<ClipAudioSpan>();
        public string VideoFilter { get; set; }
        public bool IsTrial { get; set; }
        public bool IsStabilize { get; set; }
        public IReadOnlyList<TimedVideoEffect> VideoEffects { get; set; } = Array.Empty<TimedVideoEffect>();
        public IReadOnlyList<TimedCutTransition> CutTransitions { get; set; } = Array.Empty<TimedCutTransition>();
        public StoryPlan? StoryPlan { get; set; }
        public TelemetrySpeedPlan? SpeedPlan { get; set; }
        public ExportOutputKind OutputKind { get; set; }
        public string ChromaColor { get; set; } = "#00FF00";

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public void Run(Guid id, CancellationToken token, bool withOutput = true)
        {
            var transcoder = new Transcoder(VideoFilter, VideoSize)
            {
                ExportId = id,
                StoryPlan = StoryPlan,
                SpeedPlan = SpeedPlan,
                VideoEffects = VideoEffects,
                CutTransitions = CutTransitions,
                OutputKind = OutputKind,
                ChromaColor = ChromaColor,
                WidgetConfigs = WidgetConfigs,
                KeepSegments = KeepSegments,
                ClipAudio = ClipAudio,
                ProjectVideoFile = ProjectVideoFile
            };
            try
            {
                // Stabilization passes never set the trial flag on the transcoder, so it keeps its
                // default.
                if (!IsStabilize)
                    transcoder.IsTrial = IsTrial;
                transcoder.ProgressChanged += Progress_ProgressChanged;
                var result = transcoder.Execute(ExportOriginalFile, ExportNewFile, ResxBasePath, token);
                token.ThrowIfCancellationRequested();
                // A zero result is not enough on its own, because the output must also pass
                // IsValidExport; a cancellation that arrives after Execute returns still ends in
                // the Cancelled branch.
                if (result == 0 && IsValidExport(ExportNewFile))
                {
                    // Progress 100% for finished.
                    ProgressChanged?.Invoke(this, new()
                    {
                        Id = id,
                        Percentage = 100,
                        ProgressState = Helpers.ExportStatus.Finished
                    });
                }
                else
                {
                    // Only negative results carry a message, made of the failing stage and the
                    // transcoder's text for the code; a positive nonzero result or a failed output
                    // check reports Error without one.
                    ProgressChanged?.Invoke(this, new()
                    {
                        Id = id,
                        Percentage = 0,
                        ProgressState = Helpers.ExportStatus.Error,
                        Message = result < 0 ? $"{transcoder.LastErrorStage}: {transcoder.GetErrorMessage(result)}" : null
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported and then rethrown so the caller stops too, whereas
                // every other exception is logged, reported as Fail and swallowed.
                ProgressChanged?.Invoke(this, new()
                {
                    Id = id,
                    Percentage = 0,
                    ProgressState = Helpers.ExportStatus.Cancelled
                });
                throw;
            }
            catch (Exception ex)
            {
                App.Log.Error("Export error: " + ex.Message);
                ProgressChanged?.Invoke(this, new()
                {
                    Id = id,
                    Percentage = 0,
                    ProgressState = Helpers.ExportStatus.Fail,
                    Message = ex.Message
                });
            }
            finally
            {
                // Unsubscribing on every path keeps the transcoder from calling back into this
                // instance.
                transcoder.ProgressChanged -= Progress_ProgressChanged;
            }
        }

        private void Progress_ProgressChanged(object? sender, ProgressEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        private bool IsValidExport(string exportFilePath)
        {
            if (IsStabilize)
                return true;

            // A PNG sequence has no single file, so success means the target's folder holds at
            // least one .png.
            if (OutputKind == ExportOutputKind.TransparentPngSequence)
            {
                var directory = Path.GetDirectoryName(exportFilePath);
                return !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) &&
                    Directory.EnumerateFiles(directory, "*.png").Any();
            }

            // There are up to 20 tries 100 ms apart, about two seconds in all.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    var info = new FileInfo(exportFilePath);
                    info.Refresh();
                    // A file of 1000 bytes or less counts as not yet written and is retried.
                    if (info.Exists && info.Length > 1000)
                    {
                        // Opening with FileShare.None fails with IOException while any other
                        // handle is still open, so success shows the writer has let go.
                        using var stream = new FileStream(exportFilePath, FileMode.Open,
                            FileAccess.Read, FileShare.None);
                        return stream.Length > 1000;
                    }
                }
                catch (IOException) when (attempt < 19)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
