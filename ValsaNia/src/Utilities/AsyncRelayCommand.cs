/*
 * ICommand that runs an async delegate and reports itself unavailable while a run is in flight, so
 * bound controls disable until the task completes. The command parameter is ignored.
 */
namespace ValsaNia.Utilities;

using System;
using System.Threading.Tasks;
using System.Windows.Input;

public class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Set for the whole awaited run; it blocks re-entry in Execute and makes CanExecute return
    /// false.
    /// </summary>
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // WPF re-reads CanExecute only when CommandManager suggests a requery, which
        // RaiseCanExecuteChanged forces.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    /// <summary>
    /// The finally block clears the flag even when the delegate throws; the exception then escapes
    /// this async void method onto the synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (_isExecuting)
        {
            return;
        }

        _isExecuting = true;
        RaiseCanExecuteChanged();

        try
        {
            await _execute();
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CommandManager.InvalidateRequerySuggested();
    }
}
