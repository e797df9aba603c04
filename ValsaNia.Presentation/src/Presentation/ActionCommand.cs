/*
 * Adapts a delegate to ICommand: Execute runs the action only when the optional predicate allows
 * it, and no predicate means always enabled. Callers must call Refresh so that bound controls
 * query CanExecute again.
 */
using System.Windows.Input;

namespace ValsaNia.Presentation;

public sealed class ActionCommand : ICommand
{
    private readonly Action action; private readonly Func<bool>? enabled;
    public ActionCommand(Action action, Func<bool>? enabled = null) { this.action = action; this.enabled = enabled; }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => enabled?.Invoke() ?? true;
    public void Execute(object? parameter) { if (CanExecute(parameter)) action(); }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
