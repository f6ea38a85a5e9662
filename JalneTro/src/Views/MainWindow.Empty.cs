using Avalonia.Controls;

namespace JalneTro.Views
{
    public partial class MainWindow : Window
    {
    }
}
