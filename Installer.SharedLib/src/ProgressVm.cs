/*
 * Bindable state for a progress screen. Every setter goes through NotifyBase.Set, so bindings
 * update only when a value actually changes.
 */
namespace Installer.SharedLib;

public sealed class ProgressVm : NotifyBase
{
    private string _title = "";
    private string _status = "";
    private string _details = "";
    private int _progress;
    /// <summary>
    /// The initial state allows cancelling but not closing, and launching on close starts switched
    /// on.
    /// </summary>
    private bool _canCancel = true;
    private bool _canClose;
    private bool _installationSucceeded;
    private bool _launchOnClose = true;
    public string Title { get => _title; set => Set(ref _title, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string Details { get => _details; set => Set(ref _details, value); }
    /// <summary>
    /// No range is enforced on Progress.
    /// </summary>
    public int Progress { get => _progress; set => Set(ref _progress, value); }
    public bool CanClose { get => _canClose; set => Set(ref _canClose, value); }
    public bool CanCancel
    {
        get => _canCancel;
        set => Set(ref _canCancel, value);
    }
    public bool InstallationSucceeded
    {
        get => _installationSucceeded;
        set => Set(ref _installationSucceeded, value);
    }

    public bool LaunchOnClose
    {
        get => _launchOnClose;
        set => Set(ref _launchOnClose, value);
    }
}
