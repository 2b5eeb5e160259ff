// Stand-in for the interconnect relay between stations: runs RelayServer on 127.0.0.1.
// Usage: dotnet run --project stubs/InterconnectRelay [port]   (default 5390, as the program's setting)
using InterconnectRelay;

int port = args.Length > 0 ? int.Parse(args[0]) : 5390;
using var relay = new RelayServer(port);
relay.Start();
Console.WriteLine($"Relé de interconexión en ws://127.0.0.1:{port}/interconnect (Ctrl+C para salir)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
