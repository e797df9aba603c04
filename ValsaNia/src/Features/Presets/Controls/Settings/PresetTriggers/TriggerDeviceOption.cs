/*
 * Pairs a device id with the text shown in the picker.
 */
namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

internal sealed record TriggerDeviceOption(string Id, string DisplayName);
