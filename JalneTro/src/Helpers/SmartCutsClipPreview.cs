using System.IO;

namespace JalneTro.Helpers;

/// <summary>
/// Where the preview frame of a Smart Cuts clip is kept: "name-001.jpg" for the first range of
/// "name.mp4", in the project's clips folder.
/// </summary>
internal static class SmartCutsClipPreview
{
    internal static string FramePath(Uri source, string output, int index) =>
        Path.Combine(output, $"{Path.GetFileNameWithoutExtension(source.LocalPath)}-{index + 1:D3}.jpg");
}
