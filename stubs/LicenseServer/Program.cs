// Runs the licence-server stand-in: dotnet run --project stubs/LicenseServer [-- port [secret]].
// The secret defaults to the placeholder SecurityHelper signs with when no secret is given.
using LicenseServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 5381;
string secret = args.Length > 1 ? args[1] : "YOUR_HMAC_SECRET_HERE";
using var server = new LicenseServerStandIn(port, secret);
server.Start();
Console.WriteLine($"Servidor de licencias de prueba en http://127.0.0.1:{port}/license/activate (rechaza toda activación). Enter para salir.");
Console.ReadLine();
