// Stand-in for a NAD receiver (a device): NAD's Ethernet control protocol on 127.0.0.1 — ASCII lines ending in '\r',
// "Variable=?" queries answered "Variable=Value", "Variable=Value" sets applied and echoed. It keeps the Dirac state:
// Main.Dirac (0 = off, 1-3 = a slot) and the slot names Dirac1.Name..Dirac3.Name (an unnamed slot answers empty).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NadReceiver;

public sealed class ReceiverServer : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public ConcurrentDictionary<string, string> State { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Main.Dirac"] = "0",
        ["Dirac1.Name"] = "Reference",
        ["Dirac2.Name"] = "Late Night",
        ["Dirac3.Name"] = "Music",
    };

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private ReceiverServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static ReceiverServer Start(int port) => new(port);

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var line = new StringBuilder();
        var buffer = new byte[256];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
            {
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    if (c is not ('\r' or '\n')) { line.Append(c); continue; }
                    var reply = Answer(line.ToString().Trim());
                    line.Clear();
                    if (reply is not null)
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r"), _stop.Token);
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>Answers one command line; an unknown variable or a malformed line gets no answer.</summary>
    private string? Answer(string command)
    {
        var equals = command.IndexOf('=');
        if (equals <= 0) return null;
        var variable = command[..equals];
        var value = command[(equals + 1)..];
        if (!State.TryGetValue(variable, out var current)) return null;
        if (value == "?") return $"{variable}={current}";
        // Main.Dirac takes 0 (off) or a named slot; anything else leaves it unchanged.
        if (variable.Equals("Main.Dirac", StringComparison.OrdinalIgnoreCase)
            && (value == "0" || State.TryGetValue($"Dirac{value}.Name", out var name) && name.Length > 0))
            State[variable] = value;
        return $"{variable}={State[variable]}";
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await Task.CompletedTask;
    }
}
