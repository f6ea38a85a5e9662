using Avalonia.Media.Imaging;

namespace JalneTro.ViewModels
{
    using System;

    public sealed class ThumbnailViewModel
    {
        /// 
        /// The temporal location this thumbnail represents in source-video seconds.
        /// 
        public required TimeSpan SourceTime { get; init; }
        public Bitmap Img { get; set; }
    }
}
