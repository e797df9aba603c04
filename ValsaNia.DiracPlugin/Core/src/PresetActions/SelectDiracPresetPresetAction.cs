/*
 * Runs the preset-activation step that switches a device to a chosen Dirac Live preset. It reads
 * the component id and the preset value from the action's parameters and finds the component in
 * the execution context. The selection goes to DiracDeviceActions only when that component exposes
 * the Dirac preset selection capability. A missing preset value, component or capability ends the
 * action quietly, while a missing component id throws.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

internal class SelectDiracPresetPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider, DiracDeviceActions actions) : IAudioComponentSpecificPresetAction
{
	public const string AudioComponentIdParameterName = "AudioComponentId";
	public const string PresetValueParameterName = "PresetValue";

	public string Id => "SelectDiracPresetPresetAction";
	public string DisplayName => "Select Dirac Preset";
	public string Description => "Activate a specific Dirac Live preset on the device when the Preset is activated";
	public string Category => "Amplifier";

	public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
	{
		// This runs before any quiet-return check, so an action saved without a component id fails
		// loudly instead of doing nothing.
		var audioComponentId = GetAudioComponentId(actionSettings);
		if (!actionSettings.Parameters.TryGetValue(PresetValueParameterName, out var presetValue)) return;
		if (!context.Components.TryGetValue(audioComponentId, out var audioComponent)) return;
		if (capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IDiracPresetSelectionCapability>() is null) return;
		// requireCurrent is false, so the preset is applied even when this component is not the
		// currently controlled amplifier; the licence check in DiracDeviceActions still runs.
		await actions.Select(audioComponentId, presetValue, requireCurrent: false);
	}

	public string GetAudioComponentId(PresetActionSettings actionSettings)
	{
		if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
		{
			return audioComponentId;
		}
		throw new InvalidOperationException($"{AudioComponentIdParameterName} parameter is required for SelectDiracPresetPresetAction.");
	}
}
