/*
 * Runs the track tools end to end on synthetic audio: fingerprint identification against a local
 * catalogue server, automatic cue-point analysis, and loudness levelling. Each test writes WAV
 * files into a fresh temp directory through TestAudio and runs the real service singletons on
 * them. The results are checked against figures that follow from the generated signal. The
 * identification test must start the server and store its URL and secret key in AppStationSettings
 * before IdentifyTrackAsync is called. Renames and library rows are read back through
 * AudioMetadataHelper and DatabaseService.
 */
using System.Text.Json;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class TrackMatchTests
{
    [Fact]
    public async Task Fingerprints_identify_catalogued_tracks_and_leave_an_unknown_one_unidentified()
    {
        string dir = TestEnvironment.NewTempDir();
        // The seed fixes the note sequence, so seeds 1 and 2 are the catalogued reference melodies
        // and any file written with the same seed carries the same tune.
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
        // Same tune as ref2 at full level, shifted by 0.3 s, under a name that hides what it is.
        string song2 = WriteMelody(Path.Combine(dir, "desconocido.wav"), seed: 2, leadSeconds: 0.3);
        // Seed 3 draws a note sequence that is in neither catalogue recording.
        string unknown = WriteMelody(Path.Combine(dir, "otra.wav"), seed: 3);

        int port = TestEnvironment.FreePort();
        using var server = new TrackMatch.TrackMatchServer(catalogue, "clave-de-prueba", $"http://127.0.0.1:{port}/");
        server.Start();
        AppStationSettings.SetMiniShazamApiUrl($"http://127.0.0.1:{port}/identify");
        AppStationSettings.SetMiniShazamSecretKey("clave-de-prueba");

        async Task<MiniShazamIdentifyResponse?> Identify(string path)
        {
            var fp = await TrackFingerprintService.Instance.ExtractFingerprintAsync(path, CancellationToken.None);
            Assert.True(fp.Success, fp.ErrorMessage);
            // Durations are lead plus 8 s: 8.7, 8.3 and 8.0, all inside 8–9.
            Assert.InRange(fp.DurationSeconds, 8, 9);
            return await MiniShazamApiService.Instance.IdentifyTrackAsync(fp.Fingerprint, fp.DurationSeconds, ct: CancellationToken.None);
        }

        var first = await Identify(song1);
        Assert.True(first!.Success);
        Assert.Equal(("Los Primeros", "Uno", "Serie A"), (first.Artist, first.Title, first.Album));
        // Applied as the single-file dialog does: tags, "Artist - Title" name, a new library row.
        var track = new TrackItem { FilePath = song1, FileName = "pista 07.wav" };
        // The two trues ask for tag writing and renaming; the returned path is used for the
        // library update and every later check.
        string renamed = await MiniShazamApiService.Instance.ApplyIdentificationToFileAsync(song1, first.Artist, first.Title, first.Album, first.CoverUrl, first.LocalCoverPath, true, true);
        await MiniShazamApiService.Instance.ApplyIdentificationToLibraryAsync(track, renamed, first.Artist, first.Title, first.Album, first.CoverUrl);
        Assert.Equal(Path.Combine(dir, "Los Primeros - Uno.wav"), renamed);
        // Renaming moves the file, so the old name must be gone, not copied.
        Assert.False(File.Exists(song1));
        Assert.Equal(("Los Primeros", "Uno"), (AudioMetadataHelper.ReadAudioMetadata(renamed).Artist, AudioMetadataHelper.ReadAudioMetadata(renamed).Title));
        // Title and Album are read from the TrackItem itself, which
        // ApplyIdentificationToLibraryAsync must update in place.
        Assert.Equal(("Los Primeros", "Uno", "Serie A"), ((await DatabaseService.Instance.GetTrackByPathAsync(renamed))!.Artist, track.Title, track.Album));
        var second = await Identify(song2);
        Assert.Equal(("Las Segundas", "Dos"), (second!.Artist, second.Title));
        var none = await Identify(unknown);
        // An unmatched fingerprint still yields a response object, with Success false rather than
        // null.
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

    /// <summary>
    /// Eight seconds of quarter-second notes (two harmonics) picked at random from two octaves.
    /// </summary>
    private static string WriteMelody(string path, int seed, double leadSeconds = 0, double level = 1)
    {
        var rng = new Random(seed);
        // Each note is 220·2^(k/12) for k in 0–24, so 220 to 880 Hz; k = 12 gives 440 Hz.
        var notes = Enumerable.Range(0, 32).Select(_ => 220 * Math.Pow(2, rng.Next(25) / 12.0)).ToArray();
        return TestAudio.Write(path, leadSeconds + 8, t =>
        {
            if (t < leadSeconds) return 0;
            // At exactly 8 s after the lead the index would be 32, so Math.Min clamps it to 31; u
            // restarts every quarter second so each note begins at phase zero.
            double f = notes[Math.Min(31, (int)((t - leadSeconds) * 4))], u = (t - leadSeconds) % 0.25;
            return level * (0.4 * Math.Sin(2 * Math.PI * f * u) + 0.2 * Math.Sin(4 * Math.PI * f * u));
        });
    }
}

public class AutoCueTests
{
    [Fact]
    public async Task Auto_cue_finds_the_silence_edges_the_voice_entry_and_the_next_point()
    {
        // 0.5-1.5 s hum at -52 dB, 1.5-4.5 s bass tone, 4.5-8.5 s a 1 kHz tone swelling five times a
        // second like syllables, then silence.
        string path = TestAudio.Write(Path.Combine(TestEnvironment.NewTempDir(), "tema.wav"), 9.5, t =>
            t < 0.5 ? 0
            : t < 1.5 ? 0.0025 * Math.Sin(2 * Math.PI * 50 * t)
            : t < 4.5 ? 0.5 * Math.Sin(2 * Math.PI * 110 * (t - 1.5))
            : t < 8.5 ? 0.5 * (0.55 + 0.45 * Math.Sin(2 * Math.PI * 5 * (t - 4.5))) * Math.Sin(2 * Math.PI * 1000 * (t - 4.5))
            : 0);

        // Arguments are a -45 dB silence threshold, an 800 ms offset for the next point, and voice
        // detection on.
        var strict = await AutoCueService.Instance.AnalyzeTrackAsync(path, -45.0, 800, true, CancellationToken.None);

        Assert.NotNull(strict);
        // The 0.0025 hum peaks near -52 dB, under -45, so cue-in lands on the bass tone at 1.5 s.
        Assert.InRange(strict.CuePoints.CueInMs, 1490, 1510);
        Assert.True(strict.VocalDetected);
        Assert.InRange(strict.CuePoints.IntroMs, 4490, 4510);
        Assert.InRange(strict.CuePoints.CueOutMs, 8490, 8510);
        // Next sits 800 ms before cue-out: 8500 − 800 = 7700.
        Assert.InRange(strict.CuePoints.NextMs, 7690, 7710);
        Assert.InRange(strict.DurationMs, 9499, 9501);
        Assert.Equal(1500, strict.WaveformPeaks.Length);
        // 950 frames over 1500 points: every point of the tones holds a peak.
        Assert.DoesNotContain((byte)0, strict.WaveformPeaks[240..1340]);

        // The lenient -60 dB threshold keeps the hum; without voice detection there is no intro.
        var lenient = await AutoCueService.Instance.AnalyzeTrackAsync(path, -60.0, 800, false, CancellationToken.None);
        Assert.InRange(lenient!.CuePoints.CueInMs, 490, 510);
        Assert.False(lenient.VocalDetected);
        Assert.Equal(0, lenient.CuePoints.IntroMs);
    }
}

public class AudioNormalizerTests
{
    [Fact]
    public async Task Loudness_analysis_suggests_the_window_rule_gain_and_virtual_gain_reaches_the_library()
    {
        string dir = TestEnvironment.NewTempDir();
        string quiet = TestAudio.WriteWav(Path.Combine(dir, "baja.wav"), 3, amplitude: 0.1);
        string faint = TestAudio.WriteWav(Path.Combine(dir, "muy baja.wav"), 3, amplitude: 0.01);
        var track = new TrackItem { FilePath = quiet, FileName = "baja.wav", Title = "Baja" };
        await DatabaseService.Instance.UpsertTrackAsync(track);

        var a = await AudioNormalizerService.Instance.AnalyzeTrackAsync(quiet, -14.0, track.Id, CancellationToken.None);
        var b = await AudioNormalizerService.Instance.AnalyzeTrackAsync(faint, -14.0, 0, CancellationToken.None);

        // -23.0 dB RMS (peak -20) needs +9.0 dB; -43.0 dB would need +29 and is held at +12.
        Assert.InRange(a!.CurrentRmsDb, -23.1, -22.9);
        Assert.InRange(a.CurrentPeakDb, -20.1, -19.9);
        Assert.Equal(9.0, a.SuggestedGainDb);
        Assert.Equal(12.0, b!.SuggestedGainDb);

        Assert.True(await AudioNormalizerService.Instance.ApplyVirtualGainAsync(a));
        Assert.Equal(9.0, (await DatabaseService.Instance.GetTrackByPathAsync(quiet))!.GainDb);
        // The faint file was analysed with track id 0, and applying its virtual gain is refused.
        Assert.False(await AudioNormalizerService.Instance.ApplyVirtualGainAsync(b));
    }

    [Fact]
    public async Task Physical_levelling_rewrites_the_file_at_the_target_and_keeps_a_backup()
    {
        string path = TestAudio.WriteWav(Path.Combine(TestEnvironment.NewTempDir(), "baja.wav"), 3, amplitude: 0.1);
        // At a -16 dB target the 0.1 sine needs about +7 dB.
        var item = await AudioNormalizerService.Instance.AnalyzeTrackAsync(path, -16.0, 0, CancellationToken.None);

        // True asks for a backup; Status is shown as the failure message.
        Assert.True(await AudioNormalizerService.Instance.ApplyPhysicalGainOnDiskAsync(item!, true, CancellationToken.None), item!.Status);

        var after = await AudioNormalizerService.Instance.AnalyzeTrackAsync(path, -16.0, 0, CancellationToken.None);
        Assert.InRange(after!.CurrentRmsDb, -16.2, -15.8);
        // Re-analysing the levelled file finds it already on target, so no further gain is
        // suggested.
        Assert.Equal(0.0, after.SuggestedGainDb);
        // The backup still measures the original -23 dB, proving it was written before the
        // rewrite.
        Assert.InRange((await AudioNormalizerService.Instance.AnalyzeTrackAsync(path + ".bak", -16.0, 0, CancellationToken.None))!.CurrentRmsDb, -23.1, -22.9);
    }
}
