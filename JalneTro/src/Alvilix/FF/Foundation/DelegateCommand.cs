namespace Alvilix.FF.Foundation;

using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;

/// <summary>
/// An ICommand around a delegate. ExecuteAsync runs the action on the UI dispatcher and can be
/// awaited; an async action is awaited to its end.
/// </summary>
public sealed class DelegateCommand : ICommand
{
    private readonly Func<object, Task> execute;
    private readonly Func<object, bool> canExecute;

    public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        : this(o => { execute(o); return Task.CompletedTask; }, canExecute)
    {
    }

    public DelegateCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
    {
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this.canExecute = canExecute;
    }

#pragma warning disable CS0067 // nothing re-queries CanExecute
    public event EventHandler CanExecuteChanged;
#pragma warning restore CS0067

    public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

    public async void Execute(object parameter) => await ExecuteAsync(parameter);

    public Task ExecuteAsync(object parameter = null) =>
        Dispatcher.UIThread.CheckAccess()
            ? execute(parameter)
            : Dispatcher.UIThread.InvokeAsync(() => execute(parameter));
}
