/*
 * Wraps a WPF Frame so callers can show a page without holding the Frame.
 */
using System.Windows.Controls;

namespace Installer.SharedLib;

public sealed class NavigationService(Frame frame)
{
    private readonly Frame _frame = frame;
    public void Navigate(Page page) => _frame.Navigate(page);
}
