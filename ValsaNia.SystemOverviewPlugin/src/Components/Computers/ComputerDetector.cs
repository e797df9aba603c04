/*
 * Finds computers on the local network and reports each as a node through a callback. The local
 * machine is reported first under a fixed id. Then IPv4 neighbours from the platform's ARP cache
 * are probed on TCP port 445, with up to 32 probes at once. Every host that accepts the connection
 * is reported once per MAC address, labelled with its short reverse-DNS name or its IP address. A
 * static reader of the Windows IP-to-MAC table (GetIpNetTable) turns each valid row into an IP
 * address and a colon-separated MAC string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;

/// <summary>
/// Stateless between runs: every DetectAsync call builds its own dedupe set and semaphore, so calls
/// don't share results.
/// </summary>
internal sealed class ComputerDetector : INetworkNodeDetector
{
    private const int SmbPort = 445;
    /// <summary>
    /// Each connection attempt is cancelled after 500 ms, so a silent host costs at most half a
    /// second of one probe slot.
    /// </summary>
    private const int ProbeTimeoutMs = 500;
    /// <summary>
    /// Caps how many probes run at once; the remaining entries wait on the semaphore.
    /// </summary>
    private const int MaxConcurrentProbes = 32;
    /// <summary>
    /// A fixed id, so the local node keeps the same id on every run, unlike remote nodes whose ids
    /// come from their MAC.
    /// </summary>
    private const string LocalMachineNodeId = "computer-local";
    private readonly IOverviewEnvironment _environment;

    public ComputerDetector(IOverviewEnvironment environment)
    {
        _environment = environment;
    }

    public string DisplayName => "Computers";
    /// <summary>
    /// A fixed estimate; it does not change with the number of ARP entries.
    /// </summary>
    public TimeSpan EstimatedDuration => TimeSpan.FromSeconds(4);

    // --- P/Invoke: GetIpNetTable (ARP cache) ---

    private const uint MIB_IPNET_TYPE_DYNAMIC = 3;
    private const uint MIB_IPNET_TYPE_STATIC  = 4;

    /// <summary>
    /// Called twice: first with a null buffer so that pdwSize receives the byte count needed, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetIpNetTable(IntPtr pIpNetTable, ref uint pdwSize, bool bOrder);

    /// <summary>
    /// The layout must match the native row: two uint fields, an inline 8-byte address array, then
    /// two more uint fields, 24 bytes per row. Only the first dwPhysAddrLen bytes of bPhysAddr hold
    /// the address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_IPNETROW
    {
        public uint   dwIndex;
        public uint   dwPhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public uint   dwAddr;     // IP address, little-endian DWORD
        public uint   dwType;
    }

    // --- INetworkNodeDetector ---

    public async Task DetectAsync(Action<ManualNodeModel> onFound, CancellationToken ct)
    {
        // 1. Always emit local machine node — it goes first in the result list.
        onFound(new ManualNodeModel(
            LocalMachineNodeId,
            new ComputerNodeType { IsLocalMachine = true },
            Environment.MachineName));

        // 2. Read the ARP cache through the platform environment (no network traffic)
        var arpEntries = _environment.ReadArpCache().Select(e => (e.IpAddress, Mac: e.MacAddress)).ToList();
        // The local node has already been reported, so an empty cache still yields one node.
        if (arpEntries.Count == 0)
            return;

        // 3. Collect local addresses to avoid creating a duplicate node for this computer
        var localIps = GetLocalUnicastAddresses();

        // 4. Probe SMB port 445 on each host concurrently
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // WaitAsync sits before the try block, so if the token cancels the wait, the exception
        // skips Release for a slot that was never taken.
        var semaphore = new SemaphoreSlim(MaxConcurrentProbes);

        await Task.WhenAll(arpEntries
            .Where(e => !localIps.Contains(e.IpAddress))
            .Select(async entry =>
            {
                // Entries that have not started yet end quietly once cancellation is requested.
                if (ct.IsCancellationRequested) return;
                await semaphore.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // ProbePortAsync returns false rather than throwing on timeout or
                    // cancellation, so a failed probe just drops the entry.
                    if (!await ProbePortAsync(entry.IpAddress, SmbPort, ct).ConfigureAwait(false))
                        return;

                    // For example, MAC 0A:1B:2C:3D:4E:5F gives the id computer-0A1B2C3D4E5F.
                    var stableId = "computer-" + entry.Mac.Replace(":", "").ToUpperInvariant();

                    // The lambdas run concurrently, so the set is locked. The id is added only
                    // after a successful probe, so a second IP with the same MAC is still probed
                    // but then dropped.
                    lock (seen) { if (!seen.Add(stableId)) return; }

                    // 5. Reverse DNS → hostname (best-effort, fall back to IP string)
                    var label = await TryGetHostnameAsync(entry.IpAddress).ConfigureAwait(false)
                                ?? entry.IpAddress.ToString();

                    // After ConfigureAwait(false), onFound runs on thread-pool threads and may be
                    // called by several probes at once.
                    onFound(new ManualNodeModel(stableId, new ComputerNodeType { IsLocalMachine = false }, label));
                }
                finally
                {
                    semaphore.Release();
                }
            })).ConfigureAwait(false);
    }

    // --- Helpers ---

    internal static IEnumerable<(IPAddress IpAddress, string Mac)> ReadArpCache()
    {
        uint bufferSize = 0;
        GetIpNetTable(IntPtr.Zero, ref bufferSize, bOrder: false);
        // A size of zero means nothing to read, and no buffer is allocated.
        if (bufferSize == 0) yield break;

        // Because this is an iterator, the buffer stays allocated while the caller enumerates. The
        // finally block frees it when the enumeration ends or is disposed.
        IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            // Any nonzero status, such as the table having grown after the size query, ends the
            // enumeration with no rows.
            if (GetIpNetTable(buffer, ref bufferSize, bOrder: false) != 0) yield break;

            uint count    = (uint)Marshal.ReadInt32(buffer);
            int  rowSize  = Marshal.SizeOf<MIB_IPNETROW>();
            IntPtr rowPtr = buffer + 4; // dwNumEntries is the first uint32 (4 bytes)

            for (uint i = 0; i < count; i++)
            {
                // Row i starts at buffer + 4 + i × 24. For example, row 2 begins 52 bytes in.
                var row = Marshal.PtrToStructure<MIB_IPNETROW>(rowPtr + (int)(i * rowSize));

                if (row.dwType is not (MIB_IPNET_TYPE_DYNAMIC or MIB_IPNET_TYPE_STATIC)) continue;
                if (row.dwPhysAddrLen != 6) continue;

                var ip = new IPAddress(BitConverter.GetBytes(row.dwAddr)); // little-endian byte order
                var b0 = ip.GetAddressBytes()[0];
                // Any address whose first octet is 169 is skipped, and the 224 test also drops
                // everything from 240 up.
                if (b0 == 169 || b0 >= 224) continue; // link-local (APIPA) or multicast

                yield return (ip, FormatMac(row.bPhysAddr));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static HashSet<IPAddress> GetLocalUnicastAddresses()
    {
        var result = new HashSet<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only IPv4 addresses of interfaces that are up are collected, matching the
                // IPv4-only ARP rows. If an exception occurs, the addresses gathered so far are
                // returned.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        result.Add(addr.Address);
                }
            }
        }
        catch { /* best-effort */ }
        return result;
    }

    private static async Task<bool> ProbePortAsync(IPAddress ip, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new TcpClient();
            // The linked source ends the connect when either the caller's token or the 500 ms
            // timer fires.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ProbeTimeoutMs);
            await tcp.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    private static async Task<string?> TryGetHostnameAsync(IPAddress ip)
    {
        try
        {
            var entry = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
            // Strip the DNS domain suffix for local machines — "mediaserver.lan" → "mediaserver"
            var host = entry.HostName;
            var dot  = host.IndexOf('.');
            // dot > 0 keeps a name that starts with a dot unchanged. A null result makes the
            // caller fall back to the IP string.
            return dot > 0 ? host[..dot] : host;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads only the first six bytes, which the caller has checked with dwPhysAddrLen == 6. The
    /// output is uppercase hex pairs separated by colons.
    /// </summary>
    private static string FormatMac(byte[] bytes) =>
        $"{bytes[0]:X2}:{bytes[1]:X2}:{bytes[2]:X2}:{bytes[3]:X2}:{bytes[4]:X2}:{bytes[5]:X2}";
}
