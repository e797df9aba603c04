using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

/// <summary>
/// A single logical device-link edge, backend-neutral: the list a UI
/// or another feature reads to draw every active link, with no backend identity baked in.
/// </summary>
/// <param name="LeaderDeviceId">The leader device's component id.</param>
/// <param name="MemberDeviceId">Each member device's component id.</param>
/// <param name="TechnologyName">The link technology, e.g. "Sonos Link Group".</param>
public sealed record DeviceLinkInfo(string LeaderDeviceId, string MemberDeviceId, string TechnologyName);

/// <summary>
/// Discovery-agnostic device-link service. Reads live
/// <see cref="IDeviceLinkCapability"/> state from every active component and exposes a
/// single backend-neutral list of links plus leader/member resolution, so nothing outside the
/// plugin needs to know which link technology produced it.
/// </summary>
internal sealed class DeviceLinkService : IDeviceLinkService
{
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
    public DeviceLinkService(
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesResolver)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesResolver = capabilitiesResolver;
    }

    /// <inheritdoc />
    public IDeviceLinkCapability? GetLinkCapability(string componentId)
    {
        // Only active components are searched, so an inactive id yields null like an unknown one.
        var component = _audioComponentManager.ActiveComponents
            .FirstOrDefault(c => c.Id == componentId);
        return component is null
            ? null
            : _capabilitiesResolver.GetCapability<IDeviceLinkCapability>(component);
    }

    public async Task<IReadOnlyList<DeviceLinkInfo>> GetLinksAsync(CancellationToken cancellationToken = default)
    {
        // Keyed by technology plus the sorted id pair, so the same link reported by the leader and
        // again by a member becomes one edge.
        var edges = new Dictionary<string, DeviceLinkInfo>(StringComparer.Ordinal);

        foreach (var component in _audioComponentManager.ActiveComponents)
        {
            var capability = _capabilitiesResolver.GetCapability<IDeviceLinkCapability>(component);
            if (capability is null)
            {
                continue;
            }

            DeviceLinkState state;
            try
            {
                // Cancellation also lands in the catch below, so a cancelled call returns a
                // partial list instead of throwing.
                state = await capability.GetLinkStateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A single component whose link state can't be read doesn't abort the whole list.
                continue;
            }

            if (!state.IsLinked)
            {
                // Not-linked components are their own standalone nodes, not an edge.
                continue;
            }

            // A linked state without a leader id cannot form an edge and is skipped.
            var leaderId = state.Leader?.ComponentId;
            if (leaderId is null)
            {
                continue;
            }

            foreach (var member in state.Members)
            {
                // Members with no id are skipped; the leader may appear in its own member
                // list and is not filtered here.
                if (member.ComponentId is null)
                {
                    continue;
                }

                var key = BuildEdgeKey(capability.LinkTechnologyName, leaderId, member.ComponentId);
                // Later reports overwrite earlier ones for the same key, so the stored leader and
                // member order is whichever component reported last.
                edges[key] = new DeviceLinkInfo(leaderId, member.ComponentId, capability.LinkTechnologyName);
            }
        }

        return edges.Values.ToList();
    }

    /// <summary>
    /// Direction-agnostic check; each call rebuilds the full list by querying every component.
    /// </summary>
    public async Task<bool> AreLinkedAsync(string componentIdA, string componentIdB, CancellationToken cancellationToken = default)
    {
        var links = await GetLinksAsync(cancellationToken).ConfigureAwait(false);
        return links.Any(l =>
            (l.LeaderDeviceId == componentIdA && l.MemberDeviceId == componentIdB) ||
            (l.LeaderDeviceId == componentIdB && l.MemberDeviceId == componentIdA));
    }

    public async Task LinkAsync(string leaderComponentId, string memberComponentId, CancellationToken cancellationToken = default)
    {
        var components = _audioComponentManager.ActiveComponents;
        var leader = components.FirstOrDefault(c => c.Id == leaderComponentId);
        var member = components.FirstOrDefault(c => c.Id == memberComponentId);
        // A missing component gives a null status, so unknown ids fail this check too.
        if (leader?.Status != AudioComponentStatus.Connected || member?.Status != AudioComponentStatus.Connected)
        {
            // Both endpoints must be connected components.
            throw new InvalidOperationException(
                "Both devices must be connected before they can be linked. Connect both devices and try again.");
        }

        // The link is driven from the leader's capability; a leader without one returns without
        // linking and without an error.
        var capability = GetLinkCapability(leaderComponentId);
        if (capability is null)
        {
            return;
        }

        var result = await capability.LinkToAsync(memberComponentId, cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.FailureReason ?? "Couldn't link the devices.");
        }
    }

    public async Task UnlinkAsync(string leaderComponentId, string memberComponentId, CancellationToken cancellationToken = default)
    {
        // No connection check here, so unlinking is attempted whatever the devices' status; a
        // missing capability is a silent no-op.
        var capability = GetLinkCapability(leaderComponentId);
        if (capability is null)
        {
            return;
        }

        var result = await capability.UnlinkFromAsync(memberComponentId, cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.FailureReason ?? "Couldn't unlink the devices.");
        }
    }

    /// <summary>
    /// Collapses the (leader, member) pair into one edge key regardless of which component reported
    /// it; `a` and `b` are sorted so the same pair always keys identically.
    /// </summary>
    private static string BuildEdgeKey(string technology, string a, string b)
    {
        // Ordinal comparison keeps the key independent of culture; e.g. ("T","b","a") and
        // ("T","a","b") both give "T|a|b".
        return string.CompareOrdinal(a, b) <= 0
            ? $"{technology}|{a}|{b}"
            : $"{technology}|{b}|{a}";
    }
}
