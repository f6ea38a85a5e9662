/*
 * Shows the export list newest-first in a modal overlay and keeps both close buttons hidden while
 * the view model reports an export in progress. The constructor takes a snapshot of the list,
 * raises the modal flags and watches IsExporting; the close handler closes the parent window and
 * lowers those flags again.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Win32;
using JalneTro.Models;
using static JalneTro.Utility.GlobalStore;
using System.Linq;
using System.Collections.Generic;

namespace JalneTro.Views;

public partial class ExportStatusDialog : UserControl
{
    public ExportStatusDialog()
    {
        InitializeComponent();

        bntClose.Click += BntClose_Click;

        // ToList copies the collection, so Reverse reorders only this snapshot; exports added
        // later do not appear.
        List<ExportModel>? exportingFiles = App.ViewModel.ExportingFiles.ToList();
        exportingFiles.Reverse();
        icItems.ItemsSource = exportingFiles;

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            App.ViewModel.IsModalOpen = true;
            App.ViewModel.OpacityGrid.IsVisible = true;
        });

        bntClose.IsVisible = false;
        btnCloseX.IsVisible = false;
        // The buttons become visible only after IsExporting changes and is false, and they are
        // updated through the UI thread.
        App.ViewModel.PropertyChanged += (o, e) =>
        {
            if (e.PropertyName == nameof(App.ViewModel.IsExporting))
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    bntClose.IsVisible = CanCloseDialog;
                    btnCloseX.IsVisible = CanCloseDialog;
                });
            }
        };
    }

    private void BntClose_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog only closes while no export is running, even if this handler is invoked.
        if (!CanCloseDialog) { return; }
        ((Window?)Parent)?.Close();

        App.ViewModel.IsModalOpen = false;
        App.ViewModel.OpacityGrid.IsVisible = false;
    }

    private bool CanCloseDialog => !App.ViewModel.IsExporting;
}
