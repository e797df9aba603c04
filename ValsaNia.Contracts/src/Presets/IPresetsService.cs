/*
 * Stores presets through add, update and remove-by-id operations, exposes PresetsChanged, and runs
 * either a whole preset or only its sound controls, each returning a PresetExecutionResult.
 */
using System;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Presets;

public interface IPresetsService
{
    public event EventHandler PresetsChanged;

    Preset[] GetPresets();
    Preset[] GetPresetsWithSoundControls();
    void AddPreset(Preset preset);
    void UpdatePreset(Preset preset);
    void RemovePreset(string id);
    Task<PresetExecutionResult> ExecutePreset(Preset preset);
    Task<PresetExecutionResult> ExecuteSoundControls(Preset preset);
}
