using System;

namespace Alvilix.ME.Rendering.Wave
{
    /// <summary>
    /// Class used for Windows Playback Device Enumeration
    /// </summary>
    internal sealed class DirectSoundDeviceData
    {
        /// <summary>
        /// Device Driver GUID
        /// </summary>
        public Guid Guid { get; internal set; }
        /// <summary>
        /// Device description
        /// </summary>
        public String Description { get; internal set; }
        /// <summary>
        /// Module name
        /// </summary>
        public String ModuleName { get; internal set; }
    }
}
