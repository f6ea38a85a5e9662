/*
 * Code-behind for a widget list control: a left-button press on a panel bound to a WidgetItem
 * starts a copy drag whose payload is the widget's name as plain text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using JalneTro.Models;

namespace JalneTro.Views;

public partial class Widgets : UserControl
{
    public Widgets()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected async void Widget_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        var pointer = e.GetCurrentPoint(this);
        if (!pointer.Properties.IsLeftButtonPressed || sender is not Panel panel) return;

        var dataObj = new DataTransfer();
        // Panels whose data context is not a WidgetItem start no drag.
        if (panel.DataContext is not WidgetItem widget) return;
        
        dataObj.Add(DataTransferItem.CreateText(widget!.Name));

        await DragDrop.DoDragDropAsync(e, dataObj, DragDropEffects.Copy);
    }
}
