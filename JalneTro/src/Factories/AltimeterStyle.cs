/*
 * Three visual styles for the altimeter widget: flat, modern, glass.
 */
namespace JalneTro.Factories
{
    public enum AltimeterStyle
    {
        Flat = 0,
        Modern = 1,
        Glass = 2,
    }
}
