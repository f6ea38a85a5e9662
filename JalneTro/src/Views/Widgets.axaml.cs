/*
 * Lets the user drag a widget tile out as a text copy, but first checks that the flight data the
 * widget needs is available, showing an info message instead of dragging when it is not.
 */
using System;
using Avalonia.Input;
using JalneTro.Models;
using Avalonia.Controls;
using JalneTro.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MsBox.Avalonia.Enums;
using JalneTro.Factories;
using JalneTro.Helpers;

namespace JalneTro.Views
{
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
            // Only a left-button press starts a drag; other buttons fall through and do nothing.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // The handler acts only when the sender is a Panel bound to a WidgetItem.
                if (sender is Panel { DataContext: WidgetItem widget })
                {
                    DataTransfer data = new DataTransfer();
                    MainWindowViewModel vm = App.ViewModel;
                    // With no view model, null paths are passed to CanAdd rather than failing
                    // here.
                    if (!FlightMetricWidget.CanAdd(widget.Type,
                            vm?.ResxDir,
                            vm?.SelectedGalleryItem?.VideoFilePath))
                    {
                        // Any widget type other than "Horizon" gets the vertical-speed message.
                        CxMessageBox.Show(widget.Type == "Horizon"
                                ? "Import a DJI SRT with aircraft pitch and roll to add Horizon."
                                : "Import a DJI SRT with altitude or climb rate to add Vertical Speed.",
                            Icon.Info);
                        return;
                    }
                    // The drag carries only the widget's Name as text.
                    data.Add(DataTransferItem.CreateText(widget.Name));
                    await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Copy);
                }
            }
        }

    }
}
