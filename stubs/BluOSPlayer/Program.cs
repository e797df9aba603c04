// Stand-in for a BluOS player (a device): `dotnet run --project stubs/BluOSPlayer -- [port] [name] [mac] [mdnsPort]` serves
// the player's HTTP API on 127.0.0.1:<port> (default 11000), and answers mDNS on 127.0.0.1:<mdnsPort> if given, until Ctrl+C.
using BluOSPlayer;

var port = args.Length > 0 ? int.Parse(args[0]) : 11000;
await using var player = PlayerServer.Start(port, args.Length > 1 ? args[1] : "Living Room", args.Length > 2 ? args[2] : "90:56:82:00:00:01",
    args.Length > 3 ? int.Parse(args[3]) : null);
Console.WriteLine($"BluOS player stand-in '{player.Name}' listening on http://127.0.0.1:{port}/");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
