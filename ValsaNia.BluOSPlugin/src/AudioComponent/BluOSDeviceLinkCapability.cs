/*
 * Maps BluOS grouping onto the generic device-link contract: queries read the grouping state from
 * this component's BluPlayer, and link or unlink calls make this player the host and add or remove
 * a peer player as its slave. Peers come from the manager's active BluOS components, matched by Id
 * for link calls and by hostname when turning group nodes back into Ids. Without a player from
 * TryGetBluPlayer, queries fall back to null or an unlinked state and link calls return a failure
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Blu4Net;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent
{
    /// <summary>
    /// BluOS multi-room grouping exposed as a generic device link. BluOS is 1-master/N-slave: adding a member
    /// to a master makes that master and all its slaves play the same stream.
    /// </summary>
    internal sealed class BluOSDeviceLinkCapability
        : IDeviceLinkCapability, IDeviceGroupStatusCapability
    {
        private readonly BluOSAudioComponent _component;
        private readonly IAudioComponentManager _audioComponentManager;

        public BluOSDeviceLinkCapability(BluOSAudioComponent component,
            IAudioComponentManager audioComponentManager)
        {
            _component = component;
            _audioComponentManager = audioComponentManager;
        }

        public string AudioComponentId => _component.Id;

        public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

        public string LinkTechnologyName => "BluOS Grouping";

        /// <summary>
        /// Returns null rather than false when there is no player or the query throws, so unknown
        /// stays distinct from ungrouped; an exception thrown after cancellation was requested is
        /// not caught and propagates.
        /// </summary>
        public async Task<bool?> GetIsGroupedAsync(CancellationToken cancellationToken = default)
        {
            if (!_component.TryGetBluPlayer(out var player))
            {
                return null;
            }

            try
            {
                var state = await player.GetGroupingState().WaitAsync(cancellationToken).ConfigureAwait(false);
                // Both conditions must hold, so a non-None role with an empty node list still
                // counts as ungrouped.
                return state.Role != GroupingRole.None && state.GroupNodes.Count > 0;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }

        /// <summary>
        /// Every failure of the grouping query is swallowed and reported as an unlinked state for
        /// this component.
        /// </summary>
        public async Task<DeviceLinkState> GetLinkStateAsync(CancellationToken cancellationToken = default)
        {
            if (!_component.TryGetBluPlayer(out var player))
            {
                return DeviceLinkState.Unlinked(_component.Id);
            }

            try
            {
                var state = await player.GetGroupingState().ConfigureAwait(false);
                if (state.Role == GroupingRole.None || state.GroupNodes.Count == 0)
                {
                    return DeviceLinkState.Unlinked(_component.Id);
                }

                // This component comes first; Slave maps to Member and any other role to Leader,
                // so a non-slave player with two Slave nodes yields self as Leader followed by two
                // Members.
                var members = new List<DeviceLinkMember>
                {
                    new(_component.Id, state.Role == GroupingRole.Slave ? DeviceLinkRole.Member : DeviceLinkRole.Leader)
                };

                foreach (var node in state.GroupNodes)
                {
                    // A node whose address matches no active component's hostname is kept, with a
                    // null Id, rather than dropped.
                    members.Add(new DeviceLinkMember(
                        ResolveComponentIdByHost(Services.BluOSAddress.ToSavedAddress(node.Endpoint)),
                        node.Role == GroupingRole.Slave ? DeviceLinkRole.Member : DeviceLinkRole.Leader));
                }

                return new DeviceLinkState(members);
            }
            catch
            {
                return DeviceLinkState.Unlinked(_component.Id);
            }
        }

        /// <summary>
        /// Exception messages from AddSlave become the failure text.
        /// </summary>
        public async Task<OperationResult> LinkToAsync(string peerComponentId, CancellationToken cancellationToken = default)
        {
            if (!_component.TryGetBluPlayer(out var host))
            {
                return OperationResult.Failure("Not connected to the device.");
            }
            if (!TryResolvePeerPlayer(peerComponentId, out var peer))
            {
                return OperationResult.Failure("Couldn't find the peer device.");
            }

            try
            {
                await host.AddSlave(peer).ConfigureAwait(false);
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Failure(ex.Message);
            }
        }

        public async Task<OperationResult> UnlinkFromAsync(string peerComponentId, CancellationToken cancellationToken = default)
        {
            if (!_component.TryGetBluPlayer(out var host))
            {
                return OperationResult.Failure("Not connected to the device.");
            }
            if (!TryResolvePeerPlayer(peerComponentId, out var peer))
            {
                return OperationResult.Failure("Couldn't find the peer device.");
            }

            // Removal failures are reported back as a failed result.
            try { await host.RemoveSlave(peer).ConfigureAwait(false); }
            catch (Exception ex) { return OperationResult.Failure(ex.Message); }
            return OperationResult.Success();
        }

        /// <summary>
        /// Case-insensitive match; returns null when nothing matches and the first hit when several
        /// share a hostname.
        /// </summary>
        private string? ResolveComponentIdByHost(string host) =>
            _audioComponentManager.ActiveComponents.OfType<BluOSAudioComponent>()
                .FirstOrDefault(c => string.Equals(c.Hostname, host, StringComparison.OrdinalIgnoreCase))?.Id;

        /// <summary>
        /// Succeeds only when an active component has exactly this Id (ordinal comparison) and
        /// currently has a player.
        /// </summary>
        private bool TryResolvePeerPlayer(string peerComponentId, out BluPlayer peer)
        {
            peer = null!;
            var component = _audioComponentManager.ActiveComponents.OfType<BluOSAudioComponent>()
                .FirstOrDefault(c => c.Id == peerComponentId);
            return component is not null && component.TryGetBluPlayer(out peer!);
        }
    }
}
