/*
 * Reports whether a HEOS player is grouped and links or unlinks it with other players, by
 * resolving ValsaNia component ids to HEOS player ids and sending the whole desired membership to
 * the client's SetGroupAsync. Every public operation first reads the component's current
 * HeosClient and PlayerId, and treats a missing client or a PlayerId of 0 as not connected. Peers
 * are found among the manager's active HEOS components by id. If a peer has no PlayerId yet, the
 * code falls back to matching its Hostname against the player list's IpAddress. Link state goes
 * the other way, mapping each group member back to a component id through the same two matches.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// HEOS device linking: translates ValsaNia's "link two components" intent into HEOS group commands.
/// </summary>
internal sealed class HeosDeviceLinkCapability : IDeviceLinkCapability, IDeviceGroupStatusCapability
{
    /// <summary>
    /// Its HeosClient and PlayerId are read again on every call, so a reconnect between calls is
    /// picked up without rebuilding this capability.
    /// </summary>
    private readonly HeosAudioComponent _component;
    /// <summary>
    /// Supplies the active components used to resolve peers by id and to map HEOS player ids back
    /// to component ids.
    /// </summary>
    private readonly IAudioComponentManager _audioComponentManager;

    public HeosDeviceLinkCapability(HeosAudioComponent component, IAudioComponentManager audioComponentManager)
    {
        _component = component;
        _audioComponentManager = audioComponentManager;
    }

    public string AudioComponentId => _component.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public string LinkTechnologyName => "HEOS Group";

    /// <inheritdoc />
    /// <remarks>
    /// A device counts as grouped when it's in any group with more than one member. Returns
    /// <c>null</c> when the transport is unavailable rather than guessing.
    /// </remarks>
    public async Task<bool?> GetIsGroupedAsync(CancellationToken cancellationToken = default)
    {
        var client = _component.HeosClient;
        // PlayerId 0 means the player id is not yet known, so the grouped state is reported as
        // unknown rather than false.
        if (client is null || _component.PlayerId == 0)
        {
            return null;
        }

        try
        {
            var groups = await client.TryGetGroupsAsync(cancellationToken).ConfigureAwait(false);
            // A null group list makes the whole expression null through the ?. operator. With
            // groups {[1,2],[3]} and this player 1 the result is true; as player 3 it is false,
            // because one-member groups don't count.
            return groups?.Any(group => group.Members.Count > 1 &&
                                        group.Members.Any(member => member.PlayerId == _component.PlayerId));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<DeviceLinkState> GetLinkStateAsync(CancellationToken cancellationToken = default)
    {
        var client = _component.HeosClient;
        if (client is null || _component.PlayerId == 0)
        {
            return DeviceLinkState.Unlinked(_component.Id);
        }

        try
        {
            var groups = await client.GetGroupsAsync(cancellationToken).ConfigureAwait(false);
            // Takes the first group that contains this player.
            var myGroup = groups.FirstOrDefault(g => g.Members.Any(m => m.PlayerId == _component.PlayerId));
            // Missing groups and one-member groups both count as unlinked.
            if (myGroup is null || myGroup.Members.Count < 2)
            {
                return DeviceLinkState.Unlinked(_component.Id);
            }

            // Map each group member back to a ValsaNia component id, where possible.
            var players = await client.GetPlayersAsync(cancellationToken).ConfigureAwait(false);
            // A member's id is null when neither the player id nor the host match finds an active
            // component.
            var members = myGroup.Members.Select(m => new DeviceLinkMember(
                ResolveComponentIdByPlayerId(m.PlayerId, players),
                m.IsLeader ? DeviceLinkRole.Leader : DeviceLinkRole.Member)).ToList();

            return new DeviceLinkState(members);
        }
        catch
        {
            // Every failure, cancellation included, is reported as unlinked instead of being
            // thrown.
            return DeviceLinkState.Unlinked(_component.Id);
        }
    }

    public async Task<OperationResult> LinkToAsync(string peerComponentId, CancellationToken cancellationToken = default)
    {
        var client = _component.HeosClient;
        if (client is null || _component.PlayerId == 0)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        // Resolution happens before any group query, so an unknown peer fails without touching the
        // network.
        var peerPlayerId = await ResolvePeerPlayerIdAsync(client, peerComponentId, cancellationToken).ConfigureAwait(false);
        if (peerPlayerId is null)
        {
            return OperationResult.Failure("Couldn't find the peer device on the HEOS network.");
        }

        // Combine us + peer with anyone already grouped with us, so linking doesn't blow away existing groups.
        var playerIds = new List<long> { _component.PlayerId };
        // Unlike the status methods, this call is not wrapped in try, so transport errors reach
        // the caller.
        var groups = await client.GetGroupsAsync(cancellationToken).ConfigureAwait(false);
        var existingGroup = groups.FirstOrDefault(g => g.Members.Any(m => m.PlayerId == _component.PlayerId));
        if (existingGroup is not null)
        {
            // This player stays first. Example: this=1, group [1,2], peer 3 gives [1,2,3].
            playerIds.AddRange(existingGroup.Members.Where(m => m.PlayerId != _component.PlayerId).Select(m => m.PlayerId));
        }
        // A peer that is already a member isn't added twice, so with peer 2 the list stays [1,2].
        if (!playerIds.Contains(peerPlayerId.Value))
        {
            playerIds.Add(peerPlayerId.Value);
        }

        // The array is the complete membership to set, not a delta.
        await client.SetGroupAsync(playerIds.ToArray(), cancellationToken).ConfigureAwait(false);
        return OperationResult.Success();
    }

    public async Task<OperationResult> UnlinkFromAsync(string peerComponentId, CancellationToken cancellationToken = default)
    {
        var client = _component.HeosClient;
        if (client is null || _component.PlayerId == 0)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        var peerPlayerId = await ResolvePeerPlayerIdAsync(client, peerComponentId, cancellationToken).ConfigureAwait(false);
        if (peerPlayerId is null)
        {
            return OperationResult.Failure("Couldn't find the peer device on the HEOS network.");
        }

        var groups = await client.GetGroupsAsync(cancellationToken).ConfigureAwait(false);
        var existingGroup = groups.FirstOrDefault(g => g.Members.Any(m => m.PlayerId == _component.PlayerId));
        // Only the group that contains this player is considered.
        if (existingGroup is null)
        {
            return OperationResult.Failure("The devices are not currently grouped.");
        }

        // Remaining members are the group minus the peer; send the updated membership (us first so we stay the leader).
        var remaining = existingGroup.Members
            .Select(m => m.PlayerId)
            .Where(id => id != peerPlayerId.Value)
            .OrderByDescending(id => id == _component.PlayerId)
            .ToArray();

        // The result is empty only when every member id equals the peer's, that is, when this
        // player's own id was passed as the peer.
        if (remaining.Length == 0)
        {
            return OperationResult.Failure("The devices are not currently grouped.");
        }

        // A single remaining id, such as [1], is still sent as the new membership.
        await client.SetGroupAsync(remaining, cancellationToken).ConfigureAwait(false);
        return OperationResult.Success();
    }

    /// <summary>
    /// Tries an exact PlayerId match on active HEOS components first. Then it takes the player's
    /// IpAddress from the list and compares it with each component's Hostname, returning null if
    /// neither matches.
    /// </summary>
    private string? ResolveComponentIdByPlayerId(long playerId, IReadOnlyList<HeosPlayer> players)
    {
        var candidates = _audioComponentManager.ActiveComponents.OfType<HeosAudioComponent>().ToArray();
        var byPlayerId = candidates.FirstOrDefault(c => c.PlayerId == playerId);
        if (byPlayerId is not null)
        {
            return byPlayerId.Id;
        }

        var hostname = players.FirstOrDefault(p => p.PlayerId == playerId)?.IpAddress;
        return hostname is null ? null : candidates.FirstOrDefault(c => HostsMatch(c.Hostname, hostname))?.Id;
    }

    /// <summary>
    /// The component must be active and a HEOS component with exactly this id, otherwise the result
    /// is null.
    /// </summary>
    private async Task<long?> ResolvePeerPlayerIdAsync(HeosClient.Heos client, string peerComponentId, CancellationToken cancellationToken)
    {
        var comp = _audioComponentManager.ActiveComponents
            .OfType<HeosAudioComponent>()
            .FirstOrDefault(c => c.Id == peerComponentId);
        if (comp is null)
        {
            return null;
        }

        if (comp.PlayerId != 0)
        {
            return comp.PlayerId;
        }

        // Fall back to the player list by matching the hostname in case the component hasn't picked up its PlayerId yet.
        var players = await client.GetPlayersAsync(cancellationToken).ConfigureAwait(false);
        return FindPlayerIdByHost(players, comp.Hostname);
    }

    /// <summary>
    /// Returns the first player whose IpAddress matches the host, or null if none does.
    /// </summary>
    internal static long? FindPlayerIdByHost(IEnumerable<HeosPlayer> players, string hostname) =>
        players.FirstOrDefault(player => HostsMatch(player.IpAddress, hostname))?.PlayerId;

    /// <summary>
    /// Plain text comparison after trimming, ignoring case: " Host.Local " matches "host.local",
    /// but a hostname never matches its IP address because nothing is resolved.
    /// </summary>
    private static bool HostsMatch(string left, string right)
    {
        return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
