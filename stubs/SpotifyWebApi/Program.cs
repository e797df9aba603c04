// Stand-in for the Spotify Web API and accounts service: `dotnet run --project stubs/SpotifyWebApi -- [port]` serves
// http://127.0.0.1:<port>/ (default 5090) until Ctrl+C. Point the plug-in's SpotifyAPI.Web at it with the environment
// variable SPOTIFY_WEB_API_SERVER=http://127.0.0.1:<port>/. `curl -X POST http://127.0.0.1:<port>/stand-in/revoke`
// revokes the account's tokens (the next refresh then fails with invalid_grant).
using SpotifyWebApi;

var port = args.Length > 0 ? int.Parse(args[0]) : 5090;
using var server = SpotifyWebApiServer.Start(port);
Console.WriteLine($"Spotify Web API stand-in listening on {server.BaseAddress}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
