// Stand-in for the interconnect relay between stations: the rendezvous (and media relay) that a
// WebRTC peer connection would use. A loopback WebSocket server on /interconnect that pairs peers by
// circuit code: a master ("matriz") opens the circuit with its PIN, other stations join with the same
// code and PIN. It tells each peer who is in the circuit (JOIN/LEAVE text frames) and forwards every
// text and binary frame a peer sends to the other peers of its circuit.
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace InterconnectRelay;

public sealed class RelayServer : IDisposable
{
    private sealed class Peer(string id, string name, string city, string role, WebSocket socket)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string City { get; } = city;
        public string Role { get; } = role;
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private sealed class Circuit
    {
        public string Pin = "";
        public bool HasMaster => Peers.Any(p => p.Role == "matriz");
        public List<Peer> Peers { get; } = new();
    }

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Circuit> _circuits = new();

    public int Port { get; }

    public RelayServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var q = context.Request.QueryString;
        string code = q["circuit"] ?? "", id = q["id"] ?? "", role = q["role"] ?? "", pin = q["pin"] ?? "";
        if (context.Request.Url?.AbsolutePath != "/interconnect" || !context.Request.IsWebSocketRequest || code == "" || id == "")
        {
            Refuse(context, 400);
            return;
        }

        Circuit circuit;
        lock (_circuits)
        {
            _circuits.TryGetValue(code, out var found);
            if (role == "matriz")
            {
                if (found != null && (found.HasMaster || found.Peers.Any(p => p.Id == id))) { Refuse(context, 409); return; }
                circuit = found ?? (_circuits[code] = new Circuit());
                circuit.Pin = pin;
            }
            else
            {
                if (found == null || !found.HasMaster) { Refuse(context, 404); return; }
                if (found.Pin != pin) { Refuse(context, 403); return; }
                if (found.Peers.Any(p => p.Id == id)) { Refuse(context, 409); return; }
                circuit = found;
            }
        }

        WebSocket socket;
        try { socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
        catch { return; }
        var peer = new Peer(id, q["name"] ?? id, q["city"] ?? "", role, socket);

        List<Peer> others;
        lock (_circuits)
        {
            others = circuit.Peers.ToList();
            circuit.Peers.Add(peer);
        }
        foreach (var other in others) await SendAsync(peer, Join(other), WebSocketMessageType.Text);
        foreach (var other in others) await SendAsync(other, Join(peer), WebSocketMessageType.Text);
        Console.WriteLine($"[relay] {id} ({role}) entra en {code}");

        var buffer = new byte[65536];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                byte[] data = message.ToArray();
                message.SetLength(0);
                lock (_circuits) others = circuit.Peers.Where(p => p != peer).ToList();
                foreach (var other in others) await SendAsync(other, data, result.MessageType);
            }
        }
        catch { }

        lock (_circuits)
        {
            circuit.Peers.Remove(peer);
            others = circuit.Peers.ToList();
            if (others.Count == 0) _circuits.Remove(code);
        }
        byte[] leave = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["type"] = "LEAVE", ["from"] = id });
        foreach (var other in others) await SendAsync(other, leave, WebSocketMessageType.Text);
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        socket.Dispose();
        Console.WriteLine($"[relay] {id} sale de {code}");
    }

    private static byte[] Join(Peer p) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
    {
        ["type"] = "JOIN", ["from"] = p.Id, ["name"] = p.Name, ["city"] = p.City, ["role"] = p.Role
    });

    private static async Task SendAsync(Peer peer, byte[] data, WebSocketMessageType type)
    {
        await peer.SendLock.WaitAsync();
        try { await peer.Socket.SendAsync(data, type, true, CancellationToken.None); }
        catch { }
        finally { peer.SendLock.Release(); }
    }

    private static void Refuse(HttpListenerContext context, int status)
    {
        context.Response.StatusCode = status;
        context.Response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
