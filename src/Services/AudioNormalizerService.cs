using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManagedBass;

namespace alreTia.Services
{
    /// <summary>
    /// Nivelador de volumen: mide el volumen integrado (RMS con compuerta de -70 dB en bloques de
    /// 400 ms) y el pico de cada pista, y aplica la ganancia sugerida en la base de datos (virtual)
    /// o en el archivo con FFmpeg (físico, limitador de pico a -0.5 dBFS).
    /// </summary>
    public class AudioNormalizerService
    {
        private static readonly Lazy<AudioNormalizerService> _instance = new Lazy<AudioNormalizerService>(() => new AudioNormalizerService());
        public static AudioNormalizerService Instance => _instance.Value;

        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly object _previewLock = new object();
        private int _previewStream;

        private AudioNormalizerService() { }

        public async Task<NormalizerTrackItem?> AnalyzeTrackAsync(string filePath, double targetLoudnessDb, long dbTrackId, CancellationToken ct)
        {
            var decoded = await Task.Run(() => AutoCueService.DecodeFrames(filePath, ct));
            if (decoded == null) return null;
            var frames = decoded.Value.Frames;

            const int blockFrames = 400 / AutoCueService.FrameMs;
            var blocks = frames.Chunk(blockFrames).Select(b => b.Average(f => (double)f.MeanSquare)).Where(ms => ms >= 1e-7).ToList();
            double rmsDb = blocks.Count > 0 ? 10 * Math.Log10(blocks.Average()) : -100;
            float peak = frames.Count > 0 ? frames.Max(f => f.Peak) : 0;
            double peakDb = peak > 0 ? Math.Max(-100, 20 * Math.Log10(peak)) : -100;

            // Same rule as the window applies when the target changes.
            double gain = 0;
            if (rmsDb > -85)
            {
                gain = targetLoudnessDb - rmsDb;
                if (peakDb + gain > -0.5) gain = -0.5 - peakDb;
                gain = Math.Round(Math.Clamp(gain, -12.0, 12.0), 1);
            }

            var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
            return new NormalizerTrackItem
            {
                DbId = dbTrackId,
                FilePath = filePath,
                Title = string.IsNullOrWhiteSpace(meta.Title) ? Path.GetFileNameWithoutExtension(filePath)
                    : string.IsNullOrWhiteSpace(meta.Artist) ? meta.Title : $"{meta.Artist} - {meta.Title}",
                CurrentRmsDb = rmsDb,
                CurrentPeakDb = peakDb,
                TargetLoudnessDb = targetLoudnessDb,
                SuggestedGainDb = gain
            };
        }

        /// <summary>
        /// Stores the gain on the track's library row, where playback applies it; false when the
        /// file is not in the library.
        /// </summary>
        public async Task<bool> ApplyVirtualGainAsync(NormalizerTrackItem item)
        {
            bool ok = await _db.UpdateTrackGainAsync(item.DbId, item.FilePath, item.SuggestedGainDb);
            item.Status = ok ? "Ganancia virtual guardada" : "No está en la biblioteca";
            return ok;
        }

        /// <summary>
        /// Rewrites the file with the gain applied and a -0.5 dBFS peak limiter, keeping tags and
        /// cover; the optional backup is the original file with ".bak" appended. The stored virtual
        /// gain is cleared so playback does not apply it twice.
        /// </summary>
        public async Task<bool> ApplyPhysicalGainOnDiskAsync(NormalizerTrackItem item, bool createBackup, CancellationToken ct)
        {
            string ffmpeg = GetFfmpegPath();
            if (ffmpeg.Length == 0 || !File.Exists(item.FilePath))
            {
                item.Status = "Error: FFmpeg o archivo no disponible";
                return false;
            }

            string ext = Path.GetExtension(item.FilePath);
            string temp = Path.Combine(Path.GetDirectoryName(item.FilePath) ?? "", Path.GetFileNameWithoutExtension(item.FilePath) + ".nivelando" + ext);
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            foreach (string arg in new[] { "-y", "-v", "error", "-i", item.FilePath, "-map", "0", "-map_metadata", "0", "-c:v", "copy",
                "-af", string.Create(CultureInfo.InvariantCulture, $"volume={item.SuggestedGainDb:F1}dB,alimiter=limit={Math.Pow(10, -0.5 / 20):F4}:level=0:latency=1") })
                psi.ArgumentList.Add(arg);
            int bitrate = 0;
            try { using var tags = TagLib.File.Create(item.FilePath); bitrate = tags.Properties.AudioBitrate; } catch { }
            if (bitrate > 0 && !ext.Equals(".wav", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".flac", StringComparison.OrdinalIgnoreCase))
            {
                psi.ArgumentList.Add("-b:a");
                psi.ArgumentList.Add(bitrate + "k");
            }
            psi.ArgumentList.Add(temp);

            try
            {
                using var process = Process.Start(psi)!;
                var errors = process.StandardError.ReadToEndAsync(ct);
                try
                {
                    await process.WaitForExitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    try { process.Kill(); process.WaitForExit(); } catch { }
                    File.Delete(temp);
                    item.Status = "Cancelado";
                    return false;
                }
                if (process.ExitCode != 0 || !File.Exists(temp))
                {
                    File.Delete(temp);
                    item.Status = "Error FFmpeg: " + (await errors).Trim();
                    return false;
                }

                if (createBackup) File.Copy(item.FilePath, item.FilePath + ".bak", true);
                File.Move(temp, item.FilePath, true);
                await _db.UpdateTrackGainAsync(item.DbId, item.FilePath, 0);
                item.Status = "Nivelada en disco";
                return true;
            }
            catch (Exception ex)
            {
                try { File.Delete(temp); } catch { }
                item.Status = "Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// FFmpeg next to the application, else on the PATH; empty when there is none.
        /// </summary>
        public string GetFfmpegPath() => TrackFingerprintService.FindExecutable("ffmpeg");

        /// <summary>
        /// Plays the file with the gain applied, on the output device, like the audition.
        /// </summary>
        public void PlayPreview(string filePath, double gainDb)
        {
            StopPreview();
            lock (_previewLock)
            {
                _previewStream = Bass.CreateStream(filePath, 0, 0, BassFlags.AutoFree | BassFlags.Float);
                if (_previewStream == 0) return;
                Bass.ChannelSetAttribute(_previewStream, ChannelAttribute.Volume, (float)Math.Clamp(Math.Pow(10, gainDb / 20.0), 0.1, 2.0));
                Bass.ChannelPlay(_previewStream);
            }
        }

        public bool IsPreviewPlaying()
        {
            lock (_previewLock)
            {
                return _previewStream != 0 && Bass.ChannelIsActive(_previewStream) == PlaybackState.Playing;
            }
        }

        public void StopPreview()
        {
            lock (_previewLock)
            {
                if (_previewStream == 0) return;
                Bass.ChannelStop(_previewStream);
                Bass.StreamFree(_previewStream);
                _previewStream = 0;
            }
        }
    }
}
