namespace alreTia.Tests;

/// <summary>
/// Writes 16-bit PCM WAV files for the tests: a tone between optional leading and trailing silence.
/// </summary>
public static class TestAudio
{
    public static string WriteWav(string path, double toneSeconds, double frequency = 440, double amplitude = 0.5,
        double leadSilenceSeconds = 0, double tailSilenceSeconds = 0, int sampleRate = 44100, int channels = 2)
    {
        int lead = (int)(leadSilenceSeconds * sampleRate), tone = (int)(toneSeconds * sampleRate), tail = (int)(tailSilenceSeconds * sampleRate);
        int frames = lead + tone + tail;
        using var w = new BinaryWriter(File.Create(path));
        int dataBytes = frames * channels * 2;
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(sampleRate);
        w.Write(sampleRate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes);
        for (int i = 0; i < frames; i++)
        {
            double v = i >= lead && i < lead + tone ? amplitude * Math.Sin(2 * Math.PI * frequency * (i - lead) / sampleRate) : 0;
            for (int c = 0; c < channels; c++) w.Write((short)(v * short.MaxValue));
        }
        return path;
    }
}
