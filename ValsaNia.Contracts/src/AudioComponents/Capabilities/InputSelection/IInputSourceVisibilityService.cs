/*
 * Gets and sets, per component id, the ids of input sources to hide.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;

public interface IInputSourceVisibilityService
{
    HashSet<string> GetHiddenSourceIds(string audioComponentId);
    void SetHiddenSourceIds(string audioComponentId, IEnumerable<string> hiddenSourceIds);
}
