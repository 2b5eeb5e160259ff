// Stand-in for the TITAN TrackMatch identification server that alreTia's MiniShazamApiService
// posts to (AppStationSettings.GetMiniShazamApiUrl). It listens on loopback, accepts only requests
// whose X-Signature is the HMAC-SHA256 of "{X-Machine-Id}:{X-Timestamp}:{body}" under the shared
// secret it is given, and matches the posted Chromaprint fingerprint against a catalogue: a JSON
// array of {file, artist, title, album, cover_url}, each file fingerprinted with `fpcalc -raw`.
// The posted (compressed) fingerprint is decoded with libchromaprint; the best catalogue entry by
// bit error rate over the aligned overlap is the answer when its rate is low enough.
//
//   dotnet run --project stubs/TrackMatchServer -- catalogue.json SECRET [http://127.0.0.1:5380/]
using System.Diagnostics;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TrackMatch;

public sealed class TrackMatchServer : IDisposable
{
    // Unrelated audio compares at about 0.4-0.5; the same recording stays well below 0.2.
    public const double MaxBitErrorRate = 0.25;

    private readonly List<(JsonElement Entry, uint[] Print)> _catalogue = new();
    private readonly byte[] _secret;
    private readonly HttpListener _listener = new();

    public TrackMatchServer(string cataloguePath, string secret, string prefix)
    {
        _secret = Encoding.UTF8.GetBytes(secret);
        string folder = Path.GetDirectoryName(Path.GetFullPath(cataloguePath))!;
        using var doc = JsonDocument.Parse(File.ReadAllText(cataloguePath));
        foreach (var entry in doc.RootElement.EnumerateArray())
            _catalogue.Add((entry.Clone(), RawFingerprint(Path.Combine(folder, entry.GetProperty("file").GetString()!))));
        _listener.Prefixes.Add(prefix);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        string message = $"{req.Headers["X-Machine-Id"]}:{req.Headers["X-Timestamp"]}:{body}";
        string expected = Convert.ToHexStringLower(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(message)));
        if (req.HttpMethod != "POST" || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(req.Headers["X-Signature"] ?? "")))
        {
            Reply(ctx, 401, new { status = "unauthorized" });
            return;
        }

        uint[]? query = null;
        try { query = Decode(JsonDocument.Parse(body).RootElement.GetProperty("fingerprint").GetString() ?? ""); } catch { }
        if (query == null || query.Length == 0)
        {
            Reply(ctx, 400, new { status = "bad_fingerprint" });
            return;
        }

        var best = _catalogue.Select(c => (c.Entry, Rate: BitErrorRate(query, c.Print))).OrderBy(m => m.Rate).FirstOrDefault();
        if (best.Entry.ValueKind != JsonValueKind.Object || best.Rate > MaxBitErrorRate)
        {
            Reply(ctx, 404, new { status = "not_found" });
            return;
        }
        string Field(string name) => best.Entry.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        Reply(ctx, 200, new { status = "success", artist = Field("artist"), title = Field("title"), album = Field("album"), cover_url = Field("cover_url") });
    }

    private static void Reply(HttpListenerContext ctx, int status, object body)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// Lowest bit error rate of a against b over every shift that overlaps at least half of the
    /// shorter fingerprint.
    /// </summary>
    public static double BitErrorRate(uint[] a, uint[] b)
    {
        double best = 1;
        int minOverlap = Math.Max(8, Math.Min(a.Length, b.Length) / 2);
        for (int shift = minOverlap - b.Length; shift <= a.Length - minOverlap; shift++)
        {
            int start = Math.Max(0, shift), end = Math.Min(a.Length, b.Length + shift);
            long errors = 0;
            for (int i = start; i < end; i++) errors += BitOperations.PopCount(a[i] ^ b[i - shift]);
            best = Math.Min(best, errors / (32.0 * (end - start)));
        }
        return best;
    }

    private static uint[] RawFingerprint(string audioFile)
    {
        var psi = new ProcessStartInfo("fpcalc") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "-raw", "-plain", audioFile }) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        if (output.Length == 0) throw new InvalidDataException("fpcalc gave no fingerprint for " + audioFile);
        return output.Split(',').Select(uint.Parse).ToArray();
    }

    [DllImport("libchromaprint.so.1")]
    private static extern int chromaprint_decode_fingerprint(byte[] encoded, int encodedSize, out IntPtr fingerprint, out int size, out int algorithm, int base64);

    [DllImport("libchromaprint.so.1")]
    private static extern void chromaprint_dealloc(IntPtr ptr);

    private static uint[]? Decode(string compressed)
    {
        byte[] encoded = Encoding.ASCII.GetBytes(compressed);
        if (chromaprint_decode_fingerprint(encoded, encoded.Length, out IntPtr fp, out int size, out _, 1) != 1) return null;
        var values = new int[size];
        Marshal.Copy(fp, values, 0, size);
        chromaprint_dealloc(fp);
        return values.Select(v => (uint)v).ToArray();
    }

    public static void Main(string[] args)
    {
        using var server = new TrackMatchServer(args[0], args[1], args.Length > 2 ? args[2] : "http://127.0.0.1:5380/");
        server.Start();
        Console.WriteLine("TrackMatch stand-in listening; Ctrl+C to stop.");
        Thread.Sleep(Timeout.Infinite);
    }
}
