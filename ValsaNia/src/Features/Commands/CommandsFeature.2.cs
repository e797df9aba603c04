using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Commands;

/// <summary>
/// Feature that provides commands to the application.
/// </summary>
internal sealed class CommandsFeature : IFeature
{
    private readonly ICommandRegistry _commandRegistry;
    /// <summary>
    /// Activation and deactivation both enumerate this sequence, so deactivation unregisters the
    /// same commands only if it yields the same items each time.
    /// </summary>
    private readonly IEnumerable<ICommand> _allCommands;

    public CommandsFeature(ICommandRegistry commandRegistry, IEnumerable<ICommand> allCommands)
    {
        _commandRegistry = commandRegistry;
        _allCommands = allCommands;
    }

    /// <inheritdoc />
    public string DisplayName => "Application commands";

    /// <inheritdoc />
    public Task ActivateAsync()
    {
        // Register all commands from this feature with the central registry
        foreach (var command in _allCommands)
        {
            // Registration is synchronous, so the returned task is already complete once every
            // command is registered.
            _commandRegistry.Register(command);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeactivateAsync()
    {
        // Unregister all commands from this feature
        foreach (var command in _allCommands)
        {
            _commandRegistry.Unregister(command);
        }

        return Task.CompletedTask;
    }
}
