namespace JalneTro.Helpers;

/// <summary>
/// Camera motion between two consecutive luma frames, from block matching of the 8×4 regions:
/// Rotation is the shift every region shares (the camera turning or panning), Expansion the
/// outward flow from the centre left after that shift (the camera travelling forward). Both in
/// luma pixels per sampled frame.
/// </summary>
internal static class StoryCameraMotion
{
    private const int Search = 4;
    /// <summary>Yaw rate, in degrees a second, from which the gyroscope alone calls a pan.</summary>
    private const double PanTurnRate = 25;

    internal static (float Rotation, float Expansion) Measure(byte[] previous, byte[] current, int width, int height)
    {
        const int columns = VisualStoryAnalyzer.RegionColumns, rows = VisualStoryAnalyzer.RegionRows;
        int regionWidth = width / columns, regionHeight = height / rows;
        var vectors = new (int X, int Y, double CenterX, double CenterY)[columns * rows];
        for (int row = 0; row < rows; row++)
        for (int column = 0; column < columns; column++)
        {
            int left = column * regionWidth, top = row * regionHeight;
            long best = long.MaxValue;
            (int X, int Y) shift = (0, 0);
            // The region of the current frame is looked up in the previous frame, offset by up to
            // Search pixels; pixels that would fall outside the frame are skipped.
            for (int dy = -Search; dy <= Search; dy++)
            for (int dx = -Search; dx <= Search; dx++)
            {
                long sad = 0; int count = 0;
                for (int y = top; y < top + regionHeight; y++)
                {
                    int sourceY = y - dy;
                    if (sourceY < 0 || sourceY >= height) continue;
                    for (int x = left; x < left + regionWidth; x++)
                    {
                        int sourceX = x - dx;
                        if (sourceX < 0 || sourceX >= width) continue;
                        sad += Math.Abs(current[y * width + x] - previous[sourceY * width + sourceX]);
                        count++;
                    }
                }
                if (count == 0) continue;
                // Normalised per pixel, with a small bias towards no movement so flat regions stay put.
                long score = sad * 1024 / count + (Math.Abs(dx) + Math.Abs(dy)) * 16;
                if (score < best) { best = score; shift = (dx, dy); }
            }
            vectors[row * columns + column] = (shift.X, shift.Y,
                left + regionWidth / 2.0 - width / 2.0, top + regionHeight / 2.0 - height / 2.0);
        }
        double globalX = Median(vectors.Select(vector => (double)vector.X)), globalY = Median(vectors.Select(vector => (double)vector.Y));
        // Radial component of each region's own motion, along the direction from the centre.
        double expansion = vectors.Average(vector =>
        {
            double length = Math.Sqrt(vector.CenterX * vector.CenterX + vector.CenterY * vector.CenterY);
            return length == 0 ? 0 : ((vector.X - globalX) * vector.CenterX + (vector.Y - globalY) * vector.CenterY) / length;
        });
        return ((float)Math.Sqrt(globalX * globalX + globalY * globalY), (float)expansion);
    }

    /// <summary>
    /// A known yaw rate decides alone; without one, a pan is a shared shift of at least 2 pixels
    /// that outweighs the forward flow four to one (travel needs Expansion of a quarter of Rotation).
    /// </summary>
    internal static bool IsLikelyPan(float rotation, float expansion, double? turn = null) =>
        turn is { } rate ? Math.Abs(rate) >= PanTurnRate : rotation >= 2 && rotation > 4 * expansion;

    internal static bool IsLikelyPan(byte[] previous, byte[] current, int width, int height)
    {
        var (rotation, expansion) = Measure(previous, current, width, height);
        return IsLikelyPan(rotation, expansion);
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.Order().ToArray();
        return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
    }
}
