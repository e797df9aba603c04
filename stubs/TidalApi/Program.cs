// Stand-in for the Tidal web API and its sign-in: `dotnet run --project stubs/TidalApi -- [port]` serves
// http://127.0.0.1:<port>/ (default 5080) until Ctrl+C. Point the plug-in at it with the user setting
// "Tidal" / "BaseAddress" = "http://127.0.0.1:<port>/".
using TidalApi;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = TidalApiServer.Start(port);
Console.WriteLine($"Tidal API stand-in listening on {server.BaseAddress}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
