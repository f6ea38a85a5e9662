// Stands in for the NuGet package PCLUntils (not served here). JalneTro uses one platform switch
// (App.axaml.cs: where the FFmpeg native libraries lie), so this gives the running OS and
// architecture from the runtime.
using System;
using System.Runtime.InteropServices;

namespace PCLUntils.Plantform
{
    public enum Platforms
    {
        Unknown,
        WindowsX86,
        WindowsX64,
        WindowsArm64,
        LinuxX64,
        LinuxArm64,
        MacOsX64,
        MacOsArm64,
    }

    public static class PlantformUntils
    {
        public static Platforms System
        {
            get
            {
                var arch = RuntimeInformation.OSArchitecture;
                if (OperatingSystem.IsWindows())
                    return arch switch
                    {
                        Architecture.X86 => Platforms.WindowsX86,
                        Architecture.Arm64 => Platforms.WindowsArm64,
                        _ => Platforms.WindowsX64,
                    };
                if (OperatingSystem.IsMacOS())
                    return arch == Architecture.Arm64 ? Platforms.MacOsArm64 : Platforms.MacOsX64;
                if (OperatingSystem.IsLinux())
                    return arch == Architecture.Arm64 ? Platforms.LinuxArm64 : Platforms.LinuxX64;
                return Platforms.Unknown;
            }
        }
    }
}
