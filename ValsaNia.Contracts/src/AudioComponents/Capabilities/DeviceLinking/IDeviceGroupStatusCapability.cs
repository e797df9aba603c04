namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

/// <summary>
/// Reports whether a component currently belongs to any device group, including a
/// group formed outside this application's own linking.
/// </summary>
public interface IDeviceGroupStatusCapability : ICapability
{
    /// <summary>
    /// Null when the grouping state cannot be determined.
    /// </summary>
    Task<bool?> GetIsGroupedAsync(CancellationToken cancellationToken = default);
}
