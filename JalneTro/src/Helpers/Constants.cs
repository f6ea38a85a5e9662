/*
 * Holds a shared key name and unit conversion factors, with metres and km/h as the base value 1.
 */
namespace JalneTro.Helpers;

internal static class Constants
{
    public static readonly string WIDGET_INFO = "widget_info";
    public static readonly double METER_RATE = 1;
    public static readonly double FEET_RATE = 3.28084;
    public static readonly double KMH_RATE = 1;
    public static readonly double MPH_RATE = 0.621371;
}
