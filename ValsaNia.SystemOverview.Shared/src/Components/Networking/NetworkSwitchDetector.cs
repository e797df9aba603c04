using System.Net;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;

/// <summary>
/// Reads the OS ARP cache and emits a manual-node candidate for entries whose MAC address
/// matches a known network-switch or router OUI. The current gateway IP is emitted as
/// <see cref="RouterNodeType"/> regardless of OUI, so internet connectivity always appears.
/// </summary>
internal sealed class NetworkSwitchDetector : INetworkNodeDetector
{
    private readonly IOverviewEnvironment _environment;

    // Bounds concurrent per-IP reverse-DNS lookups.
    private const int MaxConcurrentProbes = 24;

    /// <summary>
    /// The environment supplies the address cache, which the detector reads on each run.
    /// </summary>
    public NetworkSwitchDetector(IOverviewEnvironment environment)
    {
        _environment = environment;
    }

    public string DisplayName => "Network switches & routers";
    /// <summary>
    /// This is an estimate only; the actual time depends on the number of candidates and how long
    /// reverse lookups take.
    /// </summary>
    public TimeSpan EstimatedDuration => TimeSpan.FromSeconds(4);

    public async Task DetectAsync(Action<ManualNodeModel> onFound, CancellationToken ct)
    {
        // ARP cache provides the pre-filter — only devices with a hardware (MAC) address are included.
        var arpEntries = _environment.ReadArpCache()
            .Select(e => (e.IpAddress, e.MacAddress))
            .ToList();

        // With an empty cache there is nothing to classify, so the gateway lookup is skipped as
        // well.
        if (arpEntries.Count == 0)
            return;

        // A null gateway leaves the router check off, so only prefix matches can report a node.
        IPAddress? gatewayIp = NetworkProbe.GetDefaultGatewayIp();

        // Compared case-insensitively so that two entries whose addresses differ only in letter
        // case count as one node.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var semaphore = new SemaphoreSlim(MaxConcurrentProbes);

        // Classification runs synchronously for every entry first; only entries with a node type
        // get an async task, so unmatched entries never take the semaphore.
        await Task.WhenAll(
            arpEntries
                .Select(e => ClassifyEntry(e, gatewayIp))
                .Where(c => c.NodeType is not null)
                .Select(async candidate =>
                {
                    // Returns before waiting if already cancelled; WaitAsync below throws on
                    // cancellation instead, which faults the combined task.
                    if (ct.IsCancellationRequested) return;

                    await semaphore.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // Skip candidates already reported.
                        bool isNew;
                        // HashSet is not thread-safe, and several tasks can reach this point at
                        // once after the semaphore, so the add is locked.
                        lock (seen) { isNew = seen.Add(candidate.StableId); }
                        if (!isNew) return;

                        // Falls back to the IP text when reverse lookup fails or throws, so every
                        // candidate still gets a name.
                        string displayName = await TryGetHostnameAsync(candidate.IpAddress).ConfigureAwait(false)
                            ?? candidate.IpAddress.ToString();

                        var node = new ManualNodeModel(candidate.StableId, candidate.NodeType!, displayName);
                        // The callback may run on several thread-pool threads at the same time, so
                        // it must handle concurrent calls.
                        onFound(node);
                    }
                    finally
                    {
                        // Released in finally so a throwing callback or lookup does not shrink the
                        // pool of slots.
                        semaphore.Release();
                    }
                }))
            .ConfigureAwait(false);
    }

    // ── Classification ─────────────────────────────────────────────────────────

    private static EntryCandidate ClassifyEntry((System.Net.IPAddress IpAddress, string MacAddress) entry, System.Net.IPAddress? gatewayIp)
    {
        // Example: "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF", giving ids such as
        // "switch-AABBCCDDEEFF" that do not depend on separators or case.
        string compact = entry.MacAddress.Replace(":", "").ToUpperInvariant();

        // The current gateway is the most reliable "internet router" signal we have.
        // Some commercial routers use MAC OUIs that don't appear on any of the public
        // enterprise-vendor lists, but the OS's default-gateway entry is definitive.
        if (gatewayIp is not null && entry.IpAddress.Equals(gatewayIp))
            return new EntryCandidate(entry.IpAddress, "router-" + compact, new RouterNodeType());

        // The raw address is passed here, not the compact form, because the prefix set stores
        // colon-separated entries.
        if (IsKnownSwitchOui(entry.MacAddress))
            return new EntryCandidate(entry.IpAddress, "switch-" + compact, new NetworkSwitchNodeType());

        // An empty id together with a null type marks a non-match; these entries are filtered out
        // before any lookup.
        return new EntryCandidate(entry.IpAddress, string.Empty, null);
    }

    private static async Task<string?> TryGetHostnameAsync(IPAddress ip)
    {
        try
        {
            // Any failure, including no reverse record, is caught below and turned into null.
            var entry = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
            // Return only the first label of the FQDN (e.g. "MySwitch" from "MySwitch.home").
            string host = entry.HostName;
            int dot = host.IndexOf('.');
            // A dot at index 0 or no dot at all keeps the full host name rather than returning an
            // empty label.
            return dot > 0 ? host[..dot] : host;
        }
        catch
        {
            return null;
        }
    }

    private static string FormatMac(byte[] bytes)
        => $"{bytes[0]:X2}:{bytes[1]:X2}:{bytes[2]:X2}:{bytes[3]:X2}:{bytes[4]:X2}:{bytes[5]:X2}";

    private static bool IsKnownSwitchOui(string mac)
    {
        // Shorter strings cannot hold an "XX:XX:XX" prefix; the check also keeps Substring from
        // throwing.
        if (mac.Length < 8)
            return false;

        // Only addresses written with a single-character separator after each byte match; a dash
        // separator would not, since the set uses colons.
        string prefix = mac.Substring(0, 8);
        return SwitchVendorOuis.Contains(prefix);
    }

    // ── OUI vocabulary ─────────────────────────────────────────────────────────
    // Networking-vendor OUIs (Cisco, Juniper, Arista, HPE/Aruba, MikroTik, TP-Link enterprise).
    // Curated subset of the IEEE OUI registry.
    private static readonly HashSet<string> SwitchVendorOuis = new(StringComparer.OrdinalIgnoreCase)
    {
        // Cisco
        "00:00:0C", "00:0B:46", "00:1A:A1", "00:1C:57", "00:1D:A1", "00:25:45", "00:26:52", "00:30:A3",
        "34:7D:F6", "4C:E1:75", "F8:7B:20", "D0:C2:82",
        // Juniper / Arista
        "00:90:BF", "00:E0:8F", "00:12:80", "00:15:6D", "00:27:22",
        // HPE / Aruba
        "04:18:D6", "18:E8:29", "24:A4:3C", "44:D9:E7", "68:72:51", "78:8A:20", "80:2A:A8",
        "DC:9F:DB", "E4:38:83", "F0:9F:C2", "FC:EC:DA",
        // MikroTik (includes hAP wireless access points sold as consumer Wi-Fi)
        "60:22:32",
        // TP-Link enterprise co-brand range
        "00:09:5B", "00:14:6C", "00:18:4D", "00:1B:2F", "00:1E:2A", "00:22:3F", "00:26:F2",
        "1C:1B:0D", "20:4E:7F", "28:C6:8E", "2C:B0:5D", "30:46:9A", "44:94:FC", "60:38:E0",
        "84:1B:5E", "A0:21:B7", "C0:3F:0E", "9C:3D:CF", "14:CC:20", "18:A6:F7",
        // QNAP
        "1C:61:B4", "2C:A4:3A", "50:BD:5F", "54:AF:97", "5C:89:9A", "6C:5A:B0", "74:EA:3A",
        "8C:59:C3", "90:F6:52", "A0:F3:C1", "B0:BE:76",
        // Dell / EMC networking
        "C4:6E:1F", "D4:6E:0E", "D8:0D:17", "DC:FE:18", "E8:94:F6", "EC:08:6B", "F4:EC:38",
        // Extreme / Brocade / Ruckus / CommScope
        "00:01:5C", "00:05:5D", "00:0D:88", "00:11:95", "00:15:E9", "00:17:9A", "00:19:5B",
        "00:1B:11", "00:1C:F0", "00:1E:58", "00:21:91", "00:22:B0", "00:24:01", "00:26:5A",
        "1C:BD:B9", "28:10:7B", "34:08:04", "68:A3:C4", "78:54:2E", "84:C9:B2",
        // Ubiquiti, Netgear, D-Link
        "00:17:A4", "00:18:71", "00:1A:4B", "00:1B:78", "00:21:5A", "00:22:64", "3C:A8:2A",
        "48:DF:37", "6C:C2:17", "84:AF:EC", "9C:8E:99", "A0:D3:C1", "B4:39:D6", "2C:C8:1B",
        "4C:5E:0C", "6C:3B:6B", "74:4D:28", "8C:D0:A9", "B8:69:F4", "CC:2D:E0", "DC:2C:6E",
        "E4:8D:8C", "48:8F:5A",
        // Linksys, Belkin, ASUS LAN side
        "00:12:1E", "00:19:E2", "00:21:59", "28:C0:DA", "2C:6B:F5", "3C:61:04", "44:F4:77",
        "64:87:88", "78:FE:3D", "AC:4B:C8",
        // Planet / Edimax / Buffalo / Zyxel / Netgear Arlo
        "00:13:49", "00:90:A2", "10:AA:01", "1C:2B:49", "2C:39:96", "5C:C9:D3", "60:D8:19",
        "AC:AF:B9",
        // Aruba, Avaya, Huawei, Xiaomi, etc.
        "00:04:5A", "00:0C:41", "00:0F:66", "00:12:17", "00:16:B6", "00:18:39", "00:1A:70",
        "20:AA:4B", "00:1D:73", "1C:AF:F7", "30:85:A9", "00:01:30", "00:04:96", "00:E0:2B",
        "00:24:38", "CC:4E:24",
        // Avago/Broadcom-switch-bundled OUIs (used by many OEM switch silicon)
        "00:0C:6E", "00:0E:A6", "00:11:2F", "00:11:D8", "00:13:D4", "00:15:F2", "00:17:31",
        "00:18:F3", "00:1A:92", "00:1B:FC", "00:1D:60", "00:1E:8C", "00:1F:C6", "00:22:15",
        "00:23:54", "00:24:8C", "00:26:18", "00:E0:18",
        // A selection of consumer-router-style OUIs that are MOSTLY Wi-Fi access points
        // sold under the switch/router categories. We keep these even though some devices
        // could be classed as plain Wi-Fi APs — they're more likely to be the network's
        // backbone device than an "Other Device".
        "04:42:1A", "04:92:26", "04:D4:C4", "04:D9:F5", "08:60:6E", "08:62:66", "08:BF:B8",
        "0C:9D:92", "10:7B:44", "10:7C:61", "10:BF:48", "10:C3:7B", "14:DA:E9", "14:DD:A9",
        "18:31:BF", "1C:87:2C", "1C:B7:2C", "20:CF:30", "24:4B:FE", "2C:4D:54", "2C:56:DC",
        "2C:FD:A1", "30:5A:3A", "30:C5:99", "34:97:F6", "38:2C:4A", "38:D5:47", "3C:7C:3F",
        "40:16:7E", "40:B0:76", "48:5B:39", "4C:ED:FB", "50:46:5D", "50:EB:F6", "54:04:A6",
        "54:A0:50", "58:11:22", "60:45:CB", "60:A4:4C", "60:CF:84", "70:4D:7B", "70:8B:CD",
        "74:D0:2B", "78:24:AF", "7C:10:C9", "88:D7:F6", "90:E6:BA", "9C:5C:8E", "A0:36:BC",
        "A0:AD:9F", "A8:5E:45", "AC:22:0B", "AC:9E:17", "B0:6E:BF", "B0:82:E2", "BC:AE:C5",
        "BC:BF:2E", "BC:EE:7B", "BC:FC:E7", "C8:60:00", "C8:7F:54", "CC:28:AA", "D0:17:C2",
        "D4:5D:64", "D8:50:E6", "E0:3F:49", "E0:CB:4E", "E8:9C:25", "F0:2F:74", "F0:79:59",
        "F4:6D:04", "F8:32:E4", "FC:34:97", "FC:C2:33"
    };

    private readonly record struct EntryCandidate(IPAddress IpAddress, string StableId, NodeType? NodeType);
}
