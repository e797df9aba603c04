/*
 * Holds one device setting as an immutable record with value equality.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

/// <summary>
/// Options and Conditions lists are compared by reference when records are compared for equality.
/// </summary>
public sealed record DeviceSetting(
    string Id,
    string Name,
    DeviceSettingKind Kind,
    string Value,
    IReadOnlyList<DeviceSettingOption>? Options = null,
    string Description = "",
    IReadOnlyList<DeviceSettingCondition>? Conditions = null,
    bool IsEnabled = true);
