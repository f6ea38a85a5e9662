/*
 * Describes a saved project for listing: serialized identity, title, timestamps and media ids,
 * plus runtime gallery items from which cover, duration, count and missing-media flags are
 * derived. Properties marked DataMember are the serialized state; the JsonIgnore ones are computed
 * or filled at runtime. After MediaItems changes, SynchronizeMediaIds copies their ids into
 * MediaIds, stamps the modification time and raises change notices for the derived display values.
 */
using Alvilix.ME.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Alvilix.Models;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Newtonsoft.Json;
using JalneTro.ViewModels;

namespace JalneTro.Models
{
    [DataContract]
    public sealed class JalneTroWorkspace : ViewModelBase
    {
        [DataMember]
        public string ProjectId { get; set; } = Guid.NewGuid().ToString("N");
        [DataMember]
        public string Title { get; set; } = "Untitled project";
        [DataMember]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        [DataMember]
        public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
        [DataMember]
        public bool IsExplicitCopy { get; set; }

        /// <summary>
        /// Null when there are no media items.
        /// </summary>
        [JsonIgnore]
        public Bitmap Cover => MediaItems.FirstOrDefault()?.Cover;

        [DataMember]
        public List<string> MediaIds { get; set; } = new();

        [JsonIgnore]
        public List<GalleryItem> MediaItems { get; set; } = new();

        [JsonIgnore]
        public double DurationSeconds => MediaItems.Sum(item => item.DurationSeconds);

        [JsonIgnore]
        public string DurationText
        {
            get
            {
                if (DurationSeconds <= 0)
                    return "--:--";
                var duration = TimeSpan.FromSeconds(DurationSeconds);
                // Under an hour 307 seconds shows 5:07; 3725 seconds shows 1:02:05.
                return duration.ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
            }
        }

        [JsonIgnore]
        public string ModifiedText => $"Edited {ModifiedUtc.ToLocalTime():MMM d, yyyy}";

        [JsonIgnore]
        public int MediaCount => MediaItems.Count;

        /// <summary>
        /// Zero items gives "0 videos".
        /// </summary>
        [JsonIgnore]
        public string MediaCountText => MediaCount == 1 ? "1 video" : $"{MediaCount} videos";

        [JsonIgnore]
        public bool HasMissingMedia => MediaItems.Any(item => item.IsMissing);

        /// <summary>
        /// Persist only durable media references.
        /// </summary>
        public void SynchronizeMediaIds()
        {
            // Case-insensitive de-duplication keeps one id when two items share a project id
            // differing only in case.
            MediaIds = MediaItems.Select(item => item.ProjectId)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            ModifiedUtc = DateTime.UtcNow;
            NotifyPropertyChanged(
                nameof(Cover),
                nameof(DurationText),
                nameof(ModifiedText),
                nameof(MediaCountText),
                nameof(HasMissingMedia));
        }

        /// <summary>
        /// Raises notices, Title included, without touching ModifiedUtc, unlike
        /// SynchronizeMediaIds.
        /// </summary>
        public void RefreshMetadata() => NotifyPropertyChanged(
            nameof(Title),
            nameof(Cover),
            nameof(DurationText),
            nameof(ModifiedText),
            nameof(MediaCountText),
            nameof(HasMissingMedia));
    }
}
