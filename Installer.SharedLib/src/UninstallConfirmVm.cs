/*
 * Bindable state for the uninstall confirmation page: the install description text and whether
 * shortcuts should be removed, which starts off false.
 */
namespace Installer.SharedLib;

public sealed class UninstallConfirmVm : NotifyBase
{
    private string _installInfoText = "";
    private bool _removeShortcuts;
    public string InstallInfoText
    {
        get => _installInfoText;
        set => Set(ref _installInfoText, value);
    }
    public bool RemoveShortcuts
    {
        get => _removeShortcuts;
        set => Set(ref _removeShortcuts, value);
    }
}
