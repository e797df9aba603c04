// Stand-in for a Denon/Marantz receiver's telnet control (port 23 by default, 127.0.0.1 only):
// PW, MV, MU, SI, DIM and STBY with the state it keeps. Like the receiver, every change is sent to
// every connected client, and commands it does not know are ignored.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HeosPlayerStandIn;

public sealed class AvrTelnet(int port) : IAsyncDisposable
{
    public static readonly string[] InputTokens = ["PHONO", "CD", "TUNER", "DVD", "BD", "TV", "SAT/CBL", "MPLAY", "GAME", "AUX1", "AUX2", "NET", "BT"];

    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<NetworkStream> _clients = [];
    private readonly object _lock = new();

    public bool PowerOn { get; private set; } = true;
    /// <summary>Master volume on the receiver's 0..98 scale (0.5 steps); dB is this minus 80.</summary>
    public double Volume { get; private set; } = 40;
    public bool Mute { get; private set; }
    public string Input { get; private set; } = "CD";
    public string Dimmer { get; private set; } = "BRI";
    public string AutoStandby { get; private set; } = "30M";

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_lock) foreach (var c in _clients) c.Dispose();
        await Task.CompletedTask;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var stream = client.GetStream();
        lock (_lock) _clients.Add(stream);
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    if (c != '\r') { line.Append(c); continue; }
                    var (replies, toAll) = Handle(line.ToString().Trim('\n'));
                    line.Clear();
                    foreach (var reply in replies) await SendAsync(reply, toAll ? null : stream);
                }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_lock) _clients.Remove(stream);
            client.Dispose();
        }
    }

    /// <summary>Returns the lines to send, and whether they go to every client (a change) or only the asker.</summary>
    private (string[] Lines, bool ToAll) Handle(string command)
    {
        lock (_lock)
        {
            switch (command)
            {
                case "PW?": return ([PowerOn ? "PWON" : "PWSTANDBY"], false);
                case "PWON": PowerOn = true; return (["PWON"], true);
                case "PWSTANDBY": PowerOn = false; return (["PWSTANDBY"], true);
                // MVMAX is always 98 here, while a receiver reports the maximum set by its own
                // volume limit.
                case "MV?": return ([VolumeLine(), "MVMAX 98"], false);
                case "MVUP": Volume = Math.Min(98, Volume + 0.5); return ([VolumeLine()], true);
                case "MVDOWN": Volume = Math.Max(0, Volume - 0.5); return ([VolumeLine()], true);
                case "MU?": return ([Mute ? "MUON" : "MUOFF"], false);
                case "MUON": Mute = true; return (["MUON"], true);
                case "MUOFF": Mute = false; return (["MUOFF"], true);
                case "SI?": return (["SI" + Input], false);
                case "DIM ?": return (["DIM " + Dimmer], false);
                case "STBY?": return (["STBY" + AutoStandby], false);
            }
            if (command.StartsWith("MV", StringComparison.Ordinal) && command.Length is 4 or 5
                && int.TryParse(command[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var level))
            {
                var value = command.Length == 5 ? level / 10.0 : level;
                if (value > 98) return ([], false);
                Volume = value;
                return ([VolumeLine()], true);
            }
            if (command.StartsWith("SI", StringComparison.Ordinal) && InputTokens.Contains(command[2..]))
            {
                Input = command[2..];
                return (["SI" + Input], true);
            }
            if (command is "DIM BRI" or "DIM DIM" or "DIM DAR" or "DIM OFF")
            {
                Dimmer = command[4..];
                return ([command], true);
            }
            if (command is "STBY15M" or "STBY30M" or "STBY60M" or "STBYOFF")
            {
                AutoStandby = command[4..];
                return ([command], true);
            }
            return ([], false);
        }
    }

    private string VolumeLine()
    {
        var whole = (int)Math.Floor(Volume);
        return "MV" + (Volume - whole >= 0.5 ? (whole * 10 + 5).ToString("000", CultureInfo.InvariantCulture) : whole.ToString("00", CultureInfo.InvariantCulture));
    }

    private async Task SendAsync(string line, NetworkStream? only)
    {
        NetworkStream[] targets;
        lock (_lock) targets = only is null ? _clients.ToArray() : [only];
        foreach (var target in targets)
        {
            try { await target.WriteAsync(Encoding.ASCII.GetBytes(line + "\r")); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }
}
