namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// For PresetActions which are tied to a specific audio component,
/// independent from which one is selected in the app.
/// e.g.. "Select Input Source" on the Primary Amplifier.
///
/// PresetActions which depend on the currently selected component
/// (e.g. Toggle Tone Controls On Selected Amplifier)
/// should implement ICurrentAudioComponentPresetAction instead.
/// </summary>
public interface IAudioComponentSpecificPresetAction : IPresetAction
{
    /// <summary>
    /// Returns the id of the fixed component named in the settings, so the result does not change
    /// with the current selection.
    /// </summary>
    string GetAudioComponentId(PresetActionSettings actionSettings);
}
