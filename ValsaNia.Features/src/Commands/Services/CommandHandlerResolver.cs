using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Commands.Services;

/// <summary>
/// Finds the handler for a command: first one registered for its id (plugins register theirs this
/// way), then an <see cref="ICommandHandler{TCommand}"/> service for its type or a base type.
/// </summary>
internal sealed class CommandHandlerResolver(IServiceProvider services) : ICommandHandlerRegistrar
{
    private readonly ConcurrentDictionary<string, Func<ICommand, Task<IOperationResult>>> _handlersById = new();

    /// <summary>Registering the same id again replaces the earlier handler.</summary>
    public void RegisterHandler(string commandId, Func<ICommand, Task<IOperationResult>> handler) =>
        _handlersById[commandId] = handler;

    public Func<ICommand, Task<IOperationResult>>? Resolve(ICommand command)
    {
        if (_handlersById.TryGetValue(command.Id, out var byId))
            return byId;
        // The runtime type decides, so a command passed on as a plain ICommand still finds its
        // handler.
        for (var type = command.GetType(); type is not null && typeof(ICommand).IsAssignableFrom(type); type = type.BaseType)
        {
            var handlerType = typeof(ICommandHandler<>).MakeGenericType(type);
            if (services.GetService(handlerType) is { } handler)
                return item => (Task<IOperationResult>)handlerType.GetMethod(nameof(ICommandHandler<ICommand>.Handle))!
                    .Invoke(handler, [item])!;
        }
        return null;
    }
}
