/*
 * Contract for reading and changing links between audio components, each addressed by a component
 * id string.
 */
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

public interface IDeviceLinkService
{
    Task<IReadOnlyList<DeviceLinkInfo>> GetLinksAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a nullable capability, so a component may have none.
    /// </summary>
    ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking.IDeviceLinkCapability? GetLinkCapability(string componentId);

    Task<bool> AreLinkedAsync(string componentIdA, string componentIdB, CancellationToken cancellationToken = default);

    /// <summary>
    /// Leader comes first and member second; UnlinkAsync takes the same order.
    /// </summary>
    Task LinkAsync(string leaderComponentId, string memberComponentId, CancellationToken cancellationToken = default);

    Task UnlinkAsync(string leaderComponentId, string memberComponentId, CancellationToken cancellationToken = default);
}
