/*
 * Contract for a command identified by a string Id, with a display name.
 */
namespace ValsaNia.Contracts.Features.Commands;

public interface ICommand
{
    string Id { get; }
    string DisplayName { get; }
}
