/*
 * Builds a widget for each WidgetType. The abstract factory promises an IWidget, while the
 * concrete factory narrows the return to a nullable WidgetBase, so callers can reach base members
 * such as SetWidgetProps and RefreshAnimation without a cast. Every call constructs a new
 * instance, and nothing is cached or shared between calls.
 */
using JalneTro.Helpers;

namespace JalneTro.Factories
{
    public abstract class WidgetFactory
    {
        /// <summary>
        /// Overrides may return null for a type they cannot build, as the one below does in its
        /// default case.
        /// </summary>
        public abstract IWidget GetWidget(WidgetType type);
    }

    /// <summary>
    /// Maps each WidgetType to a new widget; the widgets built with true subscribe to live frames,
    /// and unlisted types give null, which callers must handle.
    /// </summary>
    public class WidgetFactoryItem: WidgetFactory
    {
        /// <summary>
        /// The override's return type is narrower than the base declaration's, which C# allows as a
        /// covariant return.
        /// </summary>
        public override WidgetBase? GetWidget(WidgetType type)
        {
            switch (type)
            {
                case WidgetType.Speed_Digital:
                    return new SpeedDigital(true);                    
                case WidgetType.Elevation_Digital:
                    return new ElevationDigital(true);
                case WidgetType.Image:
                    return new ImageWidget();
                case WidgetType.Total_Distance:
                    return new TotalDistance(true);
                case WidgetType.GPSPath:
                    return new GPSPath(true);
                case WidgetType.Speedometer:
                    return new Speedometer(true);
                case WidgetType.Altimeter:
                    return new Altimeter(true);
                case WidgetType.SpeedChart:
                    return new SpeedChart(true);
                case WidgetType.Timer:
                    return new TimerWidget(true);
                case WidgetType.Compass:
                    return new CompassWidget(true);
                // The same kinds the export Renderer builds for these types.
                case WidgetType.DistanceProgress:
                    return new DistanceProgressWidget(true);
                case WidgetType.Horizon:
                    // These three types share one class and differ only in the name string passed
                    // to its constructor.
                    return new FlightMetricWidget("Horizon");
                case WidgetType.VerticalSpeed:
                    return new FlightMetricWidget("Vertical Speed");
                case WidgetType.Grade:
                    return new FlightMetricWidget("Grade");
                case WidgetType.Text:
                    return new TextWidget();
                default:
                    return null;
            }
        }
    }
}
