using System.Windows.Input;

namespace Kerosine;

/// <summary>
/// ICommand from delegates. CanExecute is re-queried through CommandManager.RequerySuggested, so
/// the view model's InvalidateRequerySuggested is enough to refresh a button.
/// </summary>
public sealed class Command(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);
}
