/*
 * Two visual styles for the speedometer widget: flat or glass.
 */
namespace JalneTro.Factories
{
    public enum SpeedometerStyle
    {
        Flat = 0,
        Glass = 1,
    }
}
