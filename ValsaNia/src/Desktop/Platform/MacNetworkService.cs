/*
 * Finds the hardware address of a host on the local network by resolving it to IPv4 and reading
 * the ARP cache through /usr/sbin/arp. One three-second timeout covers name resolution, reading
 * the output and waiting for exit. DNS errors, that timeout, a nonzero exit code or unparsable
 * output all yield null.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ValsaNia.Contracts.Infrastructure.Network;

namespace ValsaNia.Desktop.Platform;

internal sealed class MacNetworkService : INetworkService
{
    public async Task<string?> DetectMacAddressAsync(string hostNameOrIpAddress)
    {
        if (!OperatingSystem.IsMacOS())
            return null;

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        IPAddress? address;
        try
        {
            // ARP covers IPv4 only; the first non-loopback result is used.
            address = (await Dns.GetHostAddressesAsync(hostNameOrIpAddress,
                    AddressFamily.InterNetwork, timeout.Token))
                .FirstOrDefault(ip => !IPAddress.IsLoopback(ip));
        }
        catch (SocketException)
        {
            return null;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            return null;
        }
        if (address is null) return null;

        var start = new ProcessStartInfo("/usr/sbin/arp")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add("-n");
        start.ArgumentList.Add(address.ToString());

        using var process = Process.Start(start);
        if (process is null) return null;
        try
        {
            // Output is read to the end before waiting for exit, so a full pipe cannot stall the
            // child while this method waits.
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 ? ParseNeighbour(output) : null;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // A process still running at the timeout is killed before the using block disposes it.
            if (!process.HasExited) process.Kill();
            return null;
        }
    }

    // Example: ? (192.0.2.10) at 00:11:22:33:44:55 on en0 ifscope [ethernet]
    internal static string? ParseNeighbour(string line)
    {
        // Splits on any whitespace and takes the token after the first "at". It needs six
        // colon-separated groups of one or two hex digits, zero-padded and uppercased, so
        // "0:1a:2:33:44:5" becomes "00:1A:02:33:44:05". "(incomplete)" yields one group and null.
        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var index = Array.IndexOf(parts, "at");
        if (index < 0 || index + 1 >= parts.Length) return null;
        var octets = parts[index + 1].Split(':');
        if (octets.Length != 6 || octets.Any(part =>
                part.Length is < 1 or > 2 || !part.All(Uri.IsHexDigit)))
            return null;
        return string.Join(':', octets.Select(part => part.PadLeft(2, '0').ToUpperInvariant()));
    }
}
