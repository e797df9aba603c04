using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

/// <summary>
/// Preset trigger that fires when the application is exiting.
/// </summary>
internal class ProgramShutdownPresetTrigger : IPresetTrigger
{
    public string Id => "ProgramShutdownPresetTrigger";
    public string DisplayName => "Program Shutdown";
    public string Description => "Triggers when ValsaNia is shutting down";
    public string Category => "General";
    /// <summary>
    /// Matches on the settings type alone; this trigger takes no parameters.
    /// </summary>
    public bool Matches(PresetTriggerSettings settings) => settings.Type == Id;
}
