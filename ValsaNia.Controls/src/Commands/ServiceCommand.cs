namespace ValsaNia.Controls.Commands;

using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Utilities;

/// <summary>
/// Runs the command registered under <see cref="CommandId"/> through the command service; a failure goes to
/// the global exception handler.
/// </summary>
public sealed class ServiceCommand : RelayCommand
{
    public ServiceCommand(ICommandService commands, IGlobalExceptionHandler errors, string commandId, Func<bool>? canExecute = null)
        : base(async _ =>
            {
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
