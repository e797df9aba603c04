/*
 * Keeps a lock-guarded map from command Id to command, with at most one command per Id. Changed is
 * raised after each register or unregister call.
 */
using System.Linq;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Commands.Services;

public class CommandRegistry : ICommandRegistry
{
    public event Action? Changed;

    public void Register(ICommand command)
    {
        lock (_commands)
        {
            // Registering an Id that is already present replaces the earlier command.
            _commands[command.Id] = command;
        }
        // The event is raised after the lock is released, so handlers can call back into the
        // registry. It is raised even when Unregister removed nothing.
        Changed?.Invoke();
    }

    public void Unregister(ICommand command)
    {
        lock (_commands)
        {
            _commands.Remove(command.Id);
        }
        Changed?.Invoke();
    }

    public ICommand? FindCommand(string commandId)
    {
        lock (_commands)
        {
            if (_commands.TryGetValue(commandId, out var command))
            {
                return command;
            }
        }
        return null;
    }

    public ICommand[] GetAllCommands()
    {
        lock (_commands)
        {
            return _commands.Values.ToArray();
        }
    }

    private readonly Dictionary<string, ICommand> _commands = new();
}
