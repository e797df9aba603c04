/*
 * Finds routers and switches on the local network by reading the IP-to-MAC table kept by the
 * Windows IP Helper API, and reports each one through a callback. DetectAsync reads the whole
 * table through ReadArpCache. It tags the entry whose IP equals the default gateway as a router
 * and entries whose MAC prefix is in the vendor prefix set as switches, and drops everything else.
 * The remaining candidates run in parallel, at most MaxConcurrentProbes at a time. Each is
 * deduplicated by its MAC-based id, named by reverse DNS or its IP text, and passed to onFound as
 * a ManualNodeModel.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;

/// <summary>
/// Detects network switches and routers on the local LAN by:
/// 1. Reading the Windows ARP cache via iphlpapi.dll (no external tools, no subprocesses).
/// 2. Identifying the gateway via NetworkProbe.GetDefaultGatewayIp() to discriminate Router vs Switch.
/// 3. Resolving hostnames in parallel via Dns.GetHostEntryAsync.
/// </summary>
internal sealed class NetworkSwitchDetector : INetworkNodeDetector
{
    public string DisplayName => "Network switches & routers";

    /// <summary>
    /// A fixed four-second figure that does not depend on how many table entries are scanned.
    /// </summary>
    public TimeSpan EstimatedDuration => TimeSpan.FromSeconds(4);

    /// <summary>
    /// Caps how many candidates hold a slot in DetectAsync at once, which bounds the reverse DNS
    /// lookups in flight to 24.
    /// </summary>
    private const int MaxConcurrentProbes = 24;

    public async Task DetectAsync(
        Action<Models.ManualNodeModel> onFound,
        CancellationToken ct)
    {
        // ToList runs the iterator to completion here, so the unmanaged buffer inside ReadArpCache
        // is freed before any awaiting starts.
        var arpEntries = ReadArpCache().ToList();
        if (arpEntries.Count == 0)
            return;

        // Read once and shared by every classification; when it is null no entry can become a
        // router, only a switch.
        var gatewayIp = NetworkProbe.GetDefaultGatewayIp();

        // Determine NodeType synchronously and drop unrecognised entries.
        var entries = arpEntries
            .Select(e => ClassifyEntry(e, gatewayIp))
            .Where(c => c.NodeType is not null)
            .ToList();

        // Shared by all concurrent candidate tasks, hence the lock below, because HashSet does not
        // synchronise its own writers.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var semaphore = new SemaphoreSlim(MaxConcurrentProbes);

        await Task.WhenAll(entries.Select(async candidate =>
        {
            // Candidates not yet started stop here once cancellation is requested; if cancellation
            // arrives during the wait, WaitAsync throws OperationCanceledException instead, and
            // Task.WhenAll passes it to the caller.
            if (ct.IsCancellationRequested) return;

            // The wait sits outside the try so that Release in finally only runs for a slot that
            // was actually acquired.
            await semaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (seen)
                {
                    // One MAC can appear in the table under several IPs, and those rows get the
                    // same switch- id; the first task to reach this lock claims the id, and later
                    // ones return here while still releasing their slot in finally, so only one
                    // node is reported.
                    if (!seen.Add(candidate.StableId)) return;
                }

                // Falls back to the dotted IP text when the reverse lookup fails or throws.
                var displayName = await TryGetHostnameAsync(candidate.IpAddress).ConfigureAwait(false)
                                  ?? candidate.IpAddress.ToString();

                // NodeType is non-null here because the Where filter above dropped entries whose
                // type was null.
                var model = new ManualNodeModel(candidate.StableId, candidate.NodeType!, displayName);
                // Up to MaxConcurrentProbes tasks can reach this at once on different threads, so
                // the callback must cope with concurrent calls.
                onFound(model);
            }
            finally
            {
                semaphore.Release();
            }
        }).ToArray()).ConfigureAwait(false);
    }

    /// <summary>
    /// The gateway test runs first, so a gateway whose MAC prefix is also in the vendor set is
    /// still a router. The id is a type prefix plus the MAC without colons, so it does not change
    /// when the IP does. For example, 12:34:56:78:9A:BC at the gateway IP becomes
    /// router-123456789ABC.
    /// </summary>
    private static EntryCandidate ClassifyEntry((IPAddress ip, string mac) entry, IPAddress? gatewayIp)
    {
        var macKey = entry.mac.Replace(":", "").ToUpperInvariant();

        if (gatewayIp is not null && entry.ip.Equals(gatewayIp))
            return new EntryCandidate(entry.ip, "router-" + macKey, new RouterNodeType());

        if (IsKnownSwitchOui(entry.mac))
            return new EntryCandidate(entry.ip, "switch-" + macKey, new NetworkSwitchNodeType());

        // Unrecognised entries carry a null type and an empty id, and DetectAsync filters them out
        // before the id is used.
        return new EntryCandidate(entry.ip, string.Empty, null);
    }

    // ---- ARP cache -----------------------------------------------------------

    private readonly record struct EntryCandidate(IPAddress IpAddress, string StableId, NodeType? NodeType);

    /// <summary>
    /// Reads the Windows ARP cache via GetIpNetTable. Returns (IP, MAC) pairs for
    /// dynamic and static entries with real MAC addresses.
    /// </summary>
    private static IEnumerable<(IPAddress ip, string mac)> ReadArpCache()
    {
        uint size = 0;
        // The first call passes no buffer and only asks for the required byte count, which is
        // written into size; a size of zero leaves nothing to read.
        GetIpNetTable(IntPtr.Zero, ref size, false);
        if (size == 0) yield break;

        // Freed in finally, which in an iterator runs when enumeration finishes or the enumerator
        // is disposed.
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // Any non-zero status ends the sequence with no entries.
            if (GetIpNetTable(buffer, ref size, false) != 0) yield break;

            // The native table starts with a 32-bit row count followed directly by the rows, which
            // is why rows are read from offset 4.
            var count = (uint)Marshal.ReadInt32(buffer);
            // The row stride is the marshalled size of MIB_IPNETROW, 4+4+8+4+4 = 24 bytes, so row
            // i starts at byte 4 + 24*i.
            var rowSize = Marshal.SizeOf<MIB_IPNETROW>();
            for (uint i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<MIB_IPNETROW>(buffer + 4 + (int)(i * rowSize));
                // Keeps only rows of the dynamic and static types and skips every other type
                // value.
                if (row.dwType != MIB_IPNET_TYPE_DYNAMIC && row.dwType != MIB_IPNET_TYPE_STATIC)
                    continue;
                // Only 6-byte hardware addresses pass, which FormatMac and the 8-character prefix
                // test both rely on.
                if (row.dwPhysAddrLen != 6)
                    continue;

                var ip = new IPAddress(BitConverter.GetBytes(row.dwAddr));

                // Skip APIPA and multicast addresses.
                var bytes = ip.GetAddressBytes();
                // A first octet of 169 drops every 169.x.x.x address, and 224 or above drops the
                // multicast range and everything over it, including 255.255.255.255.
                if (bytes[0] == 169 || bytes[0] >= 224)
                    continue;

                var mac = FormatMac(row.bPhysAddr);
                yield return (ip, mac);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // ---- Hostname ------------------------------------------------------------

    private static async Task<string?> TryGetHostnameAsync(IPAddress ip)
    {
        try
        {
            // Reverse lookup of the IP; any exception, such as no name being found, is caught
            // below and yields null.
            var entry = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
            var hostname = entry.HostName;

            // Strip the domain suffix so LAN devices show their short host name.
            int dotIndex = hostname.IndexOf('.');
            // The dotIndex > 0 test leaves names with no dot or a leading dot unchanged; for
            // example, nas.home.lan becomes nas.
            return dotIndex > 0 ? hostname[..dotIndex] : hostname;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Produces uppercase hex separated by colons, 17 characters long, using only the first 6 of
    /// the 8 marshalled bytes.
    /// </summary>
    private static string FormatMac(byte[] bytes) =>
        $"{bytes[0]:X2}:{bytes[1]:X2}:{bytes[2]:X2}:{bytes[3]:X2}:{bytes[4]:X2}:{bytes[5]:X2}";

    // ---- IP Helper API interop -------------------------------------------

    [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable", SetLastError = true)]
    private static extern uint GetIpNetTable(nint pIpNetTable, ref uint pdwSize, bool bOrder);

    /// <summary>
    /// Row type values of the IP Helper API, used by the filter in ReadArpCache.
    /// </summary>
    private const uint MIB_IPNET_TYPE_DYNAMIC = 3;
    private const uint MIB_IPNET_TYPE_STATIC = 4;

    /// <summary>
    /// Field order and the 8-byte fixed array must match the native row layout, because
    /// PtrToStructure copies the fields in order and SizeOf supplies the row stride.
    /// </summary>
    private struct MIB_IPNETROW
    {
        public uint dwIndex;
        public uint dwPhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public uint dwAddr;
        public uint dwType;
    }

    // ---- Vendor OUI list (common network switch & router manufacturers)

    private static readonly HashSet<string> SwitchVendorOuis = new(StringComparer.OrdinalIgnoreCase)
    {
        // Cisco / Cisco-Linksys / Cisco-Meraki
        "00:00:0C", "00:0B:46", "00:1A:A1", "00:1C:57", "00:1D:A1",
        "00:25:45", "00:26:52", "00:30:A3", "34:7D:F6", "4C:E1:75",
        "F8:7B:20", "D0:C2:82",
        // Netgear
        "00:90:BF", "00:E0:8F", "00:12:80", "00:15:6D", "00:27:22",
        "04:18:D6", "18:E8:29", "24:A4:3C", "44:D9:E7", "68:72:51",
        "78:8A:20", "80:2A:A8", "DC:9F:DB", "E4:38:83", "F0:9F:C2",
        "FC:EC:DA", "60:22:32", "00:09:5B", "00:14:6C", "00:18:4D",
        "00:1B:2F", "00:1E:2A", "00:22:3F", "00:26:F2", "1C:1B:0D",
        "20:4E:7F", "28:C6:8E", "2C:B0:5D", "30:46:9A", "44:94:FC",
        "60:38:E0", "84:1B:5E", "A0:21:B7", "C0:3F:0E", "9C:3D:CF",
        // TP-Link
        "14:CC:20", "18:A6:F7", "1C:61:B4", "2C:A4:3A", "50:BD:5F",
        "54:AF:97", "5C:89:9A", "6C:5A:B0", "74:EA:3A", "8C:59:C3",
        "90:F6:52", "A0:F3:C1", "B0:BE:76", "C4:6E:1F", "D4:6E:0E",
        "D8:0D:17", "DC:FE:18", "E8:94:F6", "EC:08:6B", "F4:EC:38",
        // D-Link
        "00:01:5C", "00:05:5D", "00:0D:88", "00:11:95", "00:15:E9",
        "00:17:9A", "00:19:5B", "00:1B:11", "00:1C:F0", "00:1E:58",
        "00:21:91", "00:22:B0", "00:24:01", "00:26:5A", "1C:BD:B9",
        "28:10:7B", "34:08:04", "68:A3:C4", "78:54:2E", "84:C9:B2",
        // Ubiquiti
        "00:17:A4", "00:18:71", "00:1A:4B", "00:1B:78", "00:21:5A",
        "00:22:64", "3C:A8:2A", "48:DF:37", "6C:C2:17", "84:AF:EC",
        "9C:8E:99", "A0:D3:C1", "B4:39:D6",
        "2C:C8:1B", "4C:5E:0C", "6C:3B:6B", "74:4D:28", "8C:D0:A9",
        "B8:69:F4", "CC:2D:E0", "DC:2C:6E", "E4:8D:8C", "48:8F:5A",
        "00:12:1E", "00:19:E2", "00:21:59", "28:C0:DA", "2C:6B:F5",
        "3C:61:04", "44:F4:77", "64:87:88", "78:FE:3D", "AC:4B:C8",
        "00:13:49", "00:90:A2", "10:AA:01", "1C:2B:49", "2C:39:96",
        "5C:C9:D3", "60:D8:19", "AC:AF:B9",
        "00:04:5A", "00:0C:41", "00:0F:66", "00:12:17", "00:16:B6",
        "00:18:39", "00:1A:70", "20:AA:4B",
        "00:1D:73", "1C:AF:F7", "30:85:A9",
        "00:01:30", "00:04:96", "00:E0:2B",
        "00:24:38", "CC:4E:24",
        // Motorola Solutions / Zebra
        "00:0C:6E", "00:0E:A6", "00:11:2F", "00:11:D8", "00:13:D4",
        "00:15:F2", "00:17:31", "00:18:F3", "00:1A:92", "00:1B:FC",
        "00:1D:60", "00:1E:8C", "00:1F:C6", "00:22:15", "00:23:54",
        "00:24:8C", "00:26:18", "00:E0:18",
        "04:42:1A", "04:92:26", "04:D4:C4", "04:D9:F5", "08:60:6E",
        "08:62:66", "08:BF:B8", "0C:9D:92", "10:7B:44", "10:7C:61",
        "10:BF:48", "10:C3:7B", "14:DA:E9", "14:DD:A9", "18:31:BF",
        "1C:87:2C", "1C:B7:2C", "20:CF:30", "24:4B:FE", "2C:4D:54",
        "2C:56:DC", "2C:FD:A1", "30:5A:3A", "30:C5:99", "34:97:F6",
        "38:2C:4A", "38:D5:47", "3C:7C:3F", "40:16:7E", "40:B0:76",
        "48:5B:39", "4C:ED:FB", "50:46:5D", "50:EB:F6", "54:04:A6",
        "54:A0:50", "58:11:22", "60:45:CB", "60:A4:4C", "60:CF:84",
        "70:4D:7B", "70:8B:CD", "74:D0:2B", "78:24:AF", "7C:10:C9",
        "88:D7:F6", "90:E6:BA", "9C:5C:8E", "A0:36:BC", "A0:AD:9F",
        "A8:5E:45", "AC:22:0B", "AC:9E:17", "B0:6E:BF", "B0:82:E2",
        "BC:AE:C5", "BC:BF:2E", "BC:EE:7B", "BC:FC:E7", "C8:60:00",
        "C8:7F:54", "CC:28:AA", "D0:17:C2", "D4:5D:64", "D8:50:E6",
        "E0:3F:49", "E0:CB:4E", "E8:9C:25", "F0:2F:74", "F0:79:59",
        "F4:6D:04", "F8:32:E4", "FC:34:97", "FC:C2:33",
    };

    private static bool IsKnownSwitchOui(string mac)
    {
        // FormatMac output is always 17 characters long, so on the ARP path this guard never
        // trips.
        if (mac.Length < 8) return false;
        // Takes the first three octets, e.g. AB:CD:EF from AB:CD:EF:01:02:03; the set compares
        // them ignoring case.
        var oui = mac[..8]; // "XX:XX:XX"
        return SwitchVendorOuis.Contains(oui);
    }
}
