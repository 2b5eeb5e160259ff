using System.Diagnostics;
using System.Net;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class WaveformPeakServiceTests
{
    /// <summary>1 s of silence, 2 s of a 440 Hz tone at half scale, then silence.</summary>
    private static string WriteTone(string name, double tailSeconds)
    {
        string wav = TestAudio.WriteWav(Path.Combine(TestEnvironment.NewTempDir(), name + ".wav"), 2.0, amplitude: 0.5,
            leadSilenceSeconds: 1.0, tailSilenceSeconds: tailSeconds);
        return wav;
    }

    private static string ToMp3(string wav)
    {
        string mp3 = Path.ChangeExtension(wav, ".mp3");
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -i \"{wav}\" -c:a libmp3lame -b:a 128k \"{mp3}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return mp3;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PeaksFollowTheSilenceAndTheTone(bool mp3)
    {
        string file = WriteTone("peaks", 1.0);
        if (mp3) file = ToMp3(file);

        byte[] peaks = await WaveformPeakService.Instance.GetOrCreatePeaksAsync(file);

        // 1500 points over 4 s: the tone covers points 375..1125 and peaks at 0.5 × 255.
        Assert.Equal(1500, peaks.Length);
        Assert.All(peaks[..360], p => Assert.True(p <= 2, $"lead {p}"));
        Assert.All(peaks[390..1110], p => Assert.InRange(p, 120, 135));
        Assert.All(peaks[1140..], p => Assert.True(p <= 2, $"tail {p}"));
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 30)]
    public void SilenceThresholdsAreFoundWhereTheFileHasThem(bool mp3, double toleranceMs)
    {
        string file = WriteTone("trim", 1.5);
        if (mp3) file = ToMp3(file);

        var (inMs, outMs, durationMs) = WaveformPeakService.Instance.AutoDetectSilenceThresholds(file);

        // The out point is the last sound plus 120 ms of tail.
        Assert.InRange(inMs, 1000 - toleranceMs, 1000 + toleranceMs);
        Assert.InRange(outMs, 3120 - toleranceMs, 3120 + toleranceMs);
        Assert.InRange(durationMs, 4500 - toleranceMs, 4500 + toleranceMs);
    }
}

/// <summary>
/// One processor and one free trial per process, as in the program: a trial counted down to zero
/// stays spent, so the chain tests, which need it running, go first (in the order written). The
/// engine's decks play through the same processor, so these run in turn with the playout tests.
/// </summary>
[Collection("Playout")]
[TestCaseOrderer("alreTia.Tests.DeclarationOrderer", "alreTia.Tests")]
public class DspMasterProcessorTests
{
    private const int Rate = 44100;

    /// <summary>Interleaved stereo: the sum of the given tones (Hz, amplitude) on both channels.</summary>
    private static float[] Tones(double seconds, params (double Hz, double Amp)[] tones)
    {
        var s = new float[(int)(seconds * Rate) * 2];
        for (int i = 0; i < s.Length / 2; i++)
        {
            double v = tones.Sum(t => t.Amp * Math.Sin(2 * Math.PI * t.Hz * i / Rate));
            s[2 * i] = s[2 * i + 1] = (float)v;
        }
        return s;
    }

    /// <summary>Processes in 10 ms blocks, as the engine's DSP tap hands them over.</summary>
    private static float[] Process(float[] input)
    {
        var output = (float[])input.Clone();
        for (int i = 0; i < output.Length; i += 882)
            DspMasterProcessor.Instance.ProcessInterleavedStereo(output, i, Math.Min(882, output.Length - i));
        return output;
    }

    /// <summary>Level (dB) of one frequency in the left channel of the last half second (Goertzel).</summary>
    private static double LevelDb(float[] s, double hz)
    {
        int frames = Rate / 2, start = s.Length / 2 - frames;
        double coeff = 2 * Math.Cos(2 * Math.PI * hz / Rate), q1 = 0, q2 = 0;
        for (int i = 0; i < frames; i++)
        {
            double q0 = coeff * q1 - q2 + s[2 * (start + i)];
            q2 = q1;
            q1 = q0;
        }
        return 10 * Math.Log10(q1 * q1 + q2 * q2 - coeff * q1 * q2);
    }

    [Fact]
    public void ChainRunsInTheTrialAndABandGainChangesThatBandOnly()
    {
        var dsp = DspMasterProcessor.Instance;
        dsp.SetEnabled(true);
        Assert.True(dsp.IsEnabled);
        Assert.True(dsp.IsTrialRunning);

        // Two quiet tones (-40 dBFS), under the compressor thresholds. The AGC moves both alike, so
        // the 2200 Hz tone is measured against the 280 Hz one.
        var input = Tones(2.0, (280, 0.01), (2200, 0.01));
        dsp.SetBandGain(4, 0f);
        var flat = Process(input);
        dsp.SetBandGain(4, 12f);
        var boosted = Process(input);

        double flatBalance = LevelDb(flat, 2200) - LevelDb(flat, 280);
        double boostedBalance = LevelDb(boosted, 2200) - LevelDb(boosted, 280);
        Assert.InRange(boostedBalance - flatBalance, 10, 13);
    }

    [Fact]
    public void LimiterHoldsTheCeilingAndReportsItsGainReduction()
    {
        var dsp = DspMasterProcessor.Instance;
        dsp.SetEnabled(true);
        float reported = 0;
        Action<float> onReduction = db => reported = MathF.Max(reported, db);
        dsp.OnGainReductionUpdated += onReduction;

        var output = Process(Tones(1.0, (100, 0.7), (3000, 0.6)));
        dsp.OnGainReductionUpdated -= onReduction;

        // Switching on fades the processing in over 50 ms; from then on nothing passes the ceiling.
        float ceiling = MathF.Pow(10f, dsp.CeilingDb / 20f);
        Assert.All(output[(Rate / 10 * 2)..], v => Assert.True(MathF.Abs(v) <= ceiling + 1e-6f, $"{v} over {ceiling}"));
        Assert.True(reported > 1f, $"reported {reported} dB");
    }

    [Fact]
    public async Task FreeTrialCountsDownWhileEnabledAndAtZeroSwitchesTheDspOffForGood()
    {
        var dsp = DspMasterProcessor.Instance;
        Assert.False(LicenseService.Instance.IsPro);
        var ticks = new List<int>();
        var expired = new TaskCompletionSource();
        Action<TimeSpan> onTick = t => { lock (ticks) ticks.Add((int)t.TotalSeconds); };
        Action onExpired = () => expired.TrySetResult();
        try
        {
            dsp.SetEnabled(false);
            AppStationSettings.SetDspTrialRemainingSeconds(2);
            dsp.OnTrialTick += onTick;
            dsp.OnTrialExpired += onExpired;
            dsp.SetEnabled(true);
            Assert.True(dsp.IsTrialRunning);

            await expired.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { 2, 1, 0 }, ticks);
            Assert.False(dsp.IsEnabled);
            Assert.False(dsp.IsTrialRunning);
            Assert.False(AppStationSettings.GetDspMasterEnabled());
            Assert.Equal(0, AppStationSettings.GetDspTrialRemainingSeconds());

            // A balance written back into the settings file does not revive the spent trial.
            AppStationSettings.SetDspTrialRemainingSeconds(1000);
            dsp.SetEnabled(true);
            Assert.False(dsp.IsEnabled);
        }
        finally
        {
            dsp.OnTrialTick -= onTick;
            dsp.OnTrialExpired -= onExpired;
        }
    }

    [Fact]
    public void DisabledOrExpiredTrialLeavesTheAudioUnchanged()
    {
        var dsp = DspMasterProcessor.Instance;
        var input = Tones(0.5, (440, 0.9));
        bool expired = false;
        Action onExpired = () => expired = true;
        dsp.OnTrialExpired += onExpired;
        try
        {
            // A spent trial: switching on is refused.
            dsp.SetEnabled(false);
            AppStationSettings.SetDspTrialRemainingSeconds(0);
            dsp.SetEnabled(true);
            Assert.False(dsp.IsEnabled);
            Assert.True(expired);

            // The first buffer after switching off fades the processing out; the audio after it is untouched.
            Process(Tones(0.1, (440, 0.9)));
            Assert.Equal(input, Process(input));
        }
        finally
        {
            dsp.OnTrialExpired -= onExpired;
        }
    }
}

/// <summary>
/// The engine's decks, meters and guest lane, called directly. They share the decks with the
/// playout, so they run in its collection with the playout stopped.
/// </summary>
[Collection("Playout")]
public class BassAudioEngineTests : PlayoutTestBase
{
    private readonly BassAudioEngine _engine = BassAudioEngine.Instance;

    /// <summary>Serves the file as a station on loopback at /radio: the first connections it is told
    /// to refuse get 503, and every answer waits the given time.</summary>
    private static HttpListener Station(string file, int refusals = 0, int answerAfterMs = 0)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{TestEnvironment.FreePort()}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            for (int n = 0; ; n++)
            {
                var ctx = await listener.GetContextAsync();
                await Task.Delay(answerAfterMs);
                if (n < refusals) ctx.Response.StatusCode = 503;
                else await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static string Url(HttpListener station) => station.Prefixes.First() + "radio";

    [Fact]
    public async Task TheMeterShowsAFullScalePeakAsFullLevel()
    {
        // A tone clipped at full scale: its negative peaks reach -32768.
        string loud = TestAudio.Write(Path.Combine(_dir, "saturada.wav"), 2, t => Math.Clamp(2 * Math.Sin(2 * Math.PI * 440 * t), -32768.0 / short.MaxValue, 1.0), 44100, 2);
        float highest = 0;
        Action<float, float> onLevels = (left, right) => highest = Math.Max(highest, Math.Max(left, right));
        _engine.OnMasterVuLevels += onLevels;
        try
        {
            Assert.True(_engine.LoadAndPlayDeck(ActiveDeck.DeckA, new TrackItem { FilePath = loud }));
            await Until(() => highest >= 1f, 1500);
        }
        finally
        {
            _engine.OnMasterVuLevels -= onLevels;
            _engine.Stop();
        }
    }

    [Fact]
    public async Task AGuestAtFullScaleReadsAsFullLevel()
    {
        // 200 ms of the lowest 16-bit sample, more than the lane buffers before it plays.
        var pcm = new byte[35280];
        for (int i = 1; i < pcm.Length; i += 2) pcm[i] = 0x80;
        try
        {
            Assert.True(_engine.FeedWebRtcAudioData(pcm, pcm.Length));
            await Until(() => _engine.IsWebRtcStreamPlaying());
            await Task.Delay(100);
            _engine.GetWebRtcVuLevels(out float left, out float right);
            Assert.Equal((1f, 1f), (left, right));
        }
        finally
        {
            _engine.StopWebRtcStream();
        }
    }

    [Fact]
    public async Task AStationOpenedWithoutFloatSamplesReachesTheStreamingMixAsItSounds()
    {
        // The station turns the first connection away, so the engine's last try opens it without
        // float samples. With the processor off, a half-scale tone goes out at half scale.
        using var station = Station(TestAudio.WriteWav(Path.Combine(_dir, "emisora.wav"), 3.0), refusals: 1);
        DspMasterProcessor.Instance.SetEnabled(false);
        int highest = 0;
        bool listening = false;
        Action<byte[], int> onChunk = (pcm, length) =>
        {
            if (!listening) return;
            for (int i = 0; i + 1 < length; i += 2) highest = Math.Max(highest, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
        };
        _engine.OnMasterPcmChunk += onChunk;
        try
        {
            Assert.True(_engine.LoadAndPlayDeck(ActiveDeck.DeckA, new TrackItem { FilePath = Url(station), IsInternetStream = true, ReadStreamMetadata = false }));
            await Task.Delay(500);
            listening = true;
            await Task.Delay(1000);
            Assert.InRange(highest, 15500, 17000);
        }
        finally
        {
            _engine.OnMasterPcmChunk -= onChunk;
            _engine.Stop();
        }
    }

    [Fact]
    public async Task OpeningASlowStationDoesNotHoldUpTheOtherEngineCalls()
    {
        using var station = Station(TestAudio.WriteWav(Path.Combine(_dir, "lenta.wav"), 1.0), answerAfterMs: 2000);
        var track = new TrackItem { FilePath = Url(station), IsInternetStream = true, ReadStreamMetadata = false };
        try
        {
            var load = Task.Run(() => _engine.LoadAndPlayDeck(ActiveDeck.DeckA, track));
            await Task.Delay(300);
            var clock = Stopwatch.StartNew();
            _engine.IsFilePlaying(track.FilePath);
            Assert.InRange(clock.ElapsedMilliseconds, 0, 500);
            Assert.True(await load);
        }
        finally
        {
            _engine.Stop();
        }
    }

    [Fact]
    public async Task AStationPlayingPastItsKnownDurationIsReportedFinishedOnce()
    {
        using var station = Station(TestAudio.WriteWav(Path.Combine(_dir, "programa.wav"), 3.0));
        var track = new TrackItem { FilePath = Url(station), IsInternetStream = true, ReadStreamMetadata = false, DurationMs = 300 };
        int finished = 0;
        Action<TrackItem> onFinished = t => { if (t == track) Interlocked.Increment(ref finished); };
        _engine.OnTrackFinished += onFinished;
        try
        {
            Assert.True(_engine.LoadAndPlayDeck(ActiveDeck.DeckA, track));
            await Until(() => finished > 0);
            await Task.Delay(1000);
            Assert.Equal(1, finished);
        }
        finally
        {
            _engine.OnTrackFinished -= onFinished;
            _engine.Stop();
        }
    }
}
