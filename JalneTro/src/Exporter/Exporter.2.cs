/*
 * Front end for one export request. In normal mode it hands its settings to a single Export run
 * and relays progress. In stabilization mode it runs two Export passes over the source with
 * FFmpeg's vidstab filters. The detect pass writes stab.trf and the transform pass reads it, so
 * the passes must run in that order, with the file kept between them; Cleanup deletes it
 * afterwards.
 */
using Avalonia;
using Alvilix.Models;
using JalneTro.Accounts;
using JalneTro.Helpers;
using JalneTro.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace JalneTro.Exporter
{
    public class Exporter
    {
        public string ResxBasePath {  get; set; }
        public string ExportFolder { get; set; }
        public string ExportNewFile { get; set; }
        public string ExportOriginalFile { get; set; }
        public Size? VideoSize { get; set; }
        public IReadOnlyList<WidgetConfig> WidgetConfigs { get; set; }
        public IReadOnlyList<(double Start, double End)> KeepSegments { get; set; }
        public string VideoFilter { get; set; }
        public bool IsTrial { get; set; }
        public bool IsStabilize { get; set; }
        public Guid Id { get; set; }
        public string ChromaColor { get; set; } = "#00FF00";
        public StoryPlan? StoryPlan { get; set; }
        public TelemetrySpeedPlan? SpeedPlan { get; set; }
        public ExportOutputKind OutputKind { get; set; }

        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        /// <summary>
        /// Id is passed unchanged to every Run, so all progress events of one request carry the
        /// same id.
        /// </summary>
        public void Execute(CancellationToken token)
        {
            var export = new JalneTro.Exporter.Export();
            Guid id = Guid.Empty;
            if (!IsStabilize)
            {
                export.ExportFolder = ExportFolder;
                export.ExportNewFile = ExportNewFile;
                export.ExportOriginalFile = ExportOriginalFile;
                export.ResxBasePath = ResxBasePath;
                export.VideoFilter = VideoFilter;
                export.VideoSize = VideoSize;
                export.WidgetConfigs = WidgetConfigs;
                export.KeepSegments = KeepSegments;
                export.IsTrial = IsTrial;
                export.StoryPlan = StoryPlan;
                export.SpeedPlan = SpeedPlan;
                export.OutputKind = OutputKind;
                export.ChromaColor = ChromaColor;

                id = Id;
                // Subscribed only in this branch.
                export.ProgressChanged += Export_ProgressChanged;
                export.Run(id, token);

                
            }
            else
            {
                // Only the source, folder, output name and filter are set here; every other
                // setting keeps its default. ProgressChanged is not subscribed, so stabilization
                // raises no events from this object.
                export.IsStabilize = true;
                export.VideoFilter = "vidstabdetect=shakiness=10:accuracy=15:result=stab.trf";
                export.ExportOriginalFile = ExportOriginalFile;
                export.ExportFolder = new DirectoryInfo(ExportFolder)?.Parent?.FullName;
                // Output goes to the parent of ExportFolder with a suffix before the extension;
                // for example, source clip.mp4 becomes clip_stab.mp4.
                export.ExportNewFile = Path.Combine(export.ExportFolder, Path.GetFileNameWithoutExtension(export.ExportOriginalFile)+"_stab"+Path.GetExtension(export.ExportOriginalFile));
                id = Id;
                // Run rethrows only cancellation, so these checks are what stop the sequence
                // between passes. When cancellation ends it, Cleanup does not run and stab.trf
                // stays on disk.
                token.ThrowIfCancellationRequested();
                export.Run(id, token,false);
                token.ThrowIfCancellationRequested();
                export.VideoFilter = "vidstabtransform=zoom=5:input=stab.trf";
                export.Run(id,token);
                token.ThrowIfCancellationRequested();
                Cleanup();
            }
          
                       
        }

        void Export_ProgressChanged(object? sender, ProgressEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        static void Cleanup ()
        { 
            try
            {
                
                // Uses the same relative name as the filters, resolved against the process's
                // current directory; a failed delete is only logged.
                var stabFile = Path.GetFullPath($"./{"stab.trf"}");

                if(File.Exists(stabFile))
                    File.Delete(stabFile);

            }
            catch (Exception ex)
            {
                App.Log.Error(ex.Message);
            }
        }

        
    }
}
