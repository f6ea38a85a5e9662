/*
 * Timeline entry pairing a thumbnail image with its time stamp.
 */
using Avalonia.Media.Imaging;

namespace JalneTro.Models
{
    public class TimelineItem : Alvilix.ME.Common.ViewModelBase
    {
        public Bitmap Img { get; set; }
        public double TimeStamp { get; set; }
    }
}
