/*
 * Fifteen widget kinds, numbered 0 to 14, covering speed, elevation, distance, path, gauges,
 * charts, timer, compass, horizon, grade, image and text.
 */
namespace JalneTro.Helpers
{
    public enum WidgetType
    {
        Speed_Digital = 0,
        Elevation_Digital = 1,
        Total_Distance = 2,
        Image = 3,
        GPSPath = 4,
        Speedometer = 5,
        Altimeter = 6,
        SpeedChart = 7,
        Timer = 8,
        Compass = 9,
        Horizon = 10,
        VerticalSpeed = 11,
        Grade = 12,
        DistanceProgress = 13,
        Text = 14,
    }
}
