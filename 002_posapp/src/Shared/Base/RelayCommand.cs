/*
 * Wraps delegates as a WPF ICommand. CanExecute returns true when no predicate was given.
 * CanExecuteChanged subscribes to CommandManager.RequerySuggested, so WPF re-queries on its own
 * input events.
 */
using System.Windows.Input;

namespace pos_app.Shared.Base;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// This overload discards the command parameter and passes wrapped delegates to the main
    /// constructor.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(
            _ =>
            {
                execute();
            },
            canExecute == null
                ? null
                : _ => canExecute())
    {
    }

    public bool CanExecute(object? parameter)
    {
        return _canExecute == null || _canExecute(parameter);
    }

    public void Execute(object? parameter)
    {
        _execute(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        // This re-queries every command tied to RequerySuggested, not just this one.
        CommandManager.InvalidateRequerySuggested();
    }
}
