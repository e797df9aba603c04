namespace ValsaNia.Contracts.Features.Commands;

/// <summary>
/// Non-generic base of every command handler, so handlers of any command type can be registered.
/// </summary>
public interface ICommandHandler
{
}
