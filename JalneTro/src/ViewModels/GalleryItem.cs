/*
 * Represents one project in the gallery. It carries persisted data (ids, paths, timestamps,
 * rotation, framing, telemetry settings) marked with DataMember, and runtime-only UI state marked
 * JsonIgnore. Display strings such as DurationText, ModifiedText and IsMissing are computed on
 * every read and never raise their own notifications. RefreshProjectMetadata must be called after
 * their inputs change. EffectiveVideoFilePath picks the stabilized copy of the video over the
 * original when that copy exists on disk.
 */
using Avalonia.Media.Imaging;
using Alvilix.ME.Common;
using Alvilix.Metrics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace JalneTro.ViewModels
{
    [DataContract]
    public class GalleryItem : ViewModelBase
    {
        [DataMember]
        public string ProjectId { get; set; } = Guid.NewGuid().ToString("N");
        [DataMember]
        public string Title { get; set; }
        /// <summary>
        /// True only when a path is set and no file exists there; a null or blank path counts as
        /// not missing. The file check runs on every read.
        /// </summary>
        [JsonIgnore]
        public bool IsMissing => !string.IsNullOrWhiteSpace(VideoFilePath) && !File.Exists(VideoFilePath);
        [DataMember]
        public string VideoFilePath { get; set; }
        [DataMember]
        [JsonConverter(typeof(JalneTro.Helpers.ImageConverter))]
        public Bitmap Cover { get; set; }
        public bool ShouldSerializeCover() => false;
        /// <summary>
        /// Worked values: 75 seconds gives "1:15", 3725 seconds uses the hour format and gives
        /// "1:02:05", and zero or negative gives "--:--".
        /// </summary>
        [JsonIgnore]
        public string DurationText =>
              DurationSeconds <= 0
                  ? "--:--"
              : TimeSpan
                  .FromSeconds(DurationSeconds)
                  .ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        [DataMember]
        public double DurationSeconds { get; set; }

        [JsonIgnore]
        public string ModifiedText =>
            ModifiedUtc == default
                ? string.Empty
                : $"Edited {ModifiedUtc.ToLocalTime():MMM d, yyyy}";
        /// <summary>
        /// Both timestamps start at construction time, and deserialization overwrites them with
        /// stored values.
        /// </summary>
        [DataMember]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        [DataMember]
        public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts true so the play control shows and the pause control (isPauseVisible, default
        /// false) is hidden.
        /// </summary>
        bool isPlayVisible=true;
        private int videoRotationDegrees;
        [DataMember]
        public int VideoRotationDegrees
        {
            get => videoRotationDegrees;
            set
            {
                // Every assignment, including one made during deserialization, goes through
                // VideoOrientation.Normalize, so the stored value is what Normalize returns, not
                // the raw input.
                videoRotationDegrees =VideoOrientation.Normalize(value);
            }
        }
        [DataMember]
        public VideoFraming Framing { get; set; }
        [DataMember]
        public bool IsStabilized { get; set; } = false;
        [DataMember]
        public List<string> SourceVideoFilePaths { get; set; } = new();
        [JsonIgnore]
        public string StabilizedVideoFilePath
        {
            // Derived from VideoFilePath by inserting "_stab" before the extension, so
            // "Videos/Project1.mp4" becomes "Videos/Project1_stab.mp4". It is not persisted and
            // does not check that the file exists.
            get
            {
                // 1. Get the directory path (e.g., "Videos/Project1")
                string? directory = Path.GetDirectoryName(VideoFilePath);

                // 2. Get the name without extension (e.g., "Project1")
                string fileNameNoExt = Path.GetFileNameWithoutExtension(VideoFilePath);

                // 3. Get the extension including the dot (e.g., ".mp4")
                string extension = Path.GetExtension(VideoFilePath);

                // 4. Combine them to create the new path
                return Path.Combine(directory ?? string.Empty, $"{fileNameNoExt}_stab{extension}");
            }
        }
        [JsonIgnore]
        public string EffectiveVideoFilePath => IsStabilized
            ? StabilizedVideoFilePath is var stabilizedPath
              && new FileInfo(stabilizedPath) is { Exists: true, Length: > 1000 } info
              ? info.FullName
              : VideoFilePath
            : VideoFilePath;
        bool hasTelemetry;
        [JsonIgnore]
        public bool HasTelemetry
        {
            get => hasTelemetry;
            set => SetProperty(ref hasTelemetry, value);
        }

        [DataMember]
        public TelemetryOrigin TelemetryOrigin { get; set; }
        [DataMember]
        public double TelemetryOffsetSeconds { get; set; }
        bool inProgress;
        [JsonIgnore]
        public bool IsInProgress
        {
            get => inProgress;
            set => SetProperty(ref inProgress, value);
        }
        bool isPauseVisible;
        [JsonIgnore]
        public bool IsPlayVisible { get => isPlayVisible; set => SetProperty(ref isPlayVisible, value); }
        [JsonIgnore]
        public bool IsPauseVisible { get => isPauseVisible; set => SetProperty(ref isPauseVisible, value); }
        
        /// <summary>
        /// Title is a plain auto-property, and the other three are computed, so none of them
        /// notifies by itself. Call this after changing VideoFilePath, DurationSeconds, ModifiedUtc
        /// or Title, or after the file appears or disappears.
        /// </summary>
        public void RefreshProjectMetadata()
        {
            NotifyPropertyChanged(nameof(IsMissing));
            NotifyPropertyChanged(nameof(DurationText));
            NotifyPropertyChanged(nameof(ModifiedText));
            NotifyPropertyChanged(nameof(Title));
        }
    }
}
