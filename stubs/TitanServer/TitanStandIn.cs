// Stand-in for the TITAN network server: a loopback HTTP server that accepts the station reports
// the program's TitanBridgeService posts, keeps each body it receives (Received) and answers 200,
// or 400 for a body that is not JSON.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TitanServer;

public sealed class TitanStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public ConcurrentQueue<string> Received { get; } = new();

    public TitanStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                string body = await reader.ReadToEndAsync();
                bool valid = context.Request.HttpMethod == "POST";
                try { JsonDocument.Parse(body).Dispose(); } catch { valid = false; }
                if (valid)
                {
                    Received.Enqueue(body);
                    Console.WriteLine($"[titan] {context.Request.Url?.AbsolutePath}: {body}");
                }
                context.Response.StatusCode = valid ? 200 : 400;
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
