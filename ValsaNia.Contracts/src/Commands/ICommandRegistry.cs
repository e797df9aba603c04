/*
 * Registers and unregisters commands, finds one by id, lists them all, and exposes a Changed
 * event.
 */
using System;

namespace ValsaNia.Contracts.Features.Commands;

public interface ICommandRegistry
{
    event Action Changed;

    void Register(ICommand command);
    void Unregister(ICommand command);
    ICommand FindCommand(string commandId);
    ICommand[] GetAllCommands();
}
