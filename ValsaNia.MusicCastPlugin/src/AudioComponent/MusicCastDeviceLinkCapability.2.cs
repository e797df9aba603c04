/*
 * Reports and changes MusicCast Link grouping for one MusicCast component, using that device's
 * distribution info and the registry of active components to find peers. GetLinkStateAsync reads
 * the device's distribution info and turns a server role with clients into a leader-plus-members
 * state, mapping each client address back to an active component. LinkToAsync and UnlinkFromAsync
 * look up the peer among active MusicCast components by id, then make client and server calls on
 * both devices around a shared group id. Failures come back as OperationResult values or an
 * unlinked state rather than as exceptions.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

internal sealed partial class MusicCastDeviceLinkCapability(MusicCastAudioComponent component, IAudioComponentManager audioComponentManager) : IDeviceLinkCapability
{
    private readonly MusicCastAudioComponent _component = component;

    private readonly IAudioComponentManager _audioComponentManager = audioComponentManager;

    public string AudioComponentId => _component.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicCast;

    public string LinkTechnologyName => "MusicCast Link";

    /// <summary>
    /// Only a device reporting the "server" role with at least one client counts as linked, so a
    /// device acting as a client reports itself as unlinked here.
    /// </summary>
    public async Task<DeviceLinkState> GetLinkStateAsync(CancellationToken cancellationToken = default)
    {
        var client = _component.MusicCastClient;

        if (client == null)
        {
            return DeviceLinkState.Unlinked(_component.Id);
        }

        try
        {
            var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);

            if (info?.Role != "server"
                || info.ClientList == null
                || info.ClientList.Count == 0)
            {
                return DeviceLinkState.Unlinked(_component.Id);
            }

            var members = new List<DeviceLinkMember>
            {
                new(_component.Id, DeviceLinkRole.Leader),
            };

            // Clients whose address is null or empty are skipped. The address is matched against
            // component hostnames, so a client that isn't among the active components still gets a
            // member entry, with a null id.
            foreach (var clientEntry in info.ClientList)
            {
                if (string.IsNullOrEmpty(clientEntry.IpAddress))
                {
                    continue;
                }

                members.Add(new DeviceLinkMember(
                    ResolveComponentIdByHost(clientEntry.IpAddress),
                    DeviceLinkRole.Member));
            }

            // If every client was skipped, only the leader remains and the state falls back to
            // unlinked.
            return members.Count > 1
                ? new DeviceLinkState(members)
                : DeviceLinkState.Unlinked(_component.Id);
        }
        catch
        {
            // Any exception, including cancellation, ends as an unlinked state instead of
            // propagating.
            return DeviceLinkState.Unlinked(_component.Id);
        }
    }

    public async Task<OperationResult> LinkToAsync(string peerComponentId, CancellationToken cancellationToken = default)
    {
        var client = _component.MusicCastClient;

        if (client == null)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        if (!TryResolvePeer(peerComponentId, out var peer))
        {
            return OperationResult.Failure("Couldn't find the peer device.");
        }

        var peerClient = peer!.MusicCastClient;

        if (peerClient == null)
        {
            return OperationResult.Failure("The peer device is not connected.");
        }

        string groupId;

        try
        {
            var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);
            // When this device is already a server with a real group id, that id is reused so that
            // adding a second peer keeps the first one. Otherwise a fresh GUID in "N" form (32 hex
            // digits, no hyphens) becomes the group id.
            groupId = info?.Role == "server" && !string.IsNullOrEmpty(info.GroupId) && info.GroupId != EmptyGroupId
                ? info.GroupId!
                : Guid.NewGuid().ToString("N");
        }
        catch
        {
            // Failing to read the distribution info is not fatal; a new group id is used instead.
            groupId = Guid.NewGuid().ToString("N");
        }

        try
        {
            // The peer joins the group as a client first. This device then adds the peer's
            // hostname as server and starts distribution. Any exception along the way becomes a
            // failure carrying its message.
            await peerClient.SetClientInfoAsync(groupId, cancellationToken).ConfigureAwait(false);
            await client.SetServerInfoAsync(groupId, "add", [peer.Hostname], "main", cancellationToken).ConfigureAwait(false);
            await client.StartDistributionAsync(0, cancellationToken).ConfigureAwait(false);

            return OperationResult.Success();
        }
        catch (Exception exception)
        {
            return OperationResult.Failure(exception.Message);
        }
    }

    public async Task<OperationResult> UnlinkFromAsync(string peerComponentId, CancellationToken cancellationToken = default)
    {
        var client = _component.MusicCastClient;

        if (client == null)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        if (!TryResolvePeer(peerComponentId, out var peer))
        {
            return OperationResult.Failure("Couldn't find the peer device.");
        }

        try
        {
            var info = await client.GetDistributionInfoAsync(cancellationToken).ConfigureAwait(false);
            var groupId = info?.GroupId;

            // With no group id, or the all-zero id of a device in no group, there is nothing to
            // leave, so this counts as success.
            if (string.IsNullOrEmpty(groupId) || groupId == EmptyGroupId)
            {
                return OperationResult.Success();
            }

            // peer is non-null here because TryResolvePeer returned true.
            await client.SetServerInfoAsync(groupId, "remove", [peer!.Hostname], "main", cancellationToken).ConfigureAwait(false);

            var peerClient = peer.MusicCastClient;

            if (peerClient != null)
            {
                // A peer that is not connected is skipped, since the server side has already
                // dropped it.
                await peerClient.SetClientInfoAsync(EmptyGroupId, cancellationToken).ConfigureAwait(false);
            }

            // This uses the client list read before the removal, minus the removed peer. With one
            // client, remaining is 0 and distribution stops; with three, remaining is 2 and it
            // continues. info is non-null here because the non-empty group id came from it.
            var remaining = (info!.ClientList?.Count ?? 0) - 1;

            if (remaining <= 0)
            {
                await client.StopDistributionAsync(cancellationToken).ConfigureAwait(false);
            }

            return OperationResult.Success();
        }
        catch (Exception exception)
        {
            return OperationResult.Failure(exception.Message);
        }
    }

    /// <summary>
    /// The comparison ignores case, and the method returns null when no active MusicCast component
    /// has that hostname.
    /// </summary>
    private string? ResolveComponentIdByHost(string host)
    {
        return _audioComponentManager.ActiveComponents
            .OfType<MusicCastAudioComponent>()
            .FirstOrDefault(c => string.Equals(c.Hostname, host, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>
    /// Returns true only when an active MusicCast component has exactly this id; otherwise peer is
    /// null.
    /// </summary>
    private bool TryResolvePeer(string peerComponentId, out MusicCastAudioComponent? peer)
    {
        peer = _audioComponentManager.ActiveComponents
            .OfType<MusicCastAudioComponent>()
            .FirstOrDefault(c => c.Id == peerComponentId);

        return peer != null;
    }
}
