using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Commands.Services;

/// <summary>
/// Runs commands through their handlers. A command is reported as done unless no handler exists,
/// the handler throws, or its result is a failure; a handler with nothing to report (null) counts
/// as done.
/// </summary>
internal sealed class CommandService(
    CommandHandlerResolver handlers,
    ICommandRegistry registry,
    CommandExecutionDurationTracker durations,
    ILogger<CommandService> logger) : ICommandService
{
    public Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand =>
        ExecuteCommand(command, CommandInvocationSource.Internal);

    public async Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand
    {
        var handler = handlers.Resolve(command);
        if (handler is null)
        {
            logger.LogWarning("No handler for command '{CommandId}' ({CommandType}) from {Source}", command.Id, command.GetType().Name, source);
            return false;
        }

        using var measurement = durations.BeginMeasurement();
        try
        {
            var result = await handler(command);
            if (result is { IsSuccess: false })
                logger.LogWarning("Command '{Command}' from {Source} failed after {Elapsed} ms: {Reason}",
                    command.DisplayName, source, (int)measurement.Elapsed.TotalMilliseconds, result.FailureReason);
            else
                logger.LogInformation("Command '{Command}' from {Source} ran in {Elapsed} ms",
                    command.DisplayName, source, (int)measurement.Elapsed.TotalMilliseconds);
            return result?.IsSuccess ?? true;
        }
        catch (Exception error)
        {
            logger.LogError(error, "Command '{Command}' from {Source} threw", command.DisplayName, source);
            return false;
        }
    }

    public Task<bool> ExecuteCommand(string commandId) =>
        ExecuteCommand(commandId, CommandInvocationSource.Internal);

    /// <summary>Runs the registered command with this id; an unknown id does nothing and gives false.</summary>
    public Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source)
    {
        var command = registry.FindCommand(commandId);
        if (command is not null)
            return ExecuteCommand(command, source);
        logger.LogWarning("No command is registered with id '{CommandId}'", commandId);
        return Task.FromResult(false);
    }
}
