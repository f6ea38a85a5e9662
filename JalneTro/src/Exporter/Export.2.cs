/*
 * Runs one export job. It copies its settings onto a Transcoder, forwards the transcoder's
 * progress events with this object as sender, and reports a final Finished, Error, Cancelled or
 * Fail state through ProgressChanged. Run is the only entry point. After the transcoder returns
 * zero, IsValidExport checks that the output is really on disk before Finished is reported. Every
 * setting must be assigned before Run, because settings are read only when the Transcoder is built
 * and when the output is checked.
 */
using Avalonia;
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace JalneTro.Exporter
{
    class Export
    {
        public string ResxBasePath { get; set; }
        public string ExportFolder { get; set; }
        public string ExportNewFile { get; set; }
        public string ExportOriginalFile { get; set; }
        public Size? VideoSize { get; set; }
        public IReadOnlyList<WidgetConfig> WidgetConfigs { get; set; }
        public IReadOnlyList<(double Start, double End)> KeepSegments { get; set; }
        public string VideoFilter { get; set; }
        public bool IsTrial { get; set; }
        public bool IsStabilize { get; set; }
        public StoryPlan? StoryPlan { get; set; }
        public TelemetrySpeedPlan? SpeedPlan { get; set; }
        public ExportOutputKind OutputKind { get; set; }
        public string ChromaColor { get; set; } = "#00FF00";

        public event EventHandler<ProgressEventArgs>? ProgressChanged;
        public Export() 
        { 
        }

        /// <summary>
        /// Blocks until the transcoder returns. Cancellation is the only exception that escapes: it
        /// is reported as Cancelled and then rethrown. Any other exception is logged, reported as
        /// Fail and swallowed, so callers learn about a failure only through the event.
        /// </summary>
        public void Run(Guid id, CancellationToken token, bool withOutput = true)
        {
            var transcoder = new Transcoder(VideoFilter, VideoSize)
            {
                ExportId = id,
                StoryPlan = StoryPlan,
                SpeedPlan = SpeedPlan,
                OutputKind = OutputKind,
                ChromaColor = ChromaColor,
                WidgetConfigs = WidgetConfigs,
                KeepSegments = KeepSegments,
            };

            try
            {
                var file = new FileInfo(ExportOriginalFile);

                // Stabilization passes skip telemetry setup and the trial flag.
                if (!IsStabilize)
                {
                    Alvilix.Metrics.Telemetry.Instance.SetupTelemetryAsync(ResxBasePath, file.FullName);
                    transcoder.IsTrial = IsTrial;
                }



                // Subscribed before Execute so listeners see the intermediate percentages; the
                // finally block removes the handler on every exit path.
                transcoder.ProgressChanged += Progress_ProgressChanged;

                int result = transcoder.Execute(ExportOriginalFile, ExportNewFile, ResxBasePath, token);

                // Checked after Execute so that a job cancelled during transcoding is reported as
                // Cancelled instead of being judged by its result code.
                token.ThrowIfCancellationRequested();

                // A zero result alone is not enough: the output must also pass IsValidExport,
                // otherwise the job is reported as Error at 0 percent.
                if (result == 0 && IsValidExport(ExportNewFile))
                {
                    ProgressChanged?.Invoke(this, new ProgressEventArgs
                    {
                        Id = id,
                        Percentage = 100,
                        ProgressState = ExportStatus.Finished
                    });
                }
                else
                {
                    ProgressChanged?.Invoke(this, new ProgressEventArgs
                    {
                        Id = id,
                        Percentage = 0,
                        ProgressState = ExportStatus.Error
                    });
                }
            }
            catch (OperationCanceledException)
            {
                ProgressChanged?.Invoke(this, new ProgressEventArgs
                {
                    Id = id,
                    Percentage = 0,
                    ProgressState = ExportStatus.Cancelled
                });
                throw;
            }
            catch (Exception ex)
            {
                App.Log.Error("Export error: " + ex.Message);
                ProgressChanged?.Invoke(this, new ProgressEventArgs
                {
                    Id = id,
                    Percentage = 0,
                    ProgressState = ExportStatus.Fail
                });
            }
            finally
            {
                transcoder.ProgressChanged -= Progress_ProgressChanged;
            }
        }

        void Progress_ProgressChanged(object? sender, ProgressEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Returns true without any check for stabilization passes. For a PNG sequence, success
        /// means the output path's directory holds at least one .png file.
        /// </summary>
        bool IsValidExport(string exportFilePath)
        {
            if (IsStabilize)
                return true;

            if (OutputKind == ExportOutputKind.TransparentPngSequence)
            {
                string? directory = Path.GetDirectoryName(exportFilePath);
                return !string.IsNullOrWhiteSpace(directory)
                    && Directory.Exists(directory)
                    && Directory.EnumerateFiles(directory, "*.png").Any();
            }

            // Polls up to 20 times, 100 ms apart (about 2 seconds), for a file larger than 1000
            // bytes that can be opened with FileShare.None. That exclusive open throws IOException
            // while another handle still has the file, and the attempt is retried. On the
            // twentieth attempt the exception filter no longer matches, so the IOException reaches
            // Run, which reports Fail.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    var finfo = new FileInfo(exportFilePath);
                    finfo.Refresh();

                    if (finfo.Exists && finfo.Length > 1000)
                    {
                        using var fs = new FileStream(
                            exportFilePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.None);
                        return fs.Length > 1000;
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
