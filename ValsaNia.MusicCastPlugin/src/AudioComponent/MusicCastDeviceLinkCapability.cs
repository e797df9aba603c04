/*
 * Groups this receiver with peer receivers over MusicCast Link by calling distribution operations
 * on this component's client and on the peer's client. This device acts as the server and the peer
 * as the client. Peers are looked up among the manager's active MusicCast components, by id for
 * link and unlink and by hostname for link state. The read methods return null or an Unlinked
 * state when there is no client or an error occurs. LinkToAsync and UnlinkFromAsync return a
 * failure result instead of throwing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.MusicCastClient.Models;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

internal sealed class MusicCastDeviceLinkCapability(MusicCastAudioComponent component, IAudioComponentManager audioComponentManager) : IDeviceLinkCapability, IDeviceGroupStatusCapability
{
    public string AudioComponentId => component.Id;
    public AudioComponentType ComponentType => AudioComponentType.Amplifier;
    public string LinkTechnologyName => "MusicCast Link";

    /// <summary>
    /// Compared with group ids read from the device, and sent to the peer when it is unlinked.
    /// </summary>
    private const string EmptyGroupId = "00000000000000000000000000000000";

    public async Task<bool?> GetIsGroupedAsync(CancellationToken cancellationToken = default)
    {
        var client = component.MusicCastClient;
        if (client is null) return null;
        try
        {
            var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);
            if (info is null) return null;

            // Examples: role "server" with two clients gives true, and "server" with an empty list
            // gives false. Role "client" with a non-empty group id other than EmptyGroupId gives
            // true. An unknown role, a "client" with an empty group id, or a "server" with no list
            // gives null.
            return info.Role switch
            {
                "none" => false,
                "client" when !string.IsNullOrEmpty(info.GroupId) => info.GroupId != EmptyGroupId,
                "server" when info.ClientList is not null => info.ClientList.Count > 0,
                _ => null
            };
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<DeviceLinkState> GetLinkStateAsync(CancellationToken cancellationToken = default)
    {
        var client = component.MusicCastClient;
        if (client is null) return DeviceLinkState.Unlinked(component.Id);

        try
        {
            var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);
            // Only a server with clients is reported as linked, so a device in the client role
            // reports Unlinked here.
            if (info?.Role != "server" || info.ClientList is null || info.ClientList.Count == 0)
                return DeviceLinkState.Unlinked(component.Id);

            // The server itself is not included in ClientList; resolve the remaining
            // client entries back to component ids.
            var members = new List<DeviceLinkMember>
            {
                new(component.Id, Role: DeviceLinkRole.Leader)
            };
            foreach (var client2 in info.ClientList)
            {
                // Entries without an IP are skipped. The IP is matched against component Hostname
                // values case-insensitively.
                if (string.IsNullOrEmpty(client2.IpAddress)) continue;
                var id = ResolveComponentIdByHost(client2.IpAddress);
                members.Add(new DeviceLinkMember(id, Role: DeviceLinkRole.Member));
            }

            // Example: a ClientList with two entries that both lack an IP leaves only the leader,
            // so the result is Unlinked.
            return members.Count > 1
                ? new DeviceLinkState(members)
                : DeviceLinkState.Unlinked(component.Id);
        }
        catch
        {
            // This bare catch also swallows cancellation exceptions.
            return DeviceLinkState.Unlinked(component.Id);
        }
    }

    public async Task<OperationResult> LinkToAsync(string peerComponentId, CancellationToken cancellationToken = default)
    {
        var client = component.MusicCastClient;
        if (client is null)
            return OperationResult.Failure("Not connected to the device.");
        // The peer must be an active MusicCast component whose Id matches exactly.
        if (!TryResolvePeer(peerComponentId, out var peer))
            return OperationResult.Failure("Couldn't find the peer device.");

        var peerClient = peer.MusicCastClient;
        if (peerClient is null)
            return OperationResult.Failure("The peer device is not connected.");

        try
        {
            // Reuse the existing group id if this device is already the server;
            // otherwise generate a fresh group id and make it the server.
            string groupId;
            try
            {
                // A failed read is not fatal; the fallback below generates a fresh group id.
                var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);
                groupId = info?.Role == "server" && !string.IsNullOrEmpty(info.GroupId) && info.GroupId != EmptyGroupId
                    ? info.GroupId
                    : Guid.NewGuid().ToString("N");
            }
            catch
            {
                // The "N" format gives 32 hex digits without hyphens.
                groupId = Guid.NewGuid().ToString("N");
            }

            // The peer is made a client first, then the server adds the peer's hostname, then
            // distribution starts. If a later step throws, the earlier steps are not undone.
            await peerClient.SetClientInfoAsync(groupId, cancellationToken).ConfigureAwait(false);
            await client.SetServerInfoAsync(groupId, "add", [peer.Hostname], cancellationToken: cancellationToken).ConfigureAwait(false);
            await client.StartDistributionAsync(0, cancellationToken).ConfigureAwait(false);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Failure(ex.Message);
        }
    }

    public async Task<OperationResult> UnlinkFromAsync(string peerComponentId, CancellationToken cancellationToken = default)
    {
        var client = component.MusicCastClient;
        if (client is null)
            return OperationResult.Failure("Not connected to the device.");
        if (!TryResolvePeer(peerComponentId, out var peer))
            return OperationResult.Failure("Couldn't find the peer device.");

        try
        {
            // SetServerInfo "remove" needs the live group id; read it from the server.
            var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);
            // No group id, or the all-zero id of a device in no group, means nothing to leave, so
            // this counts as success.
            if (info?.GroupId is not { Length: > 0 } groupId || groupId == EmptyGroupId)
                return OperationResult.Success();

            // The peer is identified by its Hostname, the same value LinkToAsync added.
            await client.SetServerInfoAsync(groupId, "remove", [peer.Hostname], cancellationToken: cancellationToken).ConfigureAwait(false);

            // When the peer has no client, the server still drops it, but the peer itself is not
            // told to leave.
            var peerClient = peer.MusicCastClient;
            if (peerClient is not null)
                await peerClient.SetClientInfoAsync(EmptyGroupId, cancellationToken).ConfigureAwait(false);

            // If that was the last client, disband the now-empty group.
            var remainingClients = (info.ClientList?.Count ?? 0) - 1;
            if (remainingClients <= 0)
                await client.StopDistributionAsync(cancellationToken).ConfigureAwait(false);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            // Any device error becomes a failure result carrying the exception message.
            return OperationResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Returns null when no active component has that hostname.
    /// </summary>
    private string? ResolveComponentIdByHost(string host)
    {
        return audioComponentManager.ActiveComponents
            .OfType<MusicCastAudioComponent>()
            .FirstOrDefault(c => string.Equals(c.Hostname, host, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    private bool TryResolvePeer(string peerComponentId, out MusicCastAudioComponent peer)
    {
        // The null-forgiving operator only silences the compiler. When no component matches, peer
        // is null and the method returns false.
        peer = audioComponentManager.ActiveComponents
            .OfType<MusicCastAudioComponent>()
            .FirstOrDefault(c => c.Id == peerComponentId)!;
        return peer is not null;
    }
}
