namespace JalneTro.Helpers;

internal static partial class VisualStoryAnalyzer
{
    /// <summary>Regions of the 144×80 luma frame: 8 across, 4 down, 18×20 pixels each.</summary>
    internal const int RegionColumns = 8, RegionRows = 4;

    /// <summary>
    /// The median, over the 32 regions, of each region's mean absolute luma change between two
    /// frames of LumaWidth×LumaHeight. A subject moving through part of the frame changes only
    /// some regions, so it barely moves the median; travel or a cut changes most of them.
    /// </summary>
    internal static float RegionalMotion(byte[] previous, byte[] current)
    {
        int regionWidth = LumaWidth / RegionColumns, regionHeight = LumaHeight / RegionRows;
        var means = new float[RegionColumns * RegionRows];
        for (int row = 0; row < RegionRows; row++)
        for (int column = 0; column < RegionColumns; column++)
        {
            long sum = 0;
            for (int y = row * regionHeight; y < (row + 1) * regionHeight; y++)
            for (int x = column * regionWidth; x < (column + 1) * regionWidth; x++)
                sum += Math.Abs(previous[y * LumaWidth + x] - current[y * LumaWidth + x]);
            means[row * RegionColumns + column] = sum / (float)(regionWidth * regionHeight);
        }
        Array.Sort(means);
        return (means[means.Length / 2 - 1] + means[means.Length / 2]) / 2;
    }
}
