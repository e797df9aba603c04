using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;

namespace ValsaNia.DiracPlugin.Features.Dirac;

/// <summary>
/// Operational Dirac behavior over the wire-friendly profile capability.
/// </summary>
public interface IDiracPresetSelectionCapability : IDiracProfileCapability
{
    /// <summary>
    /// Gets the available enabled Dirac presets. The preset's Value is the display name.
    /// </summary>
    Task<IReadOnlyCollection<DiracPreset>> GetPresets();

    /// <summary>
    /// Gets the currently active preset.
    /// </summary>
    Task<DiracPreset?> GetActivePreset();

    /// <summary>
    /// Select a Dirac preset/filter by display name.
    /// </summary>
    /// <param name="presetName">The display name of the preset to select.</param>
    Task SelectPreset(string presetName);

    /// <summary>
    /// Checks if Dirac is accessible (service availability).
    /// </summary>
    Task<bool> IsDiracAccessible();

    /// <summary>
    /// Checks if Dirac is currently enabled (active and processing).
    /// </summary>
    Task<bool> IsDiracEnabled();

    /// <summary>
    /// Enables Dirac processing.
    /// </summary>
    Task EnableDirac();

    /// <summary>
    /// Disables Dirac processing.
    /// </summary>
    Task DisableDirac();

    /// <summary>
    /// Start monitoring for Dirac state changes.
    /// </summary>
    void StartMonitoring();

    /// <summary>
    /// Stop monitoring for Dirac state changes.
    /// </summary>
    void StopMonitoring();
}
