/*
 * Command that can be bound, carrying a category display name.
 */
namespace ValsaNia.Contracts.Features.Commands;

public interface IBindableCommand : ICommand
{
    string CategoryDisplayName { get; }
}
