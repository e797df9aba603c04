/*
 * Declares a Dirac profile capability that lists, reads and selects presets. It also reports
 * whether Dirac is accessible and enabled, switches Dirac on or off, and starts or stops
 * monitoring.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;

namespace ValsaNia.DiracPlugin.Features.Dirac;

public interface IDiracPresetSelectionCapability : IDiracProfileCapability
{
    Task<IReadOnlyCollection<DiracPreset>> GetPresets();
    Task<DiracPreset> GetActivePreset();
    Task SelectPreset(string presetName);

    Task<bool> IsDiracAccessible();

    Task<bool> IsDiracEnabled();
    Task EnableDirac();
    Task DisableDirac();

    void StartMonitoring();
    void StopMonitoring();
}
