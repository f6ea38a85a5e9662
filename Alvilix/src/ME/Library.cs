using System.Threading.Tasks;
using Alvilix.ME.Common;
using FFmpeg.AutoGen;

namespace Alvilix.ME
{
    /// <summary>
    /// Loads the FFmpeg native libraries the engine decodes with.
    /// </summary>
    public static class Library
    {
        private static readonly object LoadLock = new();
        private static string ffmpegDirectory;

        /// <summary>
        /// The folder holding the FFmpeg shared libraries. Unset, it is Lib/9.0.2 beside the app.
        /// </summary>
        public static string FFmpegDirectory
        {
            get => ffmpegDirectory ?? Path.Combine(AppContext.BaseDirectory, "Lib", "9.0.2");
            set => ffmpegDirectory = value;
        }

        /// <summary>
        /// The FFmpeg libraries the app needs (<see cref="FFmpegLoadMode"/>).
        /// </summary>
        public static int FFmpegLoadModeFlags { get; set; } = FFmpegLoadMode.FullFeatures;

        public static bool IsInitialized { get; private set; }

        public static DirectSoundDeviceInfo DefaultDirectSoundDevice { get; } = new(Guid.Empty, "Primary Sound Driver", string.Empty, true);

        public static LegacyAudioDeviceInfo DefaultLegacyAudioDevice { get; } = new(-1, "Default Device", true);

        /// <summary>
        /// Binds FFmpeg from <see cref="FFmpegDirectory"/>; true once loaded. Throws when the libraries
        /// can't be loaded.
        /// </summary>
        public static Task<bool> LoadFFmpegAsync() => Task.Run(LoadFFmpeg);

        internal static bool LoadFFmpeg()
        {
            lock (LoadLock)
            {
                if (IsInitialized)
                    return true;
                var directory = FFmpegDirectory;
                if (!Directory.Exists(directory))
                    throw new FileNotFoundException("FFmpeg library folder not found.", directory);
                ffmpeg.RootPath = directory;
                DynamicallyLoadedBindings.ThrowErrorIfFunctionNotFound = true;
                DynamicallyLoadedBindings.Initialize();
                // Calling into each library the flags name loads it now, so a missing one fails here.
                var flags = FFmpegLoadModeFlags;
                ffmpeg.av_version_info();
                // In dependency order, so each library finds the ones it links to already loaded.
                if ((flags & FFmpegLoadMode.SWResample) != 0) ffmpeg.swresample_version();
                if ((flags & FFmpegLoadMode.SWScale) != 0) ffmpeg.swscale_version();
                if ((flags & FFmpegLoadMode.AVCodec) != 0) ffmpeg.avcodec_version();
                if ((flags & FFmpegLoadMode.AVFormat) != 0) ffmpeg.avformat_version();
                if ((flags & FFmpegLoadMode.AVFilter) != 0) ffmpeg.avfilter_version();
                if ((flags & FFmpegLoadMode.AVDevice) != 0) ffmpeg.avdevice_version();
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
                IsInitialized = true;
                return true;
            }
        }
    }
}

namespace FFmpeg.AutoGen
{
    /// <summary>
    /// Which FFmpeg libraries <see cref="Alvilix.ME.Library"/> loads.
    /// </summary>
    public static class FFmpegLoadMode
    {
        public const int AVUtil = 1, AVCodec = 2, AVFormat = 4, AVFilter = 8, AVDevice = 16, SWScale = 32, SWResample = 64;
        public const int FullFeatures = AVUtil | AVCodec | AVFormat | AVFilter | AVDevice | SWScale | SWResample;
    }
}
