namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

/// <summary>
/// Settings a component holds of its own.
/// </summary>
public interface IDeviceSettingsCapability : ICapability
{
    /// <summary>
    /// Settings come in groups; each group is applied on its own through its group id.
    /// </summary>
    Task<IReadOnlyList<DeviceSettingsGroup>> GetSettings(CancellationToken token = default);

    /// <summary>
    /// Sends the submitted values for the group and reports which were rejected.
    /// </summary>
    Task<DeviceSettingsApplyResult> ApplySettings(
        string groupId, IReadOnlyDictionary<string, string> values, CancellationToken token = default);
}
