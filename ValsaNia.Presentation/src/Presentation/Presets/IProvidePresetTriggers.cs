/*
 * Contract for listing preset trigger registrations and, for given trigger settings, producing a
 * settings view model and a control, with a bool result.
 */
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Presentation.Presets;

public interface IProvidePresetTriggers<TControl> where TControl : class {

	PresetTriggerRegistration[] GetPresetTriggers();
	bool CreateControlForPresetTrigger(PresetTriggerSettings triggerSettings, out PresetTriggerSettingsViewModel settingsViewModel, out TControl settingsControl);

}
