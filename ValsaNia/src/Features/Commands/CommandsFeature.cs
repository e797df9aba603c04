/*
 * Registers each injected command with the registry on activation and unregisters them on
 * deactivation. Both methods run synchronously and return an already completed task.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValsaNia.Features.Commands;

internal class CommandsFeature(ICommandRegistry commandRegistry, IEnumerable<ICommand> allCommands) : IFeature
{
    public string DisplayName => "Application commands";

    public Task ActivateAsync()
    {
        foreach (var command in allCommands)
        {
            commandRegistry.Register(command);
        }
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        // Enumerates the same injected sequence that activation walked, so each command registered
        // there is unregistered again.
        foreach (var command in allCommands)
        {
            commandRegistry.Unregister(command);
        }

        return Task.CompletedTask;
    }
}
