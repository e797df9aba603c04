/*
 * Adds each command from an injected collection to a command registry when the feature activates,
 * and removes them on deactivation. Both steps run synchronously and return an already-completed
 * task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Commands;

/// <summary>
/// Provides all available commands as a feature.
/// </summary>
internal class CommandsFeature : IFeature
{
    private readonly ICommandRegistry _commandRegistry;
    /// <summary>
    /// Enumerated again on both activation and deactivation, so the commands removed match the ones
    /// added as long as the sequence yields the same items each time.
    /// </summary>
    private readonly IEnumerable<ICommand> _allCommands;

    public CommandsFeature(ICommandRegistry commandRegistry, IEnumerable<ICommand> allCommands)
    {
        _commandRegistry = commandRegistry;
        _allCommands = allCommands;
    }

    /// <inheritdoc/>
    public string DisplayName => "Application commands";

    /// <inheritdoc/>
    public Task ActivateAsync()
    {
        // Register all commands
        foreach (var command in _allCommands)
        {
            _commandRegistry.Register(command);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task DeactivateAsync()
    {
        foreach (var command in _allCommands)
        {
            _commandRegistry.Unregister(command);
        }
        return Task.CompletedTask;
    }
}
