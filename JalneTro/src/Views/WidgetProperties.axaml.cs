using Avalonia;
using Avalonia.Controls;
namespace JalneTro.Views;

/// <summary>
/// The inspector panel: appearance rows for the selected widget.
/// </summary>
public partial class WidgetProperties : UserControl
{
    public WidgetProperties()
    {
        InitializeComponent();
    }

    public void ResetWidgetProps()
    {
        Grid? grd = this.FindControl<Grid>("PropertyRows");
        grd?.Children.Clear();
        // Drop row definitions too, so refilling starts empty.
        if (grd != null)
            grd.RowDefinitions.Clear();
        (App.MainWindow as MainWindow)?.SelectOverlayText(null);
        // Shows the hint and hides the appearance section via bindings.
        App.ViewModel.HasSelectedOverlay = false;
    }
}
