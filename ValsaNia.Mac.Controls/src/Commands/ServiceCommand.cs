/*
 * Binds a command id to ICommandService. Executing it runs that id and passes any exception to the
 * global handler. The optional parameterless check gates CanExecute, and the command parameter is
 * ignored.
 */
namespace ValsaNia.Mac.Controls.Commands;

using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;

public sealed class ServiceCommand : RelayCommand
{
    public ServiceCommand(
        ICommandService commands,
        IGlobalExceptionHandler errors,
        string commandId,
        Func<bool>? canExecute = null)
        : base(
            async _ =>
            {
                // The lambda is async void, so Execute returns at the first pending await, and
                // failures have to be caught here.
                try
                {
                    await commands.ExecuteCommand(commandId);
                }
                catch (Exception ex)
                {
                    errors.HandleException(ex, false);
                }
            },
            _ => canExecute?.Invoke() ?? true)
    {
        CommandId = commandId;
    }

    public string CommandId { get; }
}
