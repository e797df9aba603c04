/*
 * Settings view model for the program startup trigger; it passes the trigger and settings to the
 * base class and adds nothing.
 */
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

internal class ProgramStartupPresetTriggerSettingsViewModel : PresetTriggerSettingsViewModel
{
    public ProgramStartupPresetTriggerSettingsViewModel(
        IPresetTrigger presetTrigger,
        PresetTriggerSettings settings)
        : base(presetTrigger, settings)
    {
    }
}
