/*
 * Represents one project in the gallery. Members marked DataMember are persisted. Members marked
 * JsonIgnore hold runtime state or values computed from the stored fields, such as play/pause
 * visibility, whether the source file is missing, and display text for duration and edit date. The
 * video path that playback should use comes from the stabilization flag and whether the "_stab"
 * sibling file looks valid. RefreshProjectMetadata re-raises the computed and plain values after
 * they change, because their getters raise nothing themselves.
 */
using Avalonia.Media.Imaging;
using Alvilix.Metrics;
using Alvilix.ME.Common;
using Newtonsoft.Json;
using JalneTro.Helpers;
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
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        [DataMember]
        public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

        [DataMember]
        public double DurationSeconds { get; set; }

        [JsonIgnore]
        public bool IsMissing => !string.IsNullOrWhiteSpace(VideoFilePath) && !File.Exists(VideoFilePath);

        [JsonIgnore]
        public string DurationText => DurationSeconds > 0
            ? TimeSpan.FromSeconds(DurationSeconds).ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss")
            : "--:--";

        [JsonIgnore]
        public string ModifiedText => ModifiedUtc == default ? string.Empty : $"Edited {ModifiedUtc.ToLocalTime():MMM d, yyyy}";


        bool isPlayVisible = true;
        [JsonIgnore]
        public bool IsPlayVisible
        {
            get { return isPlayVisible; }
            set { SetProperty(ref isPlayVisible, value); }
        }

        bool isPauseVisible;
        [JsonIgnore]
        public bool IsPauseVisible
        {
            get { return isPauseVisible; }
            set { SetProperty(ref isPauseVisible, value); }
        }

        bool inProgress;




        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string VideoFilePath { get; set; }

        [DataMember]
        [JsonConverter(typeof(ImageConverter))]
        public Bitmap Cover { get; set; }

        /// <summary>
        /// Newtonsoft's ShouldSerialize convention: returning false keeps the bitmap out of written
        /// JSON, while the converter still applies when reading.
        /// </summary>
        public bool ShouldSerializeCover() => false;

        int videoRotationDegrees;
        [DataMember]
        public int VideoRotationDegrees
        {
            get => videoRotationDegrees;
            // Every assignment, including one made during deserialization, is stored only after
            // passing through VideoOrientation.Normalize.
            set => videoRotationDegrees = VideoOrientation.Normalize(value);
        }

        [DataMember]
        public bool IsStabilized { get; set; }

        [DataMember]
        public List<string> SourceVideoFilePaths { get; set; } = [];

        [JsonIgnore]
        public string StabilizedVideoFilePath
        {
            get
            {
                var directory = Path.GetDirectoryName(VideoFilePath) ?? string.Empty;
                var stem = Path.GetFileNameWithoutExtension(VideoFilePath);
                var extension = Path.GetExtension(VideoFilePath);
                // Example: ".../ride.mp4" maps to ".../ride_stab.mp4" in the same directory.
                return Path.Combine(directory, stem + "_stab" + extension);
            }
        }

        [JsonIgnore]
        public string EffectiveVideoFilePath
        {
            get
            {
                if (!IsStabilized)
                    return VideoFilePath;

                var stabilized = new FileInfo(StabilizedVideoFilePath);
                // The stabilized file is used only when it exists and is larger than 1000 bytes;
                // otherwise playback falls back to the original path.
                return stabilized.Exists && stabilized.Length > 1000 ? stabilized.FullName : VideoFilePath;
            }
        }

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


        [JsonIgnore]
        public bool IsInProgress
        {
            get => inProgress;
            set => SetProperty(ref inProgress, value);
        }

        /// <summary>
        /// IsMissing, DurationText, ModifiedText and Title do not raise change notifications when
        /// their inputs change, so callers must invoke this after updating the path, duration,
        /// timestamp or title.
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
