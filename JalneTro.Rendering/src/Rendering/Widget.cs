using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTro.Rendering;

/// <summary>One track sample: journey time, speed and an optional position.</summary>
public record RouteSample(double Time, double Speed, double? Latitude, double? Longitude);

/// <summary>Per-sample distance, course, normalised route position and normalised speed.</summary>
public record WidgetTelemetry(
    double?[] Distance, double?[] Course, double[][] Route, double[][] Speed);

/// <summary>Builds the widget's telemetry from track samples.</summary>
public static class WidgetTelemetryBuilder
{
    /// <summary>For every sample: speed as [time, speed] scaled to [0, 1] over
    /// the journey's duration and its peak speed (at least 1); for located
    /// samples also the Web-Mercator position centred on the track's bounds,
    /// the cumulative distance in metres and the course in degrees [0, 360)
    /// clockwise from north. Distance only grows over steps from a located
    /// predecessor at most 8s earlier; the course changes only on steps of at
    /// least 1m and otherwise holds its last value. Unlocated samples leave
    /// route, distance and course empty.</summary>
    public static WidgetTelemetry Build(RouteSample[] samples)
    {
        var distance = new double?[samples.Length];
        var course = new double?[samples.Length];
        double[][] route = new double[samples.Length][];
        double[][] speed = new double[samples.Length][];
        RouteSample[] located = [.. samples.Where(p => p.Latitude is not null && p.Longitude is not null)];
        // The clamp to ±85 degrees keeps the tangent finite near the poles.
        double Mercator(double latitude) =>
            Math.Log(Math.Tan(Math.PI / 4 + Math.Clamp(latitude, -85, 85) * (Math.PI / 180) / 2));
        double west = located.Length == 0
            ? 0 : located.Min(p => p.Longitude!.Value) * (Math.PI / 180);
        double east = located.Length == 0
            ? 0 : located.Max(p => p.Longitude!.Value) * (Math.PI / 180);
        double bottom = located.Length == 0
            ? 0 : Mercator(located.Min(p => p.Latitude!.Value));
        double top = located.Length == 0
            ? 0 : Mercator(located.Max(p => p.Latitude!.Value));
        // Both axes share the larger span so the map keeps its aspect ratio. The floor avoids
        // division by zero for a single point or an empty track.
        double length = Math.Max(1e-8, Math.Max(east - west, top - bottom));
        double centreX = (west + east) / 2;
        double centreY = (bottom + top) / 2;
        double duration = samples.Length < 2
            ? 1 : Math.Max(0.01, samples[^1].Time - samples[0].Time);
        double peak = samples.Length == 0
            ? 1 : Math.Max(1, samples.Max(p => p.Speed));
        double travelled = 0;
        double? bearing = null;
        for (int index = 0; index < samples.Length; index++)
        {
            RouteSample p = samples[index];
            speed[index] = [(p.Time - samples[0].Time) / duration, p.Speed / peak];
            if (p.Latitude is double latitude && p.Longitude is double longitude)
            {
                route[index] =
                    [0.5 + (longitude * (Math.PI / 180) - centreX) / length,
                     0.5 + (Mercator(latitude) - centreY) / length];
                // Distance and course only count the step from the previous
                // sample when it is located and at most 8s earlier.
                RouteSample? previous = index > 0 ? samples[index - 1] : null;
                // Requiring a strictly later time skips duplicate or backward timestamps.
                if (previous?.Latitude is double previousLatitude &&
                    previous.Longitude is double previousLongitude &&
                    p.Time > previous.Time && p.Time - previous.Time <= 8)
                {
                    // IEEERemainder wraps the longitude difference into [-180, 180], so a step
                    // across the antimeridian stays short: 179 to -179 gives -358, which becomes
                    // 2.
                    double longitudeRadians =
                        Math.IEEERemainder(longitude - previousLongitude, 360) * (Math.PI / 180);
                    double latitudeRadians = (latitude - previousLatitude) * (Math.PI / 180);
                    // This is an equirectangular approximation. The east-west part is scaled by
                    // the cosine of the mean latitude, which is adequate for steps of at most 8s.
                    double eastWest = longitudeRadians
                        * Math.Cos((latitude + previousLatitude) * (Math.PI / 180) / 2);
                    double segment = 6371000 *
                        Math.Sqrt(latitudeRadians * latitudeRadians +
                                  eastWest * eastWest);
                    travelled += segment;
                    // On steps under 1m, GPS jitter would make the direction noisy, so the last
                    // bearing is kept.
                    if (segment >= 1)
                    {
                        double bearingRadians = Math.Atan2(
                            Math.Sin(longitudeRadians) * Math.Cos(latitude * (Math.PI / 180)),
                            Math.Cos(previousLatitude * (Math.PI / 180))
                                * Math.Sin(latitude * (Math.PI / 180)) -
                            Math.Sin(previousLatitude * (Math.PI / 180))
                                * Math.Cos(latitude * (Math.PI / 180))
                                * Math.Cos(longitudeRadians));
                        // Atan2 yields (-180, 180] degrees, and shifting then taking the remainder
                        // maps it to [0, 360). For example, -90 becomes 270.
                        double degrees =
                            (bearingRadians / (Math.PI / 180) + 360) % 360;
                        bearing = degrees;
                    }
                }
                distance[index] = (double?)travelled;
                course[index] = bearing;
            }
        }
        return new WidgetTelemetry(distance, course, route, speed);
    }

    /// <summary>Drops null points and keeps every n-th of the rest, chosen so
    /// that at most about 96 remain, plus the last point.</summary>
    public static double[][] Plot(IEnumerable<double[]> points)
    {
        double[][] values = [.. points.OfType<double[]>()];
        // For 200 points the step is 199 / 95 + 1 = 3, so 67 points are kept plus the last. With
        // 95 or fewer points the step is 1 and every point is kept.
        int step = Math.Max(1, (values.Length - 1) / 95 + 1);
        return [.. values.Where((_, i) => i % step == 0 || i == values.Length - 1)];
    }
}
