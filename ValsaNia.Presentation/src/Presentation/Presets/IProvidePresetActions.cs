/*
 * Contract for listing preset action registrations and, for given action settings, producing a
 * settings view model and a control, with a bool result.
 */
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Presentation.Presets;

public interface IProvidePresetActions<TControl> where TControl : class {

	PresetActionRegistration[] GetPresetActions();
	bool CreateControlForPresetAction(PresetActionSettings actionSettings, out PresetActionSettingsViewModel settingsViewModel, out TControl settingsControl);

}
