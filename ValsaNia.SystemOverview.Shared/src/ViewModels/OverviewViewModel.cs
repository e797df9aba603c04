/*
 * Adds command tracking to the base view model. Each command made through CreateCommand is
 * remembered. Every property change raised through OnPropertyChanged then re-announces
 * CanExecuteChanged on all of those commands, so bindings re-query their enabled state after any
 * property change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ValsaNia.Presentation;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels
{
    public abstract class OverviewViewModel : BaseViewModel
    {
        private readonly List<OverviewCommand> _commands = [];

        protected ICommand CreateCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            var command = new OverviewCommand(execute, canExecute);
            _commands.Add(command);
            return command;
        }

        protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Notifies property listeners first, then refreshes every tracked command, whichever
            // property changed.
            base.OnPropertyChanged(propertyName);
            foreach (var command in _commands)
            {
                command.Refresh();
            }
        }

        /// <summary>
        /// With no canExecute delegate, the command is always executable. Execute re-checks
        /// CanExecute, so a call made while disabled does nothing.
        /// </summary>
        private sealed class OverviewCommand(Action<object?> execute, Func<object?, bool>? canExecute) : ICommand
        {
            public event EventHandler? CanExecuteChanged;

            public bool CanExecute(object? parameter)
            {
                return canExecute?.Invoke(parameter) ?? true;
            }

            public void Execute(object? parameter)
            {
                if (CanExecute(parameter))
                {
                    execute(parameter);
                }
            }

            public void Refresh()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
