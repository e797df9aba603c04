/*
 * Lists a component's presets and starts one by its integer number.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;

public interface IPresetCapability : ICapability
{
    Task<IReadOnlyCollection<Preset>> GetPresets();
    Task<OperationResult> StartPreset(int presetNumber);
}
