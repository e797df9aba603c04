/*
 * Builds an ICommand that selects one input source on a component, given the source's id and name.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;

public interface IInputSourceSelectionCommandFactory
{
    ICommand CreateSelectCommand(IAudioComponent audioComponent, string inputSourceId, string inputSourceName);
}
