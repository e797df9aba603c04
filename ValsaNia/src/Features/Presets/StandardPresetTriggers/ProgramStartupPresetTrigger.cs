using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

/// <summary>
/// Preset trigger that fires when the application finishes startup.
/// </summary>
internal class ProgramStartupPresetTrigger : IPresetTrigger
{
    public string Id => "ProgramStartupPresetTrigger";
    public string DisplayName => "Program Startup";
    public string Description => "Triggers when ValsaNia starts";
    public string Category => "General";
    /// <summary>
    /// Matches on the settings type alone; this trigger takes no parameters.
    /// </summary>
    public bool Matches(PresetTriggerSettings settings) => settings.Type == Id;
}
