namespace alreTia.Tests;

/// <summary>
/// Writes 16-bit PCM WAV files for the tests: a tone between optional leading and trailing silence,
/// or any signal of time.
/// </summary>
public static class TestAudio
{
    public static string WriteWav(string path, double toneSeconds, double frequency = 440, double amplitude = 0.5,
        double leadSilenceSeconds = 0, double tailSilenceSeconds = 0) =>
        Write(path, leadSilenceSeconds + toneSeconds + tailSilenceSeconds,
            t => t >= leadSilenceSeconds && t < leadSilenceSeconds + toneSeconds ? amplitude * Math.Sin(2 * Math.PI * frequency * (t - leadSilenceSeconds)) : 0,
            44100, 2);

    /// <summary>
    /// The signal (of time in seconds, -1 to 1) on every channel.
    /// </summary>
    public static string Write(string path, double seconds, Func<double, double> signal, int rate = 22050, int channels = 1)
    {
        int frames = (int)Math.Round(seconds * rate);
        using var w = new BinaryWriter(File.Create(path));
        int dataBytes = frames * channels * 2;
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes);
        for (int i = 0; i < frames; i++)
        {
            short v = (short)(signal((double)i / rate) * short.MaxValue);
            for (int c = 0; c < channels; c++) w.Write(v);
        }
        return path;
    }
}
