// Stand-in for a HEOS device (a Denon receiver with HEOS and a second HEOS speaker): the console
// entry point. Listens on 127.0.0.1 only. Usage:
//   dotnet run --project stubs/HeosPlayer -- [--cli-port 1255] [--telnet-port 23] [--upnp-port 60006]
//                                            [--account user@example.com:password]
using HeosPlayerStandIn;

var options = new HeosStandInOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--cli-port": options.CliPort = int.Parse(args[i + 1]); break;
        case "--telnet-port": options.TelnetPort = int.Parse(args[i + 1]); break;
        case "--upnp-port": options.UpnpPort = int.Parse(args[i + 1]); break;
        case "--account":
            var parts = args[i + 1].Split(':', 2);
            options.AccountName = parts[0];
            options.AccountPassword = parts.Length > 1 ? parts[1] : "";
            break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

await using var standIn = new HeosStandIn(options);
standIn.Start();
Console.WriteLine($"HEOS stand-in on 127.0.0.1: CLI {options.CliPort}, telnet {options.TelnetPort}, UPnP {options.UpnpPort}. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
