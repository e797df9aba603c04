/*
 * Groups device settings under an Id and name; Description defaults to empty.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

    public sealed record DeviceSettingsGroup(
        string Id,
        string Name,
        IReadOnlyList<DeviceSetting> Settings,
        string Description = "");
