/*
 * Runs a delegate as an ICommand, optionally gated by a predicate. Each instance enrolls itself
 * with CommandRequery, so a requery raises its CanExecuteChanged.
 */
namespace ValsaNia.Mac.Controls.Commands;

using System.Windows.Input;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        CommandRequery.Register(this);
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        // Execute checks the predicate again and does nothing when it fails.
        if (CanExecute(parameter))
        {
            _execute(parameter);
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
