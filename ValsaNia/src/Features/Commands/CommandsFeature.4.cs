/*
 * Makes the full set of injected commands into a feature that can be switched on and off.
 * Activation registers every command with the shared registry, deactivation unregisters the same
 * set, and both finish synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Commands
{
    internal class CommandsFeature : IFeature
    {
        private readonly ICommandRegistry _commandRegistry;
        /// <summary>
        /// Both activation and deactivation walk this same enumerable, so it must yield the same
        /// commands each time for unregistering to undo registering.
        /// </summary>
        private readonly IEnumerable<ICommand> _allCommands;

        public CommandsFeature(ICommandRegistry commandRegistry, IEnumerable<ICommand> allCommands)
        {
            _commandRegistry = commandRegistry;
            _allCommands = allCommands;
        }

        public string DisplayName => "Application commands";

        public Task ActivateAsync()
        {
            foreach (ICommand command in _allCommands)
            {
                _commandRegistry.Register(command);
            }
            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            foreach (ICommand command in _allCommands)
            {
                _commandRegistry.Unregister(command);
            }
            return Task.CompletedTask;
        }
    }
}
