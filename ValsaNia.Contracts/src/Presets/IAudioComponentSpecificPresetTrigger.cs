namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// For PresetTriggers which are tied to a specific audio component,
/// independent from which one is currently selected (e.g. a music player
/// state trigger which names a particular UPnP renderer).
/// </summary>
public interface IAudioComponentSpecificPresetTrigger : IPresetTrigger
{
    /// <summary>
    /// Returns the component id named in the trigger settings, so the trigger stays on that
    /// component whatever is selected.
    /// </summary>
    string GetAudioComponentId(PresetTriggerSettings triggerSettings);
}
