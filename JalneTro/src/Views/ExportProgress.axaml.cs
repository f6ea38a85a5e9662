/*
 * Opens a borderless, fixed-size modal window that holds an export status dialog and is centred on
 * the main window, then shows an overlay grid through the shared view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace JalneTro.Views
{
    public partial class ExportProgress : UserControl
    {
        public ExportProgress()
        {
            InitializeComponent();
        }

        public void OnClick(object? sender, RoutedEventArgs e)
        {
            // Returns early in the designer previewer, so no window opens there.
            if (Design.IsDesignMode)
                return;

            ExportStatusDialog exportDialog = new ExportStatusDialog();
            var dialog = new Window
            {
                Content = exportDialog,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.BorderOnly,
                CanResize = false,
                SizeToContent = SizeToContent.WidthAndHeight
            };

            // The task from ShowDialog is not awaited, so the overlay below appears at once while
            // the dialog is still open.
            dialog.ShowDialog(App.MainWindow);

            App.ViewModel.OpacityGrid.IsVisible = true;
        }
    }
}
