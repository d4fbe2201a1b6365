/*
 * Wraps delegates as an ICommand for bindings; a command created without a predicate is always
 * enabled.
 */
using System.Windows.Input;

namespace HuggingFaceDownloader.Infrastructure;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Enablement is re-queried through WPF's global RequerySuggested, so it refreshes when the
    /// command manager requeries, not when the predicate's inputs change.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
