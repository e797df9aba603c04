/*
 * Base view-model for the Dirac controls that keeps every command created through CreateCommand
 * and, after each property change notification, raises CanExecuteChanged on all of them so bound
 * controls re-query their enabled state. Commands built any other way are not tracked and are
 * never refreshed.
 */
using ValsaNia.Presentation;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public abstract class DiracViewModel : BaseViewModel
{
    private readonly List<DiracCommand> _commands = [];

    protected ICommand CreateCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        var command = new DiracCommand(execute, canExecute);
        _commands.Add(command);
        return command;
    }

    protected void RefreshCommands()
    {
        foreach (var command in _commands)
        {
            command.Refresh();
        }
    }

    protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        RefreshCommands();
    }

    private sealed class DiracCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public DiracCommand(Action<object?> execute, Func<object?, bool>? canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        /// <summary>
        /// Execute re-checks CanExecute, so invoking a command whose condition is false does
        /// nothing; a missing condition means the command can always run.
        /// </summary>
        public void Execute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                _execute(parameter);
            }
        }

        public void Refresh()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
