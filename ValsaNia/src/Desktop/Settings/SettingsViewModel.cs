/*
 * Base for settings pages that run one operation at a time. Commands made through Command run
 * their work inside Run, which sets Busy, clears Message and then fills it from any failure. Every
 * registered command is re-evaluated whenever Busy changes, so all of a page's commands disable
 * while one runs.
 */
using ValsaNia.Presentation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValsaNia.Desktop.Settings;

internal abstract class SettingsViewModel : ObservableModel
{
    private bool busy;
    private string message = "";
    private readonly List<SettingsCommand> commands = [];

    public bool Busy
    {
        get => busy;
        private set
        {
            busy = value;
            Changed();
            RefreshCommands();
        }
    }

    public string Message
    {
        get => message;
        protected set => Set(ref message, value);
    }

    protected ICommand Command(Func<Task> action, Func<bool>? enabled = null)
    {
        // The enabled check combines the busy gate with the optional predicate; with none given,
        // only Busy decides.
        var command = new SettingsCommand(
            () => Run(action),
            () => !Busy && (enabled?.Invoke() ?? true));
        commands.Add(command);
        return command;
    }

    protected ICommand Command(Action action, Func<bool>? enabled = null)
    {
        // The synchronous action is called inside the task lambda, so its exceptions are thrown
        // within Run and land in Message.
        return Command(() =>
        {
            action();
            return Task.CompletedTask;
        }, enabled);
    }

    protected async Task Run(Func<Task> action)
    {
        // A second call while one is running returns immediately instead of queuing.
        if (Busy)
        {
            return;
        }

        Busy = true;
        Message = "";
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            Message = "Cancelled.";
        }
        catch (Exception exception)
        {
            Message = exception.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    protected void RefreshCommands()
    {
        foreach (var command in commands)
        {
            command.Refresh();
        }
    }

    private sealed class SettingsCommand(Func<Task> execute, Func<bool> enabled) : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => enabled();

        public async void Execute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                await execute();
            }
        }

        public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
