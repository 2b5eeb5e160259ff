/*
 * Builds a fixed-length array of waveform peak levels (0–255) for an audio file, and separately
 * finds where leading and trailing silence end. GetOrCreatePeaksAsync tries a per-file cache file
 * under local application data, then a database lookup by track id, then decodes the audio with
 * BASS on a worker thread. Peaks that come from the database or from decoding are written back to
 * the cache file. Cache names hash the path together with the last write time, so editing the
 * audio leads to a new cache entry. AutoDetectSilenceThresholds decodes the whole file on its own
 * and returns in/out points in milliseconds.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace alreTia.Services
{
    /// <summary>
    /// 音声ファイルから波形ピーク（0〜255）を生成・キャッシュするサービス
    /// </summary>
    public class WaveformPeakService
    {
        /// <summary>
        /// Shared by every lookup and write. It is created in the constructor if missing, and each
        /// later read or write swallows its own failure.
        /// </summary>
        private readonly string _cacheFolder;
        private readonly DatabaseService _db = DatabaseService.Instance;

        public static WaveformPeakService Instance => _instance.Value;
        /// <summary>
        /// Lazy's default thread-safe mode runs the private constructor at most once, even with
        /// concurrent first access.
        /// </summary>
        private static readonly Lazy<WaveformPeakService> _instance = new(() => new WaveformPeakService());

        private WaveformPeakService()
        {
            _cacheFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "alreTia",
                "peaks_cache");

            if (!System.IO.Directory.Exists(_cacheFolder))
            {
                try { System.IO.Directory.CreateDirectory(_cacheFolder); } catch { }
            }
        }

        /// <summary>
        /// ファイルパスとハッシュからキャッシュファイル名を生成
        /// </summary>
        private string GetCacheFilePath(string filePath)
        {
            try
            {
                // A missing file contributes 0 ticks. Any change to the last write time changes
                // the hash and therefore the cache file name.
                long lastWrite = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath).Ticks : 0;
                var hashSource = $"{filePath}_{lastWrite}";
                using var md5 = System.Security.Cryptography.MD5.Create();
                var hashBytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(hashSource));
                // MD5 gives 16 bytes, so the name is 32 lowercase hex characters followed by
                // ".peaks".
                var fileName = Convert.ToHexString(hashBytes).ToLowerInvariant() + ".peaks";
                return System.IO.Path.Combine(_cacheFolder, fileName);
            }
            catch
            {
                // Every path whose hashing throws maps to this one shared file name.
                return System.IO.Path.Combine(_cacheFolder, "default.peaks");
            }
        }

        /// <summary>
        /// ピークデータを取得（キャッシュがあれば即時返却、なければ生成してキャッシュ）
        /// </summary>
        public async Task<byte[]> GetOrCreatePeaksAsync(string filePath, long trackId = 0, int targetPeakCount = 1500, CancellationToken ct = default)
        {
            // Callers get an empty array, not null, for a blank or missing path.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return Array.Empty<byte>();

            string cacheFile = GetCacheFilePath(filePath);

            // 1. ローカルファイルキャッシュを確認
            if (File.Exists(cacheFile))
            {
                try
                {
                    var cached = await File.ReadAllBytesAsync(cacheFile, ct);
                    if (cached.Length > 0)
                    {
                        // Counts only the run of zero bytes at the end, stopping at the first
                        // non-zero byte.
                        int zeroCount = 0;
                        for (int i = cached.Length - 1; i >= 0; i--)
                        {
                            if (cached[i] == 0) zeroCount++;
                            else break;
                        }

                        // With 1500 bytes the limit is 225: 224 trailing zeros is accepted, but
                        // 225 falls through to the database and then to regeneration, which
                        // overwrites the file. An all-zero file is never returned from here.
                        if (zeroCount < cached.Length * 0.15) // 末尾の無音が15%未満であれば正規のキャッシュとみなす
                        {
                            return cached;
                        }
                    }
                }
                catch { }
            }

            // 2. データベースキャッシュを確認
            if (trackId > 0)
            {
                try
                {
                    // Only reached when trackId is positive. A non-empty result is copied into the
                    // cache file so the next call is served from step 1; this result is not put
                    // through the trailing-zero check.
                    byte[] dbPeaks = await _db.GetWaveformPeaksAsync(trackId, filePath);
                    if (dbPeaks != null && dbPeaks.Length > 0)
                    {
                        try { await File.WriteAllBytesAsync(cacheFile, dbPeaks, ct); } catch { }
                        return dbPeaks;
                    }
                }
                catch { }
            }

            // 3. 生成
            return await Task.Run(() => GeneratePeaksFromAudio(filePath, cacheFile, targetPeakCount, ct), ct);
        }

        /// <summary>
        /// BASS を使用して実際に音声データをデコードし、ピークを抽出する
        /// </summary>
        private byte[] GeneratePeaksFromAudio(string filePath, string cacheFile, int targetPeakCount, CancellationToken ct)
        {
            // 1. 音声ファイルのストリーム確保（float形式で読み込み）
            int stream = ManagedBass.Bass.CreateStream(filePath, 0, 0, ManagedBass.BassFlags.Decode | ManagedBass.BassFlags.Prescan | ManagedBass.BassFlags.Float);
            // If the stream cannot be opened as float, it is reopened without the Float flag and
            // its samples are read as 16-bit. Stream creation failing both times returns an empty
            // array, which is not cached.
            bool int16 = stream == 0;
            // int16 records that the stream was reopened without the Float flag, which switches
            // the sample size and decoding used below.
            if (stream == 0)
            {
                // float指定なしで再試行
                stream = ManagedBass.Bass.CreateStream(filePath, 0, 0, ManagedBass.BassFlags.Decode | ManagedBass.BassFlags.Prescan);
                if (stream == 0) return Array.Empty<byte>();
            }

            try
            {
                long totalBytes = ManagedBass.Bass.ChannelGetLength(stream, ManagedBass.PositionFlags.Bytes);
                if (totalBytes <= 0)
                {
                    // BASSからの長さ取得に失敗した場合、ファイルサイズをヒントにする
                    var fileInfo = new FileInfo(filePath);
                    // When BASS reports no length, the file size doubled is used as a rough byte
                    // count. It only affects the chunk size.
                    totalBytes = fileInfo.Length * 2; // 大まかな目安
                }

                // スキャンの目安となるチャンクを計算
                int desiredPoints = Math.Clamp(targetPeakCount, 300, 3000);
                // Examples: 1500 stays 1500, 100 becomes 300, 5000 becomes 3000. On every path
                // past stream creation except cancellation, the array returned has exactly this
                // length.
                var peaks = new byte[desiredPoints];

                const int bufferSize = 16384; // 16K サンプルのバッファ
                var buffer = new float[bufferSize];
                // Both views share the same memory. In 16-bit mode BASS fills the buffer with
                // shorts, so 16384 floats hold 32768 shorts.
                var pcm = System.Runtime.InteropServices.MemoryMarshal.Cast<float, short>(buffer.AsSpan());

                // 1ポイントあたりのサンプル数を算出
                long totalSamples = Math.Max(desiredPoints * 10L, totalBytes / (int16 ? sizeof(short) : sizeof(float)));
                // Never below 1. When totalSamples is small, the floor of desiredPoints * 10
                // keeps each chunk at least 10 samples.
                long chunkSize = Math.Max(1, totalSamples / desiredPoints);

                // Chunk size example: a float stream of 48,000,000 bytes is 12,000,000 values.
                // With 1500 points that gives 8000 values per point, counting every channel's
                // value separately.
                long currentChunkSamples = 0;
                float chunkMax = 0;
                int pointIndex = 0;

                while (pointIndex < desiredPoints)
                {
                    if (ct.IsCancellationRequested) return Array.Empty<byte>();

                    // Each call asks for 65,536 bytes, whatever the sample format.
                    int readBytes = ManagedBass.Bass.ChannelGetData(stream, buffer, bufferSize * sizeof(float));
                    if (readBytes <= 0) break; // ストリーム終了

                    // In 16-bit mode this is readBytes / 2, so each short is read once through
                    // pcm.
                    int floats = readBytes / (int16 ? sizeof(short) : sizeof(float));
                    for (int i = 0; i < floats; i++)
                    {
                        // Shorts are divided by 32768 to scale them into −1..1 before taking the
                        // absolute value.
                        float level = Math.Abs(int16 ? pcm[i] / 32768f : buffer[i]);
                        if (level > chunkMax) chunkMax = level;

                        currentChunkSamples++;
                        // On a full chunk its maximum times 255 is truncated, so 0.5 becomes 127.
                        // Float levels above 1.0 clamp to 255.
                        if (currentChunkSamples >= chunkSize)
                        {
                            // ポイント確定
                            peaks[pointIndex++] = (byte)Math.Clamp((int)(chunkMax * 255f), 0, 255);

                            chunkMax = 0;
                            currentChunkSamples = 0;

                            // Exits the inner loop. The outer loop condition then ends reading
                            // too.
                            if (pointIndex >= desiredPoints) break;
                        }
                    }
                }

                // 中間の未確定チャンクと末尾をリサンプリング
                if (pointIndex > 30 && pointIndex < desiredPoints)
                {
                    // 最後まで読みきれなかった分（末尾が切れた分）を、現在取得できた数に再マッピングして補間する
                    var resampled = new byte[desiredPoints];
                    // Stretches the pointIndex finished points across all slots. Example: with
                    // 1000 points and 1500 slots, r = 750 gives pos ≈ 499.83, mixing point 499 at
                    // 17% with point 500 at 83%. An unfinished chunk's maximum is not included.
                    for (int r = 0; r < desiredPoints; r++)
                    {
                        double pos = ((double)r / (desiredPoints - 1)) * (pointIndex - 1);
                        int p1 = (int)Math.Floor(pos);
                        // Capped so the last slot (pos = pointIndex − 1) does not read past the
                        // finished points.
                        int p2 = Math.Min(pointIndex - 1, p1 + 1);
                        double fraction = pos - p1;
                        resampled[r] = (byte)Math.Clamp((int)(peaks[p1] * (1.0 - fraction) + peaks[p2] * fraction), 0, 255);
                    }
                    peaks = resampled;
                }
                else if (pointIndex < desiredPoints)
                {
                    // 読み込みが早期終了した場合の処理
                    while (pointIndex < desiredPoints)
                    {
                        // With 30 or fewer finished points, the first free slot gets the
                        // unfinished chunk's maximum. Because chunkMax is reset, every remaining
                        // slot is 0.
                        peaks[pointIndex++] = (byte)Math.Clamp((int)(chunkMax * 255f), 0, 255);
                        chunkMax = 0;
                    }
                }

                // 2. キャッシュへ保存
                try
                {
                    // Cancellation returns earlier, so an empty result is never written here.
                    File.WriteAllBytes(cacheFile, peaks);
                }
                catch { }

                return peaks;
            }
            finally
            {
                // Runs on every exit after the stream was created, including cancellation and the
                // early returns.
                ManagedBass.Bass.StreamFree(stream);
            }
        }

        /// <summary>
        /// BASSを使用して、先頭・末尾の無音を高速検出し、自動トリムポイントを算出
        /// </summary>
        public (double inMs, double outMs, double durationMs) AutoDetectSilenceThresholds(string filePath, double thresholdDb = -48.0)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return (0, 0, 0);

            // float形式のデコードストリーム起動
            int stream = ManagedBass.Bass.CreateStream(filePath, 0, 0, ManagedBass.BassFlags.Decode | ManagedBass.BassFlags.Float);
            // There is no 16-bit retry here, so a stream that cannot open as float yields all
            // zeros.
            if (stream == 0)
            {
                return (0, 0, 0);
            }

            try
            {
                long totalBytes = ManagedBass.Bass.ChannelGetLength(stream, ManagedBass.PositionFlags.Bytes);
                double totalSec = ManagedBass.Bass.ChannelBytes2Seconds(stream, totalBytes);
                double durMs = Math.Max(0, totalSec * 1000.0);

                if (durMs <= 0) return (0, 0, 0);

                var info = ManagedBass.Bass.ChannelGetInfo(stream);
                // Clamped to at least 1 so that the divisions below cannot divide by zero.
                int channels = Math.Max(1, info.Channels);
                int sampleRate = Math.Max(1, info.Frequency);

                // Converts decibels to linear amplitude: −48 dB gives 10^(−2.4) ≈ 0.00398.
                float thresholdLinear = (float)Math.Pow(10.0, thresholdDb / 20.0);

                const int chunkSize = 8192;
                var buffer = new float[chunkSize];

                // Counts interleaved values across all channels, which is why positions are later
                // divided by channels. Example: stereo at 44100 Hz with firstAbovePos 88200 gives
                // 88200 / 2 / 44100 = 1 s = 1000 ms.
                long currentSample = 0;
                long firstAbovePos = -1;
                long lastAbovePos = -1;

                while (true)
                {
                    int read = ManagedBass.Bass.ChannelGetData(stream, buffer, chunkSize * sizeof(float));
                    if (read <= 0) break;

                    int floats = read / sizeof(float);
                    for (int i = 0; i < floats; i++)
                    {
                        float level = Math.Abs(buffer[i]);
                        if (level >= thresholdLinear)
                        {
                            if (firstAbovePos < 0) firstAbovePos = currentSample;
                            lastAbovePos = currentSample;
                        }
                        currentSample++;
                    }
                }

                double inMs = 0;
                // A first loud value at position 0, or none at all, leaves the in point at 0.
                if (firstAbovePos > 0)
                {
                    inMs = ((double)firstAbovePos / channels / sampleRate) * 1000.0;
                }

                double outMs = durMs;
                // If nothing reaches the threshold, the out point stays at the full duration.
                if (lastAbovePos > 0)
                {
                    // テイルを少し残して接続音を軽減
                    outMs = ((double)lastAbovePos / channels / sampleRate) * 1000.0;
                    // Example: durMs 180000 and last loud value at 179950 ms gives 180070, which
                    // is capped to 180000.
                    outMs = Math.Min(durMs, outMs + 120.0);
                }

                // In and out points are rounded to whole milliseconds, while the duration is
                // returned unrounded.
                return (Math.Round(inMs, 0), Math.Round(outMs, 0), durMs);
            }
            finally
            {
                ManagedBass.Bass.StreamFree(stream);
            }
        }
    }
}
