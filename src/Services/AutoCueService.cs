/*
 * Computes cue points from the decoded signal rather than from tags. DecodeFrames runs on the
 * thread pool and turns the file into 10 ms AudioFrame values. AnalyzeTrackAsync then trims
 * silence with a dB threshold, places NEXT from the average level and, if asked, searches for the
 * voice onset with FindVoiceOnset. ToPeaks condenses the same frames into a fixed-size waveform.
 * The result carries the cue points, the peaks and a Spanish diagnostic text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using alreTia.Models;
using ManagedBass;

namespace alreTia.Services
{
    /// <summary>
    /// Result of one auto-cue analysis.
    /// </summary>
    public class AutoCueResult
    {
        public CuePoints CuePoints { get; set; } = new CuePoints();
        public double DurationMs { get; set; }
        public byte[] WaveformPeaks { get; set; } = Array.Empty<byte>();
        public string DiagnosticMessage { get; set; } = string.Empty;
        public bool VocalDetected { get; set; }
    }

    /// <summary>
    /// 10 ms of decoded audio: peak and mean square over all channels, and the mean square of the
    /// voice band (300-3400 Hz) of the mono mix.
    /// </summary>
    internal readonly record struct AudioFrame(float Peak, float MeanSquare, float VoiceMeanSquare);

    /// <summary>
    /// Auto-CUE Inteligente: puntos CUE IN, INTRO (entrada de voz), NEXT y CUE OUT a partir de la
    /// señal decodificada.
    /// </summary>
    public class AutoCueService
    {
        private static readonly Lazy<AutoCueService> _instance = new Lazy<AutoCueService>(() => new AutoCueService());
        public static AutoCueService Instance => _instance.Value;

        /// <summary>
        /// Every millisecond position produced here is a frame index times this value.
        /// </summary>
        internal const int FrameMs = 10;
        /// <summary>
        /// The waveform always has this many bytes, whatever the track length.
        /// </summary>
        private const int PeakCount = 1500;

        private AutoCueService() { }

        /// <summary>
        /// CUE IN and CUE OUT bound the audio above the silence threshold. NEXT is where the ending
        /// starts (the last 10 ms still within 10 dB of the track's average level), but at least
        /// nextLeadMs before CUE OUT. INTRO is the first point where the voice band carries most of
        /// the energy for half a second with the syllabic fluctuation of a voice. Null when the
        /// file cannot be decoded.
        /// </summary>
        public async Task<AutoCueResult?> AnalyzeTrackAsync(string filePath, double silenceThresholdDb, int nextLeadMs, bool detectVocals, CancellationToken ct)
        {
            var decoded = await Task.Run(() => DecodeFrames(filePath, ct));
            if (decoded == null) return null;
            var (frames, durationMs) = decoded.Value;

            // Converts decibels to a linear amplitude that is compared with each frame's peak
            // sample. For example, -40 dB gives 10^(-40/20) = 0.01.
            float threshold = (float)Math.Pow(10, silenceThresholdDb / 20.0);
            int first = frames.FindIndex(f => f.Peak >= threshold);
            int last = frames.FindLastIndex(f => f.Peak >= threshold);
            var result = new AutoCueResult { DurationMs = durationMs, WaveformPeaks = ToPeaks(frames) };
            // No frame reaches the threshold, so NEXT and CUE OUT are both put at the decoded end
            // of the file.
            if (first < 0)
            {
                result.CuePoints = new CuePoints { CueOutMs = durationMs, NextMs = durationMs };
                result.DiagnosticMessage = $"Sin señal por encima de {silenceThresholdDb:F0} dB.";
                return result;
            }

            // Example: first = 150 and last = 18000 give CUE IN 1500 ms and CUE OUT 180010 ms. CUE
            // OUT is capped at the duration because the final frame may be shorter than 10 ms.
            double cueIn = first * FrameMs, cueOut = Math.Min(durationMs, (last + 1) * FrameMs);
            // The average covers only the audible span, so leading and trailing silence do not
            // lower it.
            double averageMeanSquare = frames.Skip(first).Take(last - first + 1).Average(f => f.MeanSquare);
            // Searches backwards from last for the latest frame within a tenth of the average mean
            // square. At least one frame is at or above the average, so a match inside the span
            // always exists.
            int ending = frames.FindLastIndex(last, last - first + 1, f => f.MeanSquare >= averageMeanSquare * 0.1);
            // NEXT takes whichever is earlier: the end of that frame or nextLeadMs before CUE OUT.
            // It is then kept within CUE IN to CUE OUT. Example: ending 17500, CUE OUT 180010 ms
            // and a 5000 ms lead give min(175010, 175010).
            double next = Math.Clamp(Math.Min((ending + 1) * FrameMs, cueOut - nextLeadMs), cueIn, cueOut);

            // INTRO stays 0 when detection is off or finds nothing. VocalDetected tells these
            // cases apart from a real onset at 0.
            double intro = 0;
            if (detectVocals)
            {
                int onset = FindVoiceOnset(frames, first, last, threshold);
                if (onset >= 0)
                {
                    intro = onset * FrameMs;
                    result.VocalDetected = true;
                }
            }

            result.CuePoints = new CuePoints { CueInMs = cueIn, IntroMs = intro, NextMs = next, CueOutMs = cueOut };
            result.DiagnosticMessage = $"Silencio recortado a {silenceThresholdDb:F0} dB: entrada {cueIn / 1000:F2} s, salida {cueOut / 1000:F2} s. " +
                (result.VocalDetected ? $"Voz detectada a los {intro / 1000:F2} s." : detectVocals ? "Sin voz detectada." : "Detección de voz desactivada.");
            return result;
        }

        private static int FindVoiceOnset(List<AudioFrame> frames, int first, int last, float threshold)
        {
            // The half-second window is 50 frames.
            const int window = 500 / FrameMs;
            // A voiced frame is audible and has at least 60 % of its energy in the voice band.
            bool IsVoiced(AudioFrame f) => f.Peak >= threshold && f.VoiceMeanSquare >= 0.6f * f.MeanSquare;
            for (int i = first; i + window <= last + 1; i++)
            {
                if (!IsVoiced(frames[i])) continue;
                var span = frames.GetRange(i, window);
                // At least 40 of the 50 frames must be voiced.
                if (span.Count(IsVoiced) < window * 0.8) continue;
                var levels = span.Select(f => Math.Sqrt(f.VoiceMeanSquare)).ToList();
                double mean = levels.Average();
                // This is the spread of the voice-band RMS across the window. It must reach 20 %
                // of the mean, so a steady voice-band tone without rises and falls is not taken as
                // an onset.
                double deviation = Math.Sqrt(levels.Average(l => (l - mean) * (l - mean)));
                if (deviation >= 0.2 * mean) return i;
            }
            return -1;
        }

        private static byte[] ToPeaks(List<AudioFrame> frames)
        {
            var peaks = new byte[PeakCount];
            if (frames.Count == 0) return peaks;
            for (int p = 0; p < PeakCount; p++)
            {
                // Slice p covers frames from p*N/1500 up to (p+1)*N/1500, computed in long to
                // avoid overflow. When there are fewer frames than bytes, to is forced past from,
                // so frames repeat. For example, N = 750 fills two bytes per frame.
                int from = (int)((long)p * frames.Count / PeakCount);
                int to = Math.Max(from + 1, (int)((long)(p + 1) * frames.Count / PeakCount));
                // Clamping keeps the scaled peak within a byte even for samples above full scale.
                for (int i = from; i < to; i++) peaks[p] = Math.Max(peaks[p], (byte)Math.Clamp((int)(frames[i].Peak * 255f), 0, 255));
            }
            return peaks;
        }

        /// <summary>
        /// Decodes the whole file through BASS into 10 ms frames; null when it cannot be opened or
        /// the analysis is cancelled.
        /// </summary>
        internal static (List<AudioFrame> Frames, double DurationMs)? DecodeFrames(string filePath, CancellationToken ct)
        {
            if (!File.Exists(filePath)) return null;
            // A decode-only float stream is pulled with ChannelGetData and is never played.
            int stream = Bass.CreateStream(filePath, 0, 0, BassFlags.Decode | BassFlags.Float);
            if (stream == 0) return null;
            try
            {
                var info = Bass.ChannelGetInfo(stream);
                int channels = Math.Max(1, info.Channels), rate = Math.Max(1, info.Frequency);
                // These are the coefficients of a first-order RC high-pass at 300 Hz and a
                // first-order low-pass at 3400 Hz. Both are applied per sample to the mono mix.
                double dt = 1.0 / rate, rcHigh = 1 / (2 * Math.PI * 300), rcLow = 1 / (2 * Math.PI * 3400);
                double alpha = rcHigh / (rcHigh + dt), beta = dt / (rcLow + dt);

                var frames = new List<AudioFrame>();
                var buffer = new float[16384 * channels];
                // The filter state persists across buffers. The peak, sums and count accumulate
                // the current 10 ms frame.
                double high = 0, low = 0, previous = 0, sumSquares = 0, voiceSquares = 0;
                float peak = 0;
                int count = 0;
                long total = 0;
                int read;
                while ((read = Bass.ChannelGetData(stream, buffer, buffer.Length * sizeof(float))) > 0)
                {
                    // Cancellation is checked once per buffer and discards every frame decoded so
                    // far.
                    if (ct.IsCancellationRequested) return null;
                    int samples = read / sizeof(float);
                    for (int s = 0; s + channels <= samples; s += channels)
                    {
                        double mono = 0;
                        for (int c = 0; c < channels; c++)
                        {
                            float v = buffer[s + c];
                            peak = Math.Max(peak, Math.Abs(v));
                            sumSquares += v * v;
                            mono += v;
                        }
                        mono /= channels;
                        // High-pass step: y = alpha * (y_prev + x - x_prev).
                        high = alpha * (high + mono - previous);
                        previous = mono;
                        // A low-pass on the high-passed signal leaves the voice band.
                        low += beta * (high - low);
                        voiceSquares += low * low;
                        count++;
                        // A frame closes at each 10 ms boundary, derived from the running sample
                        // total so that rates not divisible by 100 stay aligned. Example: at 44100
                        // Hz the first frame closes at sample 441, because 441*1000 >= 1*10*44100.
                        if (++total * 1000 >= (frames.Count + 1L) * FrameMs * rate)
                        {
                            // The overall mean square is divided by samples times channels, while
                            // the voice value is per mono sample.
                            frames.Add(new AudioFrame(peak, (float)(sumSquares / (count * channels)), (float)(voiceSquares / count)));
                            peak = 0; sumSquares = 0; voiceSquares = 0; count = 0;
                        }
                    }
                }
                // The last partial frame is kept so that CUE OUT can reach the very end of the
                // file.
                if (count > 0)
                    frames.Add(new AudioFrame(peak, (float)(sumSquares / (count * channels)), (float)(voiceSquares / count)));
                // Duration comes from the count of decoded samples, not from tag data.
                return (frames, total * 1000.0 / rate);
            }
            finally
            {
                // The stream is freed on every exit path, including cancellation and exceptions.
                Bass.StreamFree(stream);
            }
        }
    }
}
