/*
 * Two visual styles for the digital speed widget: flat or glass.
 */
namespace JalneTro.Factories
{
    public enum DigitalSpeedStyle
    {
        Flat = 0,
        Glass = 1,
    }
}
