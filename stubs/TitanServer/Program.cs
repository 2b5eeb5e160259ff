// Stand-in for the TITAN network server: runs TitanStandIn on 127.0.0.1 and prints every report.
// Usage: dotnet run --project stubs/TitanServer [port]   (default 5391, as the program's setting)
using TitanServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 5391;
using var server = new TitanStandIn(port);
server.Start();
Console.WriteLine($"TITAN (sustituto) en http://127.0.0.1:{port}/ (Ctrl+C para salir)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
