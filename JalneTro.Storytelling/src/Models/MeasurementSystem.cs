/*
 * Two unit systems, metric or imperial, each pinned to a fixed integer.
 */
namespace JalneTro.Models;

public enum MeasurementSystem
{
    Metric = 0,
    Imperial = 1,
}
