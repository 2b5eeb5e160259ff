using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using alreTia.Services;

namespace alreTia.Tests;

public class TrackMatchTests
{
    [Fact]
    public async Task Fingerprints_identify_catalogued_tracks_and_leave_an_unknown_one_unidentified()
    {
        string dir = TestEnvironment.NewTempDir();
        WriteMelody(Path.Combine(dir, "ref1.wav"), seed: 1);
        WriteMelody(Path.Combine(dir, "ref2.wav"), seed: 2);
        string catalogue = Path.Combine(dir, "catalogue.json");
        File.WriteAllText(catalogue, JsonSerializer.Serialize(new[]
        {
            new { file = "ref1.wav", artist = "Los Primeros", title = "Uno", album = "Serie A" },
            new { file = "ref2.wav", artist = "Las Segundas", title = "Dos", album = "Serie B" }
        }));
        // The library copies start later and play quieter than the catalogue's recordings.
        string song1 = WriteMelody(Path.Combine(dir, "pista 07.wav"), seed: 1, leadSeconds: 0.7, level: 0.6);
        string song2 = WriteMelody(Path.Combine(dir, "desconocido.wav"), seed: 2, leadSeconds: 0.3);
        string unknown = WriteMelody(Path.Combine(dir, "otra.wav"), seed: 3);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new TrackMatch.TrackMatchServer(catalogue, "clave-de-prueba", $"http://127.0.0.1:{port}/");
        server.Start();
        AppStationSettings.SetMiniShazamApiUrl($"http://127.0.0.1:{port}/identify");
        AppStationSettings.SetMiniShazamSecretKey("clave-de-prueba");

        async Task<MiniShazamIdentifyResponse?> Identify(string path)
        {
            var fp = await TrackFingerprintService.Instance.ExtractFingerprintAsync(path, CancellationToken.None);
            Assert.True(fp.Success, fp.ErrorMessage);
            Assert.InRange(fp.DurationSeconds, 8, 9);
            return await MiniShazamApiService.Instance.IdentifyTrackAsync(fp.Fingerprint, fp.DurationSeconds, ct: CancellationToken.None);
        }

        var first = await Identify(song1);
        Assert.True(first!.Success);
        Assert.Equal(("Los Primeros", "Uno", "Serie A"), (first.Artist, first.Title, first.Album));
        var second = await Identify(song2);
        Assert.Equal(("Las Segundas", "Dos"), (second!.Artist, second.Title));
        var none = await Identify(unknown);
        Assert.False(none!.Success);
    }

    [Fact]
    public async Task A_file_that_is_not_audio_gives_no_fingerprint_and_says_why()
    {
        string bad = Path.Combine(TestEnvironment.NewTempDir(), "roto.mp3");
        File.WriteAllText(bad, "no es audio");

        var fp = await TrackFingerprintService.Instance.ExtractFingerprintAsync(bad, CancellationToken.None);

        Assert.False(fp.Success);
        Assert.False(string.IsNullOrWhiteSpace(fp.ErrorMessage));
    }

    [Fact]
    public void The_free_edition_is_refused_trackmatch_once_the_demo_quota_is_used()
    {
        Assert.False(LicenseService.Instance.IsPro);
        Assert.True(AppStationSettings.CanUseTrackMatch());
        AppStationSettings.IncrementTrackMatchDemoProcessedCount(AppStationSettings.TrackMatchDemoLimit - 1);
        Assert.True(AppStationSettings.CanUseTrackMatch());
        AppStationSettings.IncrementTrackMatchDemoProcessedCount(1);
        Assert.False(AppStationSettings.CanUseTrackMatch());
    }

    /// <summary>
    /// Eight seconds of quarter-second notes (two harmonics) picked at random from two octaves.
    /// </summary>
    private static string WriteMelody(string path, int seed, double leadSeconds = 0, double level = 1)
    {
        const int rate = 22050;
        var rng = new Random(seed);
        var samples = new List<short>(new short[(int)(leadSeconds * rate)]);
        for (int n = 0; n < 32; n++)
        {
            double f = 220 * Math.Pow(2, rng.Next(25) / 12.0);
            for (int i = 0; i < rate / 4; i++)
                samples.Add((short)(level * (0.4 * Math.Sin(2 * Math.PI * f * i / rate) + 0.2 * Math.Sin(4 * Math.PI * f * i / rate)) * short.MaxValue));
        }
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (short s in samples) w.Write(s);
        return path;
    }
}
