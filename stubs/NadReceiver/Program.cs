// Stand-in for a NAD receiver (a device): `dotnet run --project stubs/NadReceiver -- [port]` answers NAD's
// control protocol on 127.0.0.1:<port> (default 23, the receiver's own port) until Ctrl+C.
using NadReceiver;

var port = args.Length > 0 ? int.Parse(args[0]) : 23;
await using var receiver = ReceiverServer.Start(port);
Console.WriteLine($"NAD receiver stand-in listening on 127.0.0.1:{receiver.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
