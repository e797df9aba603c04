/*
 * Runs a command given either as an instance or by its string id, optionally tagged with a
 * CommandInvocationSource, and reports the outcome as a Task<bool>.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Commands;

public interface ICommandService
{
    Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand;
    Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand;
    Task<bool> ExecuteCommand(string commandId);
    Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source);
}
