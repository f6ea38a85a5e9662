/*
 * Lists export jobs newest first and follows the ones still running until they become shareable.
 * Each export whose CanShare turns true is queued once by its Id, and share windows for queued
 * exports are shown one after another on the UI thread. While the dialog is attached, the view
 * model's modal flag and dimming grid are set. The close buttons are shown only when no export is
 * running.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalneTro.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace JalneTro.Views;

/// <summary>
/// Dialog that shows export progress, follows each running export,
/// and offers sharing once an export can be shared.
/// </summary>
public partial class ExportStatusDialog : UserControl
{
    /// <summary>
    /// Exports that became shareable and are waiting for a share window, shown in arrival order.
    /// </summary>
    private readonly Queue<ExportModel> completedExports = new();
    /// <summary>
    /// Ids already queued, so a repeated CanShare notification does not offer the same export
    /// twice.
    /// </summary>
    private readonly HashSet<System.Guid> offeredExports = new();
    /// <summary>
    /// True while the share loop runs, so a second call returns and leaves its export for the
    /// running loop.
    /// </summary>
    private bool showingShare;

    public ExportStatusDialog()
    {
        InitializeComponent();
        bntClose.Click += BntClose_Click;

        // ToList takes a snapshot, so jobs added to ExportingFiles later do not appear here.
        List<ExportModel> items = App.ViewModel.ExportingFiles.ToList();
        // Newest jobs first.
        items.Reverse();
        icItems.ItemsSource = items;

        // Only exports still in progress subscribe, so exports already finished when the dialog
        // opens are never offered automatically.
        foreach (ExportModel item in items.Where(item => item.IsInProgress))
            item.PropertyChanged += ExportPropertyChanged;

        DetachedFromVisualTree += (_, _) =>
        {
            foreach (ExportModel item in items)
                item.PropertyChanged -= ExportPropertyChanged;
            completedExports.Clear();
            // However the window was closed, the editor is no longer dimmed, so the export
            // progress view in its top bar can open this window again.
            App.ViewModel.IsModalOpen = false;
            App.ViewModel.OpacityGrid.IsVisible = false;
        };

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            App.ViewModel.IsModalOpen = true;
            App.ViewModel.OpacityGrid.IsVisible = true;
        });

        bntClose.IsVisible = CanCloseDialog;
        btnCloseX.IsVisible = CanCloseDialog;
        // Recomputes close-button visibility whenever IsExporting changes, running the update on
        // the UI thread.
        App.ViewModel.PropertyChanged += (o, e) =>
        {
            if (e.PropertyName == nameof(App.ViewModel.IsExporting))
                Dispatcher.UIThread.InvokeAsync(() =>   
                {
                    bntClose.IsVisible = CanCloseDialog;
                    btnCloseX.IsVisible = CanCloseDialog;
                });
        };
    }

    private void ExportPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change that makes CanShare true is acted on.
        if (e.PropertyName != nameof(ExportModel.CanShare)
            || sender is not ExportModel export
            || !export.CanShare)
        {
            return;
        }

        // Posting keeps all queue and set access on the UI thread.
        Dispatcher.UIThread.Post(async () =>
        {
            if (offeredExports.Add(export.Id))
            {
                completedExports.Enqueue(export);
                await ShowCompletedSharesAsync();
            }
        });
    }

    private async Task ShowCompletedSharesAsync()
    {
        // Without a Window owner nothing is shown, and queued exports wait for the next call.
        if (showingShare || TopLevel.GetTopLevel(this) is not Window owner)
            return;

        showingShare = true;
        try
        {
            // Exports queued while a share window is open are picked up by this same loop.
            while (completedExports.TryDequeue(out ExportModel? export))
            {
                if (export.CanShare)
                    await new ShareVideoWindow(export.OutputPath).ShowDialog(owner);
            }
        }
        finally
        {
            // Resets the guard even if showing a window throws, so later exports can still be
            // offered.
            showingShare = false;
        }
    }

    private void BntClose_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanCloseDialog)
            return;

        (this.Parent as Window)!.Close();
        App.ViewModel.IsModalOpen = false;
        App.ViewModel.OpacityGrid.IsVisible = false;
    }

    private async void ShareVideo_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ExportModel export }
            && export.CanShare
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            await new ShareVideoWindow(export.OutputPath).ShowDialog(owner);
        }
    }

    private bool CanCloseDialog => !App.ViewModel.IsExporting;
}
