/*
 * Infers likely links between audio components, manually placed nodes and network infrastructure,
 * and returns only links that are not already present. InferConnectionsAsync turns the existing
 * connections into a set of direction-free keys, then runs network inference on a thread-pool
 * task, followed by digital audio inference. Both passes share the result list and the key set, so
 * a link added by one pass is never added again. Network inference matches each device to a host
 * interface index through the ARP cache and attaches it to the router or switch. Audio inference
 * links the local computer to an amplifier whose active input looks digital.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal sealed class ConnectionInferenceService : IConnectionInferenceService
{
    /// <summary>
    /// Keywords are matched as substrings of an upper-cased name, so "COAXIAL" matches "COAX".
    /// "S/PDIF" is listed on its own because the slash stops "SPDIF" from matching it.
    /// </summary>
    private static readonly string[] DigitalInputKeywords =
        ["OPTICAL", "DIGITAL", "COAX", "SPDIF", "S/PDIF", "TOSLINK", "HDMI"];

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;
    private readonly IOverviewEnvironment _environment;

    public ConnectionInferenceService(
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilities,
        IOverviewEnvironment environment)
    {
        _audioComponentManager = audioComponentManager;
        _capabilities = capabilities;
        _environment = environment;
    }

    public async Task<IReadOnlyList<ConnectionModel>> InferConnectionsAsync(
        IReadOnlyList<AudioComponentRegistration> audioComponents,
        IReadOnlyList<ManualNodeModel> manualNodes,
        IReadOnlyList<ConnectionModel> existingConnections,
        CancellationToken ct)
    {
        var result = new List<ConnectionModel>();
        // Both inference passes add to this set through AddIfMissing, so it holds keys for
        // existing links and for links inferred so far.
        var existing = BuildExistingSet(existingConnections);

        // The network pass runs first and off the caller's thread because it reads the ARP cache
        // and performs synchronous DNS lookups. If the token is already cancelled, awaiting this
        // task throws instead of returning a partial result.
        await Task.Run(() => InferNetworkConnections(audioComponents, manualNodes, result, existing, existingConnections, ct), ct).ConfigureAwait(false);
        await InferDigitalAudioConnectionAsync(audioComponents, manualNodes, result, existing, ct).ConfigureAwait(false);

        return result;
    }

    private void InferNetworkConnections(
        IReadOnlyList<AudioComponentRegistration> audioComponents,
        IReadOnlyList<ManualNodeModel> manualNodes,
        List<ConnectionModel> result,
        HashSet<(string from, string to, ConnectionType type)> existing,
        IReadOnlyList<ConnectionModel> existingConnections,
        CancellationToken ct)
    {
        var routerNodes = manualNodes.Where(m => m.Type is RouterNodeType).ToList();
        var switchNodes = manualNodes.Where(m => m.Type is NetworkSwitchNodeType).ToList();
        // If there are two or more routers or switches, no single parent can be chosen, so the
        // whole network pass is skipped.
        if (routerNodes.Count > 1) return;
        if (switchNodes.Count > 1) return;

        var routerNode = routerNodes.Count == 1 ? routerNodes[0] : null;
        var switchNode = switchNodes.Count == 1 ? switchNodes[0] : null;
        if (routerNode is null && switchNode is null) return;

        // Infrastructure ids are compared case-insensitively, matching nodesWithUplink below.
        var infrastructureIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (routerNode is not null) infrastructureIds.Add(routerNode.Id);
        if (switchNode is not null) infrastructureIds.Add(switchNode.Id);

        // Only Network and Wireless links count as an uplink. The router and switch ids are left
        // out so that infrastructure nodes are never skipped as devices.
        var nodesWithUplink = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in existingConnections)
        {
            if (c.Type is not (ConnectionType.Network or ConnectionType.Wireless)) continue;
            if (!infrastructureIds.Contains(c.SourceDeviceId)) nodesWithUplink.Add(c.SourceDeviceId);
            if (!infrastructureIds.Contains(c.TargetDeviceId)) nodesWithUplink.Add(c.TargetDeviceId);
        }

        var arpEntries = _environment.ReadArpCache();
        // Keys are normalized MAC strings, so "aa-bb-..." and "AA:BB:..." fall into one group.
        // When the ARP cache holds duplicates, the first entry's interface index wins.
        var macToIndex = arpEntries
            .GroupBy(e => Normalize(e.MacAddress))
            .ToDictionary(g => g.Key, g => g.First().InterfaceIndex);
        var ipToIndex = arpEntries
            .GroupBy(e => e.IpAddress)
            .ToDictionary(g => g.Key, g => g.First().InterfaceIndex);

        foreach (var reg in audioComponents)
        {
            if (ct.IsCancellationRequested) return;
            // A whitespace-only MAC or host name passes this check. LookupInterfaceIndexFor then
            // returns null, and the device is still classified and attached.
            if (string.IsNullOrEmpty(reg.MacAddress) && string.IsNullOrEmpty(reg.HostName)) continue;
            uint? ifIndex = LookupInterfaceIndexFor(reg, macToIndex, ipToIndex);
            var type = NetworkProbe.ClassifyByInterfaceIndex(ifIndex);
            // TryAddDeviceToInfra also records the id in nodesWithUplink, so a device is attached
            // at most once in this pass.
            TryAddDeviceToInfra(reg.Id, type, routerNode, switchNode, nodesWithUplink, result, existing);
        }

        foreach (var node in manualNodes)
        {
            if (ct.IsCancellationRequested) return;
            if (node.Type is not ComputerNodeType t) continue;

            uint? ifIndex;
            // The local machine uses the index of its primary NIC directly. Other computers need
            // an id of the form "computer-" plus 12 hex digits to be matched through the ARP
            // cache.
            if (t.IsLocalMachine)
            {
                ifIndex = NetworkProbe.GetPrimaryInterface() is { } nic
                    ? NetworkProbe.GetInterfaceIndex(nic) is { } idx ? (uint?)idx : null
                    : null;
            }
            else
            {
                var mac = ParseMacFromId(node.Id, "computer-");
                ifIndex = mac is not null && macToIndex.TryGetValue(mac, out var idx) ? idx : null;
            }

            var type = NetworkProbe.ClassifyByInterfaceIndex(ifIndex);
            TryAddDeviceToInfra(node.Id, type, routerNode, switchNode, nodesWithUplink, result, existing);
        }

        // The router feeds the switch. AddIfMissing skips this when a Network link already joins
        // the two, in either direction.
        if (routerNode is not null && switchNode is not null)
        {
            AddIfMissing(result, existing, new ConnectionModel(
                Guid.NewGuid(),
                SourceDeviceId: routerNode.Id,
                TargetDeviceId: switchNode.Id,
                Type: ConnectionType.Network,
                IsPassiveTarget: false,
                SourcePortId: null,
                TargetPortId: null));
        }
    }

    private async Task InferDigitalAudioConnectionAsync(
        IReadOnlyList<AudioComponentRegistration> audioComponents,
        IReadOnlyList<ManualNodeModel> manualNodes,
        List<ConnectionModel> result,
        HashSet<(string from, string to, ConnectionType type)> existing,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return;

        // Only the first manual node that is the local computer is used as the source.
        var localPc = manualNodes.FirstOrDefault(m =>
            m.Type is ComputerNodeType { IsLocalMachine: true });
        if (localPc is null) return;

        var amps = audioComponents
            .Where(a => a.ComponentTypes.Contains(AudioComponentType.Amplifier))
            .ToList();

        if (amps.Count == 0) return;

        // An amplifier that reports an active digital input is preferred over the endpoint-based
        // guess below.
        var (active, connectionType) = await FindAmpWithActiveDigitalInputAsync(amps, ct).ConfigureAwait(false);
        if (active is not null)
        {
            AddIfMissing(result, existing, new ConnectionModel(
                Guid.NewGuid(),
                SourceDeviceId: localPc.Id,
                TargetDeviceId: active.Id,
                Type: connectionType,
                IsPassiveTarget: false,
                SourcePortId: null,
                TargetPortId: null));
            return;
        }

        var endpoint = _environment.GetDefaultRenderEndpoint();
        if (endpoint is null || !endpoint.Value.IsDigital) return;

        // With several amplifiers the digital endpoint cannot be tied to one, so nothing is added.
        var fallback = amps.Count == 1 ? amps[0] : null;
        if (fallback is null) return;

        // An HDMI endpoint kind maps to HDMI, and every other digital kind maps to Optical.
        var type = endpoint.Value.Kind == AudioEndpointProbe.DigitalOutputKind.HDMI
            ? ConnectionType.HDMI
            : ConnectionType.Optical;
        AddIfMissing(result, existing, new ConnectionModel(
            Guid.NewGuid(),
            SourceDeviceId: localPc.Id,
            TargetDeviceId: fallback.Id,
            Type: type,
            IsPassiveTarget: false,
            SourcePortId: null,
            TargetPortId: null));
    }

    /// <summary>
    /// Walks ActiveComponents rather than the given list, so only amplifiers that are both active
    /// and in amps are queried. The first match in ActiveComponents order is returned. Cancellation
    /// or no match returns a null amplifier, and the Optical type is then ignored by the caller. An
    /// exception from one component's capability calls skips only that component.
    /// </summary>
    private async Task<(AudioComponentRegistration? amp, ConnectionType type)> FindAmpWithActiveDigitalInputAsync(
        IReadOnlyList<AudioComponentRegistration> amps,
        CancellationToken ct)
    {
        // ToDictionary throws ArgumentException if two registrations share an Id.
        var ampsById = amps.ToDictionary(a => a.Id);

        foreach (var component in _audioComponentManager.ActiveComponents)
        {
            if (ct.IsCancellationRequested) return (null, ConnectionType.Optical);
            if (!ampsById.TryGetValue(component.Id, out var registration)) continue;

            var inputCap = _capabilities.GetCapability<IInputSelectionCapability>(component);
            if (inputCap is null) continue;

            try
            {
                var activeId = await inputCap.GetActiveInputSourceId().ConfigureAwait(false);
                if (string.IsNullOrEmpty(activeId)) continue;

                var sources = await inputCap.GetInputSources().ConfigureAwait(false);
                var active = sources.FirstOrDefault(s => s.Id == activeId);
                if (active is null) continue;

                var name = active.Name ?? string.Empty;
                var sourceId = activeId ?? string.Empty;
                // Either the display name or the id can mark the input as digital. For example, a
                // source named "TV" with id "hdmi1" matches "HDMI" and yields HDMI. "DISPLAYPORT"
                // alone is not a digital keyword, so it only affects the type once some other
                // keyword matched.
                if (LooksDigital(name) || LooksDigital(sourceId))
                {
                    var type = LooksHdmi(name) || LooksHdmi(sourceId)
                        ? ConnectionType.HDMI
                        : ConnectionType.Optical;
                    return (registration, type);
                }
            }
            catch
            {
                // ignored
            }
        }

        return (null, ConnectionType.Optical);
    }

    private static bool LooksHdmi(string name)
    {
        var upper = name.ToUpperInvariant();
        return upper.Contains("HDMI") || upper.Contains("DISPLAYPORT");
    }

    /// <summary>
    /// Tries the normalized MAC first, then resolves the host name and returns the index of the
    /// first resolved address found in the ARP map. A DNS failure, like no match, yields null.
    /// </summary>
    private static uint? LookupInterfaceIndexFor(
        AudioComponentRegistration reg,
        IReadOnlyDictionary<string, uint> macToIndex,
        IReadOnlyDictionary<IPAddress, uint> ipToIndex)
    {
        if (!string.IsNullOrWhiteSpace(reg.MacAddress)
            && macToIndex.TryGetValue(Normalize(reg.MacAddress), out var idx))
        {
            return idx;
        }

        if (!string.IsNullOrWhiteSpace(reg.HostName))
        {
            try
            {
                foreach (var addr in Dns.GetHostAddresses(reg.HostName))
                {
                    if (ipToIndex.TryGetValue(addr, out var ipIdx))
                        return ipIdx;
                }
            }
            catch
            {
                // ignored
            }
        }

        return null;
    }

    /// <summary>
    /// For example, "computer-aabbccddeeff" yields "AABBCCDDEEFF". "computer-aa:bb:cc:dd:ee:ff"
    /// fails the length check, so separators are not accepted here.
    /// </summary>
    private static string? ParseMacFromId(string id, string prefix)
    {
        if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var raw = id[prefix.Length..];
        if (raw.Length != 12) return null;
        if (!raw.All(IsHex)) return null;
        return Normalize(raw);
    }

    private static bool IsHex(char c)
        => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

    /// <summary>
    /// Strips ':' , '-' and whitespace, then upper-cases, so "aa-bb cc" becomes "AABBCC". Other
    /// separators such as '.' are kept.
    /// </summary>
    private static string Normalize(string mac)
        => new string(mac.Where(c => c != ':' && c != '-' && !char.IsWhiteSpace(c)).ToArray())
            .ToUpperInvariant();

    private static bool LooksDigital(string name)
    {
        var upper = name.ToUpperInvariant();
        return DigitalInputKeywords.Any(k => upper.Contains(k));
    }

    private static void TryAddDeviceToInfra(
        string deviceId,
        ConnectionType type,
        ManualNodeModel? routerNode,
        ManualNodeModel? switchNode,
        HashSet<string> nodesWithUplink,
        List<ConnectionModel> result,
        HashSet<(string from, string to, ConnectionType type)> existing)
    {
        // A false result from Add means the device already has an uplink, either from an existing
        // link or from earlier in this pass.
        if (!nodesWithUplink.Add(deviceId)) return;

        var infra = PickInfraFor(type, routerNode, switchNode);
        if (infra is null) return;

        AddIfMissing(result, existing, new ConnectionModel(
            Guid.NewGuid(),
            SourceDeviceId: infra.Id,
            TargetDeviceId: deviceId,
            Type: type,
            IsPassiveTarget: false,
            SourcePortId: null,
            TargetPortId: null));
    }

    /// <summary>
    /// Wireless devices prefer the router, and every other type prefers the switch. Each falls back
    /// to whichever node exists.
    /// </summary>
    private static ManualNodeModel? PickInfraFor(
        ConnectionType type,
        ManualNodeModel? routerNode,
        ManualNodeModel? switchNode)
    {
        if (type == ConnectionType.Wireless)
            return routerNode ?? switchNode;

        return switchNode ?? routerNode;
    }

    /// <summary>
    /// Each key orders the two ids by ordinal comparison, so A→B and B→A give the same key. The
    /// type is part of the key, so links of different types between the same pair are kept apart.
    /// Ids here are compared case-sensitively.
    /// </summary>
    private static HashSet<(string from, string to, ConnectionType type)> BuildExistingSet(IReadOnlyList<ConnectionModel> existing)
    {
        var set = new HashSet<(string from, string to, ConnectionType type)>();
        foreach (var c in existing)
        {
            var (a, b) = string.CompareOrdinal(c.SourceDeviceId, c.TargetDeviceId) <= 0
                ? (c.SourceDeviceId, c.TargetDeviceId)
                : (c.TargetDeviceId, c.SourceDeviceId);
            set.Add((a, b, c.Type));
        }

        return set;
    }

    private static void AddIfMissing(
        List<ConnectionModel> result,
        HashSet<(string from, string to, ConnectionType type)> existing,
        ConnectionModel conn)
    {
        var (a, b) = string.CompareOrdinal(conn.SourceDeviceId, conn.TargetDeviceId) <= 0
            ? (conn.SourceDeviceId, conn.TargetDeviceId)
            : (conn.TargetDeviceId, conn.SourceDeviceId);

        // Add both checks for and records the key, so later duplicates within the same run are
        // rejected too.
        if (existing.Add((a, b, conn.Type)))
            result.Add(conn);
    }
}
