/*
 * Typed handler contract that processes one command type and asynchronously returns an
 * IOperationResult.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Commands;

public interface ICommandHandler<in TCommand> : ICommandHandler where TCommand : ICommand
{
    Task<IOperationResult> Handle(TCommand command);
}
