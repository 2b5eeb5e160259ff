// Stand-in for the vendor's licence server, which can't be had. It answers the activation request
// LicenseService.ActivateAsync sends (POST, JSON {license_key, machine_id}, signed with the
// X-Machine-Id / X-Timestamp / X-Signature headers) on a loopback HTTP listener. It checks the
// request for real and always refuses, saying why: it keeps no register of licences and issues none.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _secret;

    public LicenseServerStandIn(int port, string secret)
    {
        _secret = secret;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { await AnswerAsync(ctx); }
                catch { ctx.Response.Abort(); }
            }
        });
    }

    private async Task AnswerAsync(HttpListenerContext ctx)
    {
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        var (status, message) = Judge(ctx.Request, body);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} -> {status}: {message}");

        byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new { activated = false, message });
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(reply);
        ctx.Response.Close();
    }

    private (int Status, string Message) Judge(HttpListenerRequest request, string body)
    {
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/license/activate")
            return (404, "Ruta desconocida en el servidor de licencias.");

        string machineId = request.Headers["X-Machine-Id"] ?? "";
        string timestamp = request.Headers["X-Timestamp"] ?? "";
        string signature = request.Headers["X-Signature"] ?? "";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret));
        string expected = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{machineId}:{timestamp}:{body}")));
        if (machineId.Length == 0 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
            return (401, "Firma de la solicitud no válida.");
        if (!long.TryParse(timestamp, out long ts) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300)
            return (401, "Marca de tiempo de la solicitud fuera de plazo.");

        string key = "", bodyMachineId = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            key = doc.RootElement.TryGetProperty("license_key", out var k) ? k.GetString() ?? "" : "";
            bodyMachineId = doc.RootElement.TryGetProperty("machine_id", out var m) ? m.GetString() ?? "" : "";
        }
        catch (JsonException) { }
        if (bodyMachineId != machineId)
            return (400, "El equipo de la solicitud no coincide con el firmante.");
        if (string.IsNullOrWhiteSpace(key))
            return (400, "Falta la clave de licencia.");

        return (403, $"La clave {key} no figura en el registro de licencias (servidor de prueba: no emite licencias).");
    }

    public void Dispose() => _listener.Close();
}
