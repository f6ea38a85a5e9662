using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace JalneTro.Views
{
    /// <summary>Explains Pro resolution when Free exports Full HD.</summary>
    public partial class ProExportWindow : Window
    {
        /// <summary>
        /// Shown as a dialog, its result is true when My account was chosen and false when Full HD
        /// export was kept.
        /// </summary>
        public ProExportWindow()
        {
            // Loads the XAML, which binds the buttons to KeepHd_Click and Account_Click by name,
            // so renaming those handlers breaks loading.
            InitializeComponent();
        }

        /// <summary>Stay on Free export (shows watermark).</summary>
        private void KeepHd_Click(object? sender, RoutedEventArgs e) =>
            Close(false);

        /// <summary>Closes the dialog and reports that My account was chosen.</summary>
        private void Account_Click(object? sender, RoutedEventArgs e) =>
            Close(true);
    }
}
