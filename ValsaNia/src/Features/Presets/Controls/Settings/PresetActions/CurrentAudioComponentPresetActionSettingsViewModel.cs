/*
 * Passes the preset action and its settings straight to the base settings view model, adding no
 * members of its own.
 */
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

internal class CurrentAudioComponentPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    public CurrentAudioComponentPresetActionSettingsViewModel(IPresetAction presetAction, PresetActionSettings settings)
        : base(presetAction, settings)
    {
    }
}
