namespace ValsaNia.Features.Presets.StandardPresetTriggers;

using Contracts.Features.Presets;

/// <summary>
/// A preset trigger fired when ValsaNia is shutting down.
/// </summary>
internal class ProgramShutdownPresetTrigger : IPresetTrigger
{
    /// <summary>
    /// Stable, persisted identifier for this preset trigger type.
    /// </summary>
    public string Id => "ProgramShutdownPresetTrigger";

    /// <summary>
    /// Human-readable name of this preset trigger type.
    /// </summary>
    public string DisplayName => "Program Shutdown";

    /// <summary>
    /// Human-readable description of this preset trigger type.
    /// </summary>
    public string Description => "Triggers when ValsaNia is shutting down";

    /// <summary>
    /// Category this preset trigger belongs to.
    /// </summary>
    public string Category => "General";

    /// <summary>
    /// Determines whether the given trigger settings represent this trigger type.
    /// There are no parameters to match, so any settings with the matching type
    /// are considered a match.
    /// </summary>
    /// <param name="settings">The trigger settings to test.</param>
    public bool Matches(PresetTriggerSettings settings)
    {
        // Ordinal comparison against Id, which is persisted. Renaming Id would stop already saved
        // presets from matching this trigger.
        return settings.Type == this.Id;
    }
}
