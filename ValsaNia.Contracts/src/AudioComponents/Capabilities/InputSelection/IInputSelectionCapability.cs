/*
 * Lists input sources, reads the active source id and sets the active source by id, returning an
 * OperationResult.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;

public interface IInputSelectionCapability : ICapability
{
    Task<AmpSource[]> GetInputSources();
    Task<string> GetActiveInputSourceId();
    Task<OperationResult> SetActiveInputSourceById(string inputId);
}
