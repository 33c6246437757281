using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ShutterVaultHub.Commands;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<object?, bool> canExecute;

    public RelayCommand(Action execute) : this(_ => execute(), null) { }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute)
    {
        this.execute = execute;
        this.canExecute = canExecute ?? (_ => true);
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute(parameter);
    public void Execute(object? parameter) => execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
