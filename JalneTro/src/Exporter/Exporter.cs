/*
 * Starts an export that runs either a single Export or, when stabilizing, two Export passes over
 * the original file. The normal path copies every setting onto an Export and runs it once. The
 * stabilizing path runs a detect pass that writes stab.trf in the process's current directory,
 * then a transform pass that reads it and writes a _stab copy beside the export folder. Progress
 * from either path is re-raised with this instance as sender, and Cleanup deletes the motion file
 * afterwards.
 */
using Avalonia;
using Alvilix.Models;
using JalneTro.Models;
using JalneTro.Rendering;
using System.IO;

namespace JalneTro.Exporter
{
    public class Exporter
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

        public Guid Id { get; set; }

        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        public void Execute(CancellationToken token)
        {
            Export export = new Export();

            Guid id = Guid.Empty;

            // Only the listed settings reach the Export here, and its IsStabilize stays false.
            if (IsStabilize == false)
            {

                export.ExportFolder = this.ExportFolder;
                export.ExportNewFile = this.ExportNewFile;
                export.ExportOriginalFile = this.ExportOriginalFile;
                export.ProjectVideoFile = this.ProjectVideoFile;
                export.ResxBasePath = this.ResxBasePath;
                export.VideoFilter = this.VideoFilter;
                export.VideoSize = this.VideoSize;
                export.WidgetConfigs = this.WidgetConfigs;
                export.KeepSegments = this.KeepSegments;
                export.ClipAudio = this.ClipAudio;
                export.IsTrial = this.IsTrial;
                export.StoryPlan = this.StoryPlan;
                export.SpeedPlan = this.SpeedPlan;
                export.VideoEffects = this.VideoEffects;
                export.CutTransitions = this.CutTransitions;
                export.OutputKind = this.OutputKind;
                export.ChromaColor = this.ChromaColor;

                id = this.Id;
                export.ProgressChanged += Export_ProgressChanged;
                export.Run(id, token);
                return;
            }

            // Stabilizing copies only the source file and folder, so widgets, effects, transitions
            // and other settings are not applied in these passes.
            export.IsStabilize = true;
            // The detect pass analyses motion with the given shakiness and accuracy and saves the
            // transforms to stab.trf, a relative path resolved against the current directory.
            export.VideoFilter = ("vidstabdetect=shakiness=10:accuracy=15:result=stab.trf");
            export.ExportOriginalFile = this.ExportOriginalFile;
            // Output goes to the parent of ExportFolder: for an original named ride.mp4, the
            // result is ride_stab.mp4 in that parent.
            export.ExportFolder = new DirectoryInfo(this.ExportFolder)?.Parent?.FullName;
            export.ExportNewFile = Path.Combine(export.ExportFolder, Path.GetFileNameWithoutExtension(export.ExportOriginalFile) + "_stab" + Path.GetExtension(export.ExportOriginalFile));

            id = this.Id;
            export.ProgressChanged += Export_ProgressChanged;

            token.ThrowIfCancellationRequested();
            // Run reports failures through events rather than throwing, so only cancellation keeps
            // the transform pass from running.
            export.Run(this.Id, token, false);
            token.ThrowIfCancellationRequested();

            // The transform pass reuses the same Export and target path, reading stab.trf and
            // applying the smoothing with the given zoom.
            export.VideoFilter = ("vidstabtransform=zoom=5:input=stab.trf");

            export.Run(this.Id, token);

            token.ThrowIfCancellationRequested();
            // Cleanup is skipped when cancellation throws.
            Cleanup();
        }

        private void Export_ProgressChanged(object? sender, ProgressEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        static void Cleanup()
        {
            try
            {
                // The path resolves from the current directory to match the relative name in the
                // filters, and delete failures are only logged.
                var path = Path.GetFullPath("./stab.trf");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                App.Log.Error(ex.Message);
            }
        }
    }
}
