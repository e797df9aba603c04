using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

namespace ValsaNia.Desktop.Settings;

/// <summary>Detachable editing snapshot of a device's control metadata and current state.</summary>
internal sealed record DeviceConfigurationSnapshot(
	double? MinimumStep,
	IReadOnlyList<DeviceSettingsGroup> Groups);
