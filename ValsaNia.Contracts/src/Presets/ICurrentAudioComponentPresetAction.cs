using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// For PresetActions which are tied to whatever audio component is currently
/// selected, and need to filter/act on that component's specific capabilities
/// (e.g. "Toggle Tone Controls On Selected Amplifier").
///
/// PresetActions tied to a specific audio component
/// (e.g. "Select Input Source" on the Primary Amplifier) should implement
/// IAudioComponentSpecificPresetAction instead.
/// </summary>
public interface ICurrentAudioComponentPresetAction : IPresetAction
{
    /// <summary>
    /// Returns a type rather than an id, because the actual component is whichever one of that type
    /// is currently selected at run time.
    /// </summary>
    AudioComponentType GetAudioComponentType(PresetActionSettings actionSettings);
}
