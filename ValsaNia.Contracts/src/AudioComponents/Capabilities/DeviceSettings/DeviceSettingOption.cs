/*
 * Immutable id and display-name pair for one selectable setting option.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

public sealed record DeviceSettingOption(
    string Id,
    string Name);
