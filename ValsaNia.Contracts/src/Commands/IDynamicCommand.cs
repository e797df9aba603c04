namespace ValsaNia.Contracts.Features.Commands;

/// <summary>
/// A command made at run time for one target (a device, an input, a preset) rather than registered
/// once in the command registry.
/// </summary>
public interface IDynamicCommand : ICommand
{
}
