// Stand-in for a Yamaha MusicCast receiver: `dotnet run --project stubs/MusicCastReceiver -- <port> [--silent]`
// serves the Extended Control API on http://127.0.0.1:<port>/ until Ctrl+C. --silent sends no UDP events.
using MusicCastReceiver;

var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
using var receiver = new Receiver(port) { SendEvents = !args.Contains("--silent") };
receiver.Start();
Console.WriteLine($"MusicCast receiver stand-in on http://127.0.0.1:{port}/YamahaExtendedControl/v1/");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
