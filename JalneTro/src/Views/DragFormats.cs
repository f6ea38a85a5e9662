/*
 * Defines one shared, application-specific string data format for data transfers, named by
 * Constants.WIDGET_INFO.
 */
using Avalonia.Input;
using JalneTro.Helpers;

namespace JalneTro.Views
{
    public static class DragFormats
    {
        public static readonly DataFormat WidgetInfo = DataFormat.CreateStringApplicationFormat(Constants.WIDGET_INFO);
    }
}
