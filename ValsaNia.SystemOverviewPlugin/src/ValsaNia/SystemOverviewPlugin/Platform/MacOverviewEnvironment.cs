/*
 * Gathers macOS network and audio details for the system overview. ReadArpCache runs the arp tool,
 * maps interface names to indexes and hands the text to ParseArp, which filters and normalizes
 * each entry. GetDefaultRenderEndpoint asks CoreAudio for the default output device, then for its
 * stream terminal types and transport type, and Classify turns those codes into a
 * digital-or-unknown result. Both paths return empty or null off macOS.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using static ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection.AudioEndpointProbe;
using static ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection.NetworkProbe;

namespace ValsaNia.SystemOverviewPlugin.Platform;

internal sealed partial class MacOverviewEnvironment : IOverviewEnvironment
{
    public IReadOnlyList<ArpEntry> ReadArpCache()
    {
        if (!OperatingSystem.IsMacOS()) return Array.Empty<ArpEntry>();

        var startInfo = new System.Diagnostics.ProcessStartInfo("/usr/sbin/arp", "-an")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process is null) return Array.Empty<ArpEntry>();

        // Reading starts before the wait so the output pipe keeps draining while the process runs;
        // after a timeout the process is killed and nothing is parsed.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(3000)) { process.Kill(); return Array.Empty<ArpEntry>(); }

        // An interface whose index lookup gives null is stored with index 0.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .ToDictionary(item => item.Name, item => (uint)(NetworkProbe.GetInterfaceIndex(item) ?? 0));
        return ParseArp(outputTask.GetAwaiter().GetResult(), interfaces);
    }

    /// <summary>
    /// Rows the regex does not match are ignored, such as a row whose hardware address is not hex
    /// digits and colons.
    /// </summary>
    internal static IReadOnlyList<ArpEntry> ParseArp(string text, IReadOnlyDictionary<string, uint> interfaces)
    {
        var entries = new List<ArpEntry>();
        foreach (Match match in ArpLine().Matches(text))
        {
            if (!System.Net.IPAddress.TryParse(match.Groups[1].Value, out var address)) continue;
            var bytes = address.GetAddressBytes();
            if (bytes.Length != 4 || bytes[0] >= 224 || bytes[0] == 0 || bytes[0] == 127 || bytes[0] == 169) continue;
            var parts = match.Groups[2].Value.Split(':');
            if (parts.Length != 6) continue;
            var mac = parts.Select(value => byte.Parse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // Skips addresses with the low bit of the first byte set (for example 01:00:5e:...)
            // and the all-zero address.
            if ((mac[0] & 1) != 0 || mac.All(value => value == 0)) continue;
            // Rewrites each byte as two uppercase hex digits, so "0:1a:b:..." becomes
            // "00:1A:0B:...".
            var macText = string.Join(":", mac.Select(value => value.ToString("X2")));
            // An interface name missing from the map leaves the index at 0.
            interfaces.TryGetValue(match.Groups[3].Value, out var index);
            entries.Add(new ArpEntry(address, macText, index));
        }
        // Duplicates are removed using ArpEntry's own equality.
        return entries.Distinct().ToList();
    }

    [GeneratedRegex(@"\(([^)]+)\) at ([0-9a-fA-F:]+) on (\S+)")]
    private static partial Regex ArpLine();

    public DefaultRenderEndpoint? GetDefaultRenderEndpoint() => MacAudioEndpoint.ReadDefault();
}

internal static class MacAudioEndpoint
{
    private const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const uint SystemObject = 1;
    private const uint GlobalScope = 0x676c6f62; // 'glob'
    private const uint OutputScope = 0x6f757470; // 'outp'
    private const uint DefaultOutput = 0x644f7574; // 'dOut'
    private const uint Streams = 0x73746d23; // 'stm#'
    private const uint Terminal = 0x7465726d; // 'term'
    private const uint Transport = 0x7472616e; // 'tran'

    /// <summary>
    /// Returns null off macOS or when the default output query does not give exactly one nonzero
    /// device id.
    /// </summary>
    internal static DefaultRenderEndpoint? ReadDefault()
    {
        if (!OperatingSystem.IsMacOS()) return null;

        var devices = ReadUInts(SystemObject, DefaultOutput, GlobalScope);
        if (devices.Length != 1 || devices[0] == 0) return null;
        var device = devices[0];

        // Lists the device's output-scope streams, then reads each stream's terminal codes and
        // joins them into one list.
        var streams = ReadUInts(device, Streams, OutputScope).SelectMany(stream => ReadUInts(stream, Terminal, GlobalScope)).ToArray();
        // When the transport query returns nothing, FirstOrDefault supplies 0.
        return new DefaultRenderEndpoint("Default Mac audio output", Classify(ReadUInts(device, Transport, GlobalScope).FirstOrDefault(), streams));
    }

    internal static DigitalOutputKind Classify(uint transport, IEnumerable<uint> terminals)
    {
        // The transport code is checked together with the terminal codes; for example transport 0
        // and no terminals gives only 0, which matches nothing, so the result is Unknown.
        var values = terminals.Append(transport).ToArray();
        if (values.Any(value => value is 0x64707274 or 0x68646d69)) return DigitalOutputKind.Digital; // 'dprt' DisplayPort, 'hdmi' HDMI
        if (values.Contains(0x73706466u)) return DigitalOutputKind.Digital; // 'spdf' S/PDIF
        return DigitalOutputKind.Unknown;
    }

    [DllImport(CoreAudio)]
    private static extern int AudioObjectGetPropertyDataSize(uint id, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, out uint size);

    [DllImport(CoreAudio)]
    private static extern int AudioObjectGetPropertyData(uint id, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint size, [Out] uint[] data);

    /// <summary>
    /// Sizes the buffer from the data-size call; a nonzero status, a size of zero, over 65536 bytes
    /// or not a multiple of 4 gives an empty array. A size of 8 bytes yields two values.
    /// </summary>
    private static uint[] ReadUInts(uint objectId, uint selector, uint scope)
    {
        var address = new PropertyAddress { Selector = selector, Scope = scope };
        if (AudioObjectGetPropertyDataSize(objectId, ref address, 0, IntPtr.Zero, out var size) != 0 || size == 0 || size > 65536 || size % 4 != 0)
            return Array.Empty<uint>();
        var data = new uint[size / 4];
        return AudioObjectGetPropertyData(objectId, ref address, 0, IntPtr.Zero, ref size, data) == 0 ? data : Array.Empty<uint>();
    }

    /// <summary>
    /// Element keeps its default of zero because ReadUInts sets only Selector and Scope.
    /// </summary>
    private struct PropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;
    }
}
