/*
 * A window whose content is loaded from its XAML markup when it is built.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Alvilix.JalneTro;

public class MainWindow : Window
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
