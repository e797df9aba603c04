/*
 * Binds a command id to an async delegate that produces an IOperationResult.
 */
using System;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Commands;

public interface ICommandHandlerRegistrar
{
    void RegisterHandler(string commandId, Func<ICommand, Task<IOperationResult>> handler);
}
