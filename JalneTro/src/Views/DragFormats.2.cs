/*
 * Defines an application-specific string drag format whose identifier comes from a shared
 * constant.
 */
using Avalonia.Input;
using JalneTro.Helpers;

namespace JalneTro.Views;

public static class DragFormats
{
    public static readonly DataFormat WidgetInfo = DataFormat.CreateStringApplicationFormat(Constants.WIDGET_INFO);
}
