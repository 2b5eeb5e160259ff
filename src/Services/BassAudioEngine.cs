/*
 * Runs all of the station's audio through BASS as a process-wide lazy singleton: two decks for
 * on-air tracks and internet stations, plus effect, time-voice, audition, auxiliary and two WebRTC
 * push streams. Deck, effect, time-voice and aux streams get a master DSP that processes each
 * block in place through DspMasterProcessor and copies it into a per-stream sample buffer. A
 * background thread sums those buffers every 20 ms, limits the sum, converts it to 16-bit PCM,
 * raises OnMasterPcmChunk and fills a byte FIFO that the circuit reader drains. A 40 ms timer
 * polls the on-air deck, the WebRTC stream and the aux stream for VU and progress events. Ducking
 * sets a deck's volume from the master volume, the ducking fraction and the per-track gain.
 */
namespace alreTia.Services;

using ManagedBass;
using ManagedBass.DirectX8;
using ManagedBass.Fx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using alreTia.Models;

public class BassAudioEngine : IDisposable
{
    // Lazy singleton instance
    private static readonly Lazy<BassAudioEngine> _instance = new Lazy<BassAudioEngine>(() => new BassAudioEngine());
    /// <summary>
    /// Lazy&lt;T&gt; creates its value thread-safely by default, so the first access from any
    /// thread runs the private constructor exactly once. That constructor sets up the native search
    /// path, initializes BASS, and starts the mixer thread.
    /// </summary>
    public static BassAudioEngine Instance => _instance.Value;

    /// <summary>
    /// Adds a folder to the native DLL search path. EnsureNativeLibraries points it at the x64 or
    /// x86 subfolder of the application directory so the BASS libraries are loaded from there.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// timeBeginPeriod and timeEndPeriod raise and restore the system timer resolution. The
    /// constructor requests 1 ms so the mixer thread's Thread.Sleep calls wake close to its 20 ms
    /// schedule, and Dispose ends that request.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", SetLastError = true)]
    private static extern uint timeBeginPeriod(uint uMilliseconds);

    [System.Runtime.InteropServices.DllImport("winmm.dll", SetLastError = true)]
    private static extern uint timeEndPeriod(uint uMilliseconds);

    /// <summary>
    /// Most methods that create, replace or free stream handles, or change the deck tracks, hold
    /// this lock. Monitor locks are reentrant, so a method already holding it can call another that
    /// takes it again.
    /// </summary>
    private readonly object _audioLock = new object();

    /// <summary>
    /// Each stream field holds a BASS handle, where 0 means no stream; code checks for 0 before
    /// touching a handle.
    /// </summary>
    private int _streamDeckA = 0;
    private int _streamDeckB = 0;
    private int _streamEffects = 0;
    private int _streamTimeVoice = 0;
    private int _streamAudition = 0;
    private int _streamWebRtc = 0;
    private int _streamWebRtcCue = 0;
    /// <summary>
    /// Selects which WebRTC push stream is audible, OnAir or Cue. The meter timer also reads VU
    /// from the on-air WebRTC stream only while this is OnAir.
    /// </summary>
    private AudioRoutingMode _webRtcRoutingMode;
    private bool _echoCancellationEnabled = true;
    /// <summary>
    /// Scratch buffers reused by FeedWebRtcAudioData: the converted float samples, and the same
    /// samples as raw bytes for StreamPutData. They grow when a larger chunk arrives and never
    /// shrink.
    /// </summary>
    private float[]? _webRtcFloatBuffer;
    private byte[]? _webRtcFloatBytes;
    /// <summary>
    /// Set once a WebRTC stream has started playing after prebuffering, and cleared by the fade-out
    /// and stop methods.
    /// </summary>
    private bool _isWebRtcPlaying = false;
    private bool _isWebRtcCuePlaying = false;
    private int _streamAuxPlayer = 0;
    private float _auxPlayerVolume = 1.0f;
    /// <summary>
    /// Holds the aux end-sync delegate in a field so it stays referenced while BASS can still call
    /// it.
    /// </summary>
    private SyncProcedure? _auxPlayerSyncEnd;

    /// <summary>
    /// A deck's volume is _masterVolume × _duckingVolume × track gain. _duckingVolume is 1.0 when
    /// nothing ducks, and ApplyDucking lowers it to as little as 0.05.
    /// </summary>
    private float _masterVolume = 1.0f;
    private float _duckingVolume = 1.0f;

    /// <summary>
    /// The deck that counts as on air. Ducking, seeking, pausing and the meter timer act on it, and
    /// LoadAndPlayDeck sets it to the deck just loaded.
    /// </summary>
    private ActiveDeck _currentOnAirDeck = ActiveDeck.DeckA;
    private TrackItem? _trackDeckA;
    private TrackItem? _trackDeckB;

    private bool _isInitialized = false;
    private bool _isPlaying = false;

    /// <summary>
    /// Keeps every sync delegate handed to BASS, keyed by stream handle, so each managed delegate
    /// stays reachable while native code may call it. ReleasePinnedSyncs drops a stream's entries.
    /// </summary>
    private readonly Dictionary<int, List<SyncProcedure>> _pinnedSyncProcedures = new Dictionary<int, List<SyncProcedure>>();

    /// <summary>
    /// A single field for the metadata sync delegate; each new station stream's registration
    /// replaces it.
    /// </summary>
    private SyncProcedure? _streamMetaSync;

    private System.Timers.Timer? _meterTimer;
    /// <summary>
    /// Set after a 0/0 VU reading has been sent while idle, so idle ticks send zeros once instead
    /// of every 40 ms.
    /// </summary>
    private bool _idleVuZeroSent = false;
    /// <summary>
    /// Handle of the stream whose DurationMs end has already raised OnTrackFinished, so the meter
    /// timer raises it only once for that stream.
    /// </summary>
    private int _durationEndRaisedStream = 0;

    public event Action<ActiveDeck, double, double>? OnPlaybackProgress;
    public event Action<float, float>? OnMasterVuLevels;
    public event Action<TrackItem>? OnTrackFinished;
    /// <summary>
    /// Each master chunk is 20 ms of 16-bit stereo little-endian PCM, passed with its byte count.
    /// The mixer overwrites the same array on the next cycle, so a handler must copy any data it
    /// keeps.
    /// </summary>
    public event Action<byte[], int>? OnMasterPcmChunk;
    public event Action<TrackItem, string, string>? OnStreamMetadataChanged;

    /// <summary>
    /// A zero handle is ignored, so a stream that failed to open gets no list. The callback is
    /// recorded before BASS receives it, so it is already referenced when the first sync can fire.
    /// </summary>
    private void PinChannelSync(int handle, SyncFlags flags, long param, SyncProcedure callback)
    {
        if (handle == 0) return;
        lock (_pinnedSyncProcedures)
        {
            if (!_pinnedSyncProcedures.TryGetValue(handle, out var list))
            {
                list = new List<SyncProcedure>(2);
                _pinnedSyncProcedures[handle] = list;
            }
            list.Add(callback);
        }
        Bass.ChannelSetSync(handle, flags, param, callback);
    }

    /// <summary>
    /// Drops the stored delegates for a stream; the callers here call it right after freeing that
    /// stream.
    /// </summary>
    private void ReleasePinnedSyncs(int handle)
    {
        if (handle == 0) return;
        lock (_pinnedSyncProcedures)
        {
            _pinnedSyncProcedures.Remove(handle);
        }
    }

    public event Action? OnAuxPlayerTrackFinished;
    public event Action<double, double>? OnAuxPlayerProgress;
    public event Action<float, float>? OnAuxPlayerVuLevels;

    public bool IsPlaying => _isPlaying;

    public ActiveDeck CurrentOnAirDeck => _currentOnAirDeck;

    /// <summary>
    /// Matches the path case-insensitively against both deck tracks. It matches only while
    /// _isPlaying is true, so a paused engine reports false for every path.
    /// </summary>
    public bool IsFilePlaying(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        lock (_audioLock)
        {
            if (_isPlaying)
            {
                if (_trackDeckA != null && filePath.Equals(_trackDeckA.FilePath, StringComparison.OrdinalIgnoreCase)) return true;
                if (_trackDeckB != null && filePath.Equals(_trackDeckB.FilePath, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // ==========================================
    // Hi-Fi Zero-Latency Master Mixing & Streaming
    // ==========================================
    private readonly DSPProcedure _masterDspProcedure;
    /// <summary>
    /// Guards _activeDsps and the adding and removing of stream buffers, so attach and detach on
    /// one stream cannot interleave.
    /// </summary>
    private readonly object _dspLock = new object();
    /// <summary>
    /// Maps a stream handle to its DSP handle, so a stream gets at most one master DSP and Detach
    /// knows which DSP to remove.
    /// </summary>
    private readonly Dictionary<int, int> _activeDsps = new Dictionary<int, int>();
    /// <summary>
    /// Per-stream sample buffers filled by the DSP callback and drained by the mixer thread. A
    /// ConcurrentDictionary lets the mixer enumerate while streams are attached or detached, and
    /// when it is empty the mixer may idle.
    /// </summary>
    private readonly ConcurrentDictionary<int, StreamSampleBuffer> _streamBuffers = new ConcurrentDictionary<int, StreamSampleBuffer>();
    private Thread? _mixerThread;
    /// <summary>
    /// Two seconds of the master mix at 44100 Hz, stereo, 16-bit: 44100 × 2 × 2 = 176400 bytes. The
    /// mixer writes it and ReadCircuitCapturedAudio reads it; when it is full, new chunks push out
    /// the oldest bytes.
    /// </summary>
    private readonly ByteFifoBuffer _masterMixFifoBuffer = new ByteFifoBuffer(176400);
    /// <summary>
    /// Marked volatile so the mixer thread sees the value Dispose writes and leaves its loop.
    /// </summary>
    private volatile bool _isDisposed = false;

    /// <summary>
    /// Hooks the shared DSP delegate onto a stream and registers a sample buffer for it.
    /// Registering the buffer is what brings the stream into the mixer's sum, and it happens only
    /// when BASS returns a DSP handle.
    /// </summary>
    private void AttachMasterDsp(int stream)
    {
        if (stream == 0) return;
        lock (_dspLock)
        {
            if (_activeDsps.ContainsKey(stream)) return; // Already attached
            
            // The stream handle is passed as the user value; the callback finds its buffer through
            // the channel argument instead.
            int dspHandle = Bass.ChannelSetDSP(stream, _masterDspProcedure, (IntPtr)stream);
            if (dspHandle != 0)
            {
                _activeDsps[stream] = dspHandle;
                // A stream opened without BassFlags.Float gives the DSP 16-bit samples.
                _streamBuffers[stream] = new StreamSampleBuffer { Int16Samples = (Bass.ChannelGetInfo(stream).Flags & BassFlags.Float) == 0 };
            }
        }
    }

    /// <summary>
    /// Removes the DSP, if any, and the stream's sample buffer, which takes the stream out of the
    /// master mix. Call it before StreamFree so the dictionaries hold no stale handle.
    /// </summary>
    private void DetachMasterDsp(int stream)
    {
        if (stream == 0) return;
        lock (_dspLock)
        {
            if (_activeDsps.TryGetValue(stream, out int dspHandle))
            {
                Bass.ChannelRemoveDSP(stream, dspHandle);
                _activeDsps.Remove(stream);
            }
            // The buffer is removed even when no DSP entry exists, so the mixer stops reading it
            // in either case.
            _streamBuffers.TryRemove(stream, out _);
        }
    }

    /// <summary>
    /// Runs on a BASS playback thread for each block of an attached stream. The block is processed
    /// in place, so the device plays the processed audio, and the processed samples are then queued
    /// for the mixer thread. A channel with no buffer entry, for example one already detached, is
    /// left untouched.
    /// </summary>
    private void MasterDspCallback(int handle, int channel, IntPtr buffer, int length, IntPtr user)
    {
        if (length <= 0) return;
        // The DSP buffer length is in bytes and is read as 32-bit floats, so 4 bytes make one
        // sample (2 for a 16-bit stream, below). A 4096-byte block gives 1024 floats, or 512
        // stereo frames.
        int floatCount = length / 4; // Float32 samples count
        if (floatCount <= 0) return;

        if (_streamBuffers.TryGetValue(channel, out var sampleBuffer))
        {
            // A 16-bit stream's block holds 2 bytes a sample: it is read as shorts, processed as
            // floats and written back as shorts.
            short[]? pcm = sampleBuffer.Int16Samples ? new short[length / 2] : null;
            // For a 16-bit stream the count becomes length / 2; a 4096-byte block gives 2048
            // shorts.
            if (pcm != null) floatCount = pcm.Length;
            float[] samples = new float[floatCount];
            if (pcm == null) Marshal.Copy(buffer, samples, 0, floatCount);
            else
            {
                Marshal.Copy(buffer, pcm, 0, floatCount);
                // Dividing by 32768 maps a short onto -1..just under 1; for example, -32768
                // becomes -1.0 and 16384 becomes 0.5.
                for (int i = 0; i < floatCount; i++) samples[i] = pcm[i] / 32768f;
            }

            // Process the frames through the master DSP processor
            DspMasterProcessor.Instance.ProcessInterleavedStereo(samples, 0, floatCount);

            // Write processed back into BASS DSP buffer
            if (pcm == null) Marshal.Copy(samples, 0, buffer, floatCount);
            else
            {
                // Scales back by 32768 and clamps, so +1.0 (32768) saturates to 32767 and any
                // overshoot from processing is clipped rather than wrapped.
                for (int i = 0; i < floatCount; i++) pcm[i] = (short)Math.Clamp((int)(samples[i] * 32768f), short.MinValue, short.MaxValue);
                Marshal.Copy(pcm, 0, buffer, floatCount);
            }

            // Write processed samples into sample buffer (mixing 2 decks)
            sampleBuffer.Write(samples, 0, floatCount);
        }
    }

    /// <summary>
    /// The null check stops a second mixer from starting. The thread is a background thread, so it
    /// does not keep the process alive.
    /// </summary>
    private void StartMasterMixerThread()
    {
        if (_mixerThread != null) return;

        _mixerThread = new Thread(RunMasterAudioMixerLoop)
        {
            Name = "BassMasterAudioMixerThread",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal 
        };
        _mixerThread.Start();
    }

    /// <summary>
    /// Each cycle waits for the next 20 ms deadline, pulls up to 1764 floats from every stream
    /// buffer, sums them, limits and converts the sum, then hands the 3528-byte chunk to
    /// subscribers and the master FIFO. The loop exits once Dispose sets _isDisposed.
    /// </summary>
    private void RunMasterAudioMixerLoop()
    {
        const int sampleRate = 44100;
        const int channels = 2;
        const int chunkMs = 20; // 20ms latency chunk = 3528 bytes Stereo 16-bit
        const int floatsPerChunk = (sampleRate * channels * chunkMs) / 1000; // 1764 floats
        
        float[] mixBuffer = new float[floatsPerChunk];
        float[] tempBuffer = new float[floatsPerChunk];
        byte[] pcmBuffer = new byte[floatsPerChunk * 2]; // 16-bit output

        // High precision loop using Stopwatch
        Stopwatch sw = Stopwatch.StartNew();
        // Deadlines follow an absolute schedule, each 20 ms after the previous one, instead of a
        // fixed sleep after the work. This keeps the time spent mixing from adding drift.
        long nextRunMs = sw.ElapsedMilliseconds + chunkMs;

        while (!_isDisposed)
        {
            // Timing-based wait if no immediate active render is pending
            var status = WebRtcInterconnectService.Instance.State;
            // An interconnect that is not Disconnected, or this side acting as Broadcaster, keeps
            // the loop producing chunks, which are silent when nothing plays.
            bool isInterconnectSessionActive = (status != WebRtcConnectionStatus.Disconnected) || 
                                               (WebRtcInterconnectService.Instance.Role == WebRtcInterconnectRole.Broadcaster);

            // Idles only when no stream is attached, nothing would consume the chunks (no
            // subscriber or no active encoder), and no interconnect session is active.
            if (_streamBuffers.IsEmpty && (OnMasterPcmChunk == null || MultiStreamingService.Instance.ActiveEncodersCount == 0))
            {
                if (!isInterconnectSessionActive)
                {
                    Thread.Sleep(50);
                    // Restarts the schedule from now, so the first cycle after idling does not run
                    // several chunks back to back to catch up.
                    nextRunMs = sw.ElapsedMilliseconds + chunkMs;
                    continue;
                }
            }

            // High precision loop cycle wait
            long currentMs = sw.ElapsedMilliseconds;
            // A negative value means the deadline has already passed, and the cycle then runs at
            // once.
            int sleepTime = (int)(nextRunMs - currentMs);
            if (sleepTime > 0)
            {
                Thread.Sleep(sleepTime);
            }
            nextRunMs += chunkMs;
            
            // If delayed too much, reset clock
            if (sw.ElapsedMilliseconds > nextRunMs + 100)
            {
                nextRunMs = sw.ElapsedMilliseconds + chunkMs;
            }

            // Clear render mix accumulator
            Array.Clear(mixBuffer, 0, floatsPerChunk);
            bool hasAudioData = false;

            // Iterate over all active stream buffers, pull samples and sum (Gap-aware: pull only available samples)
            foreach (var kvp in _streamBuffers)
            {
                var streamBuffer = kvp.Value;
                if (streamBuffer.Available > 0)
                {
                    Array.Clear(tempBuffer, 0, floatsPerChunk);
                    int read = streamBuffer.Read(tempBuffer, 0, floatsPerChunk);
                    if (read > 0)
                    {
                        hasAudioData = true;
                        // Element-wise summation of the available samples
                        for (int i = 0; i < read; i++)
                        {
                            mixBuffer[i] += tempBuffer[i];
                        }
                    }
                }
            }

            if (hasAudioData)
            {
                // Final limiter and batch Float32 to Int16 PCM conversion
                DspMasterProcessor.Instance.ApplyMasterStreamingLimiter(mixBuffer, 0, floatsPerChunk);

                for (int i = 0; i < floatsPerChunk; i++)
                {
                    // Final PCM encoding: Float32 [-1.0, 1.0] -> Int16 [-32768, 32767]
                    float clamped = Math.Clamp(mixBuffer[i], -1.0f, 1.0f);
                    // Scales by 32767, so -1.0 gives -32767 and 0.5 gives 16383.5, truncated to
                    // 16383 (0x3FFF).
                    short pcmInt = (short)Math.Clamp((int)(clamped * 32767.0f), short.MinValue, short.MaxValue);
                    // Little-endian order, low byte first: 16383 is written as 0xFF and then 0x3F.
                    pcmBuffer[i * 2] = (byte)(pcmInt & 0xff);
                    pcmBuffer[i * 2 + 1] = (byte)((pcmInt >> 8) & 0xff);
                }
            }
            else
            {
                // Silence if no streams are playing
                Array.Clear(pcmBuffer, 0, pcmBuffer.Length);
            }

            // Emit master playout mix chunk (20ms) to all active stream encoders and interconnect FIFO
            try
            {
                // A failure in a subscriber or in the FIFO write is caught, so the mixer thread
                // keeps running.
                OnMasterPcmChunk?.Invoke(pcmBuffer, pcmBuffer.Length);
                _masterMixFifoBuffer.Write(pcmBuffer, 0, pcmBuffer.Length);
            }
            catch { }
        }
    }

    /// <summary>
    /// Thread-safe chunk-based stream sample ring buffer for BASS DSP streams (supports array-length writes).
    /// </summary>
    private class StreamSampleBuffer
    {
        /// <summary>
        /// All reads and writes of the ring state go through this lock, because the DSP thread
        /// writes while the mixer thread reads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// True for a stream opened without BassFlags.Float, whose DSP blocks hold 16-bit samples.
        /// </summary>
        public bool Int16Samples { get; init; }
        /// <summary>
        /// 88200 floats, one second of 44100 Hz stereo. If the mixer falls behind, the oldest
        /// samples are overwritten.
        /// </summary>
        private readonly float[] _buffer = new float[44100 * 2]; // 1 full second in stereo pairs
        private int _readPos = 0;
        private int _writePos = 0;
        private int _count = 0;

        /// <summary>
        /// Copies one sample at a time. When the buffer is full, each new sample drops the oldest
        /// by moving the read position, so the buffer always keeps the newest second. For example,
        /// writing 1024 samples into a full buffer discards its oldest 1024.
        /// </summary>
        public void Write(float[] samples, int offset, int length)
        {
            lock (_lock)
            {
                for (int i = 0; i < length; i++)
                {
                    if (_count >= _buffer.Length)
                    {
                        // Overwrite, move read pointer
                        _readPos = (_readPos + 1) % _buffer.Length;
                        _count--;
                    }
                    _buffer[_writePos] = samples[offset + i];
                    _writePos = (_writePos + 1) % _buffer.Length;
                    _count++;
                }
            }
        }

        /// <summary>
        /// Returns up to length samples in write order and may return fewer, or 0 when the buffer
        /// is empty; the return value is how many were written to output.
        /// </summary>
        public int Read(float[] output, int offset, int length)
        {
            lock (_lock)
            {
                int toRead = Math.Min(length, _count);
                for (int i = 0; i < toRead; i++)
                {
                    output[offset + i] = _buffer[_readPos];
                    _readPos = (_readPos + 1) % _buffer.Length;
                }
                _count -= toRead;
                return toRead;
            }
        }

        /// <summary>
        /// Read under the lock, so the count matches a completed Write or Read, never one in
        /// progress.
        /// </summary>
        public int Available
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }
    }

    /// <summary>
    /// Thread-safe byte ring buffer for zero-discontinuity FIFO chunked consumption
    /// </summary>
    private class ByteFifoBuffer
    {
        /// <summary>
        /// _count tracks the bytes stored, from 0 to capacity. _readPos and _writePos wrap modulo
        /// capacity and are equal both when the buffer is empty and when it is full.
        /// </summary>
        private readonly byte[] _buffer;
        private int _readPos = 0;
        private int _writePos = 0;
        private int _count = 0;
        private readonly object _lock = new object();

        /// <summary>
        /// The default of 176400 bytes holds 2 s of 44100 Hz stereo 16-bit audio.
        /// </summary>
        public ByteFifoBuffer(int capacity = 176400) // 2s default
        {
            _buffer = new byte[capacity];
        }

        public int Available
        {
            get
            {
                lock (_lock) { return _count; }
            }
        }

        /// <summary>
        /// Null data or a non-positive length is ignored. A chunk that does not fit pushes out the
        /// oldest bytes, so writing never blocks or fails.
        /// </summary>
        public void Write(byte[] data, int offset, int length)
        {
            if (data == null || length <= 0) return;
            lock (_lock)
            {
                // With capacity 176400 and a 200000-byte chunk, the first 23600 bytes are skipped
                // and the chunk's last 176400 bytes are kept.
                if (length > _buffer.Length)
                {
                    // Chunk is larger than capacity, write only what fits
                    offset += (length - _buffer.Length);
                    length = _buffer.Length;
                }

                int available = _buffer.Length - _count;
                // For example, with capacity 10, 8 bytes stored and 5 to write, 2 bytes are free,
                // so the 3 oldest bytes are dropped and the read position moves 3.
                if (length > available)
                {
                    int drop = length - available;
                    _readPos = (_readPos + drop) % _buffer.Length;
                    _count -= drop;
                }

                // The copy splits at the physical end of the array: with capacity 10, write
                // position 8 and 5 bytes, 2 bytes go to indexes 8–9 and 3 bytes to indexes 0–2.
                int firstPart = Math.Min(length, _buffer.Length - _writePos);
                Buffer.BlockCopy(data, offset, _buffer, _writePos, firstPart);

                int secondPart = length - firstPart;
                if (secondPart > 0)
                {
                    Buffer.BlockCopy(data, offset + firstPart, _buffer, 0, secondPart);
                }

                _writePos = (_writePos + length) % _buffer.Length;
                _count += length;
            }
        }

        /// <summary>
        /// Copies up to length bytes into destination at offset, splitting at the wrap point like
        /// Write. It returns the number of bytes copied, which is 0 when the buffer is empty or
        /// destination is null.
        /// </summary>
        public int Read(byte[] destination, int offset, int length)
        {
            if (destination == null || length <= 0) return 0;
            lock (_lock)
            {
                int toRead = Math.Min(length, _count);
                if (toRead == 0) return 0;

                int firstPart = Math.Min(toRead, _buffer.Length - _readPos);
                Buffer.BlockCopy(_buffer, _readPos, destination, offset, firstPart);

                int secondPart = toRead - firstPart;
                if (secondPart > 0)
                {
                    Buffer.BlockCopy(_buffer, 0, destination, offset + firstPart, secondPart);
                }

                _readPos = (_readPos + toRead) % _buffer.Length;
                _count -= toRead;
                return toRead;
            }
        }

        /// <summary>
        /// Discards all buffered bytes without touching the array contents.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _readPos = 0;
                _writePos = 0;
                _count = 0;
            }
        }
    }

    private BassAudioEngine()
    {
        // Errors from the winmm call are ignored; the engine then runs with the default timer
        // resolution.
        try { timeBeginPeriod(1); } catch { }
        // The delegate is created once and kept in a readonly field, so the same referenced
        // instance is passed to every ChannelSetDSP call. It must exist before any stream attaches
        // a DSP.
        _masterDspProcedure = new DSPProcedure(MasterDspCallback);
        // Sets the DLL search path before InitBass makes the first BASS call, and starts the mixer
        // thread last, once BASS is set up.
        EnsureNativeLibraries();
        InitBass();
        StartMasterMixerThread();
    }

    /// <summary>
    /// Static and repeatable; the static device and BPM helpers call it too, since they may run
    /// before the singleton exists. Any failure is swallowed, leaving the default DLL search path.
    /// </summary>
    public static void EnsureNativeLibraries()
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string subDirName = Environment.Is64BitProcess ? "x64" : "x86";
            string nativePath = Path.Combine(baseDir, subDirName);
            if (Directory.Exists(nativePath))
            {
                SetDllDirectory(nativePath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs only once, guarded by _isInitialized. If Bass.Init fails, _isInitialized stays false
    /// and no meter timer starts.
    /// </summary>
    private void InitBass()
    {
        lock (_audioLock)
        {
            if (_isInitialized) return;

            // Optimizar parámetros de buffering de red
            try
            {
                // These network settings apply to URL streams opened afterwards: an 8000 ms
                // timeout, playback starting once 50% of the download buffer is filled, and
                // playlist URLs followed.
                Bass.NetAgent = "almeRenStudio/2.0 (Windows NT 10.0; Win64; x64) Mozilla/5.0";
                Bass.NetTimeOut = 8000; // 8 seconds high network tolerance
                Bass.NetPreBuffer = 50; // 50% pre-buffering initial target
                Bass.NetPlaylist = 1;
            }
            catch { }

            // Device -1 is the default output device, opened at 44100 Hz.
            if (Bass.Init(-1, 44100, DeviceInitFlags.Default, IntPtr.Zero))
            {
                _isInitialized = true;
                StartMeterTimer();
            }
        }
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on thread-pool threads every 40 ms, so handlers of these
    /// events run off the UI thread. On each tick it reports the on-air deck if it is playing,
    /// otherwise the on-air WebRTC stream, otherwise a single zero VU, and then reports the aux
    /// player on its own.
    /// </summary>
    private void StartMeterTimer()
    {
        _meterTimer = new System.Timers.Timer(40); // ~25 FPS balanced responsive VU UI poll
        _meterTimer.Elapsed += (_, _) =>
        {
            // Poll timing and send out playback updates
            if (_isPlaying)
            {
                // Only the on-air deck is metered. The other deck, for example one fading out,
                // adds nothing to these VU and progress events.
                int streamHandle = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (streamHandle != 0 && Bass.ChannelIsActive(streamHandle) == PlaybackState.Playing)
                {
                    _idleVuZeroSent = false;

                    // Read dual-channel VU peak levels
                    int levelVal = Bass.ChannelGetLevel(streamHandle);
                    // ChannelGetLevel packs the left peak in the low 16 bits and the right peak in
                    // the high 16 bits. A full-scale 32768 cast to short becomes −32768, and
                    // Math.Abs, taken on it widened to int, brings it back to 1.0.
                    int leftPeak = levelVal & 0xFFFF;
                    int rightPeak = (levelVal >> 16) & 0xFFFF;

                    float vuL = Math.Clamp(Math.Abs((int)(short)leftPeak) / 32768.0f, 0f, 1f);
                    float vuR = Math.Clamp(Math.Abs((int)(short)rightPeak) / 32768.0f, 0f, 1f);
                    OnMasterVuLevels?.Invoke(vuL, vuR);

                    // Playback progress
                    long pos = Bass.ChannelGetPosition(streamHandle, PositionFlags.Bytes);
                    // Position and length are read in bytes and turned into milliseconds with the
                    // stream's own format. For a URL stream with an unknown length, the value is
                    // replaced below.
                    long len = Bass.ChannelGetLength(streamHandle, PositionFlags.Bytes);

                    double posMs = Bass.ChannelBytes2Seconds(streamHandle, pos) * 1000.0;
                    double lenMs = Bass.ChannelBytes2Seconds(streamHandle, len) * 1000.0;

                    var currentTrack = _currentOnAirDeck == ActiveDeck.DeckA ? _trackDeckA : _trackDeckB;
                    if (currentTrack != null)
                    {
                        // For internet streams the length comes from the track's DurationMs, or 0
                        // when that is unknown. Once the position passes it, OnTrackFinished is
                        // raised once for that stream.
                        if (currentTrack.IsInternetStream || (currentTrack.FilePath != null && 
                            (currentTrack.FilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
                             currentTrack.FilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))))
                        {
                            if (currentTrack.DurationMs > 0)
                            {
                                lenMs = currentTrack.DurationMs;
                                // For example, with DurationMs 180000 the first tick at or past
                                // 180000 ms raises OnTrackFinished. Later ticks on the same stream
                                // handle do not raise it again.
                                if (posMs >= currentTrack.DurationMs && _durationEndRaisedStream != streamHandle)
                                {
                                    _durationEndRaisedStream = streamHandle;
                                    OnTrackFinished?.Invoke(currentTrack);
                                }
                            }
                            else
                            {
                                lenMs = 0;
                            }
                        }
                    }

                    // Raised on every tick while the deck plays, with the length possibly 0 for a
                    // station without DurationMs.
                    OnPlaybackProgress?.Invoke(_currentOnAirDeck, posMs, lenMs);
                }
                else if (_webRtcRoutingMode == AudioRoutingMode.OnAir && _streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Playing)
                {
                    _idleVuZeroSent = false;
                    int levelVal = Bass.ChannelGetLevel(_streamWebRtc);
                    if (levelVal != -1)
                    {
                        int leftPeak = levelVal & 0xFFFF;
                        int rightPeak = (levelVal >> 16) & 0xFFFF;
                        float vuL = Math.Clamp(Math.Abs((int)(short)leftPeak) / 32768.0f, 0f, 1f);
                        float vuR = Math.Clamp(Math.Abs((int)(short)rightPeak) / 32768.0f, 0f, 1f);
                        OnMasterVuLevels?.Invoke(vuL, vuR);
                    }
                }
                else
                {
                    // Covers _isPlaying being true while the on-air stream has stopped or paused
                    // and no on-air WebRTC audio plays; the meter is zeroed once.
                    if (!_idleVuZeroSent)
                    {
                        OnMasterVuLevels?.Invoke(0f, 0f);
                        _idleVuZeroSent = true;
                    }
                }
            }
            else if (_webRtcRoutingMode == AudioRoutingMode.OnAir && _streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Playing)
            {
                _idleVuZeroSent = false;
                int levelVal = Bass.ChannelGetLevel(_streamWebRtc);
                if (levelVal != -1)
                {
                    int leftPeak = levelVal & 0xFFFF;
                    int rightPeak = (levelVal >> 16) & 0xFFFF;
                    float vuL = Math.Clamp(Math.Abs((int)(short)leftPeak) / 32768.0f, 0f, 1f);
                    float vuR = Math.Clamp(Math.Abs((int)(short)rightPeak) / 32768.0f, 0f, 1f);
                    OnMasterVuLevels?.Invoke(vuL, vuR);
                }
            }
            else
            {
                if (!_idleVuZeroSent)
                {
                    OnMasterVuLevels?.Invoke(0f, 0f);
                    _idleVuZeroSent = true;
                }
            }

            // Poll Aux player separately
            if (_streamAuxPlayer != 0 && Bass.ChannelIsActive(_streamAuxPlayer) == PlaybackState.Playing)
            {
                // Aux progress and VU come from the aux stream alone and are raised even while a
                // deck is playing.
                long pos = Bass.ChannelGetPosition(_streamAuxPlayer, PositionFlags.Bytes);
                long len = Bass.ChannelGetLength(_streamAuxPlayer, PositionFlags.Bytes);
                double posMs = Bass.ChannelBytes2Seconds(_streamAuxPlayer, pos) * 1000.0;
                double lenMs = Bass.ChannelBytes2Seconds(_streamAuxPlayer, len) * 1000.0;
                OnAuxPlayerProgress?.Invoke(posMs, lenMs);

                int levelVal = Bass.ChannelGetLevel(_streamAuxPlayer);
                if (levelVal != -1)
                {
                    int leftPeak = levelVal & 0xFFFF;
                    int rightPeak = (levelVal >> 16) & 0xFFFF;
                    float vuL = Math.Clamp(Math.Abs((int)(short)leftPeak) / 32768.0f, 0f, 1f);
                    float vuR = Math.Clamp(Math.Abs((int)(short)rightPeak) / 32768.0f, 0f, 1f);
                    OnAuxPlayerVuLevels?.Invoke(vuL, vuR);
                }
            }
        };
        _meterTimer.Start();
    }

    /// <summary>
    /// Opens the stream first, then, under the lock, swaps it into the deck, seeks, sets the volume
    /// and syncs, and starts playback. It returns false when a local file is missing or no stream
    /// could be opened, and leaves the deck unchanged in that case. On success the loaded deck
    /// becomes the on-air deck and _isPlaying becomes true.
    /// </summary>
    public bool LoadAndPlayDeck(ActiveDeck deck, TrackItem track, double startOffsetMs = 0, int fadeInMs = 0, double speedRatio = 1.0, int normalizeSlideMs = 0, int slideDelayMs = 0)
    {
        // Opening a station may wait seconds on the network, so the stream is opened before the
        // audio lock is taken.
        bool isStream = track.IsInternetStream || (!string.IsNullOrEmpty(track.FilePath) && 
            (track.FilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
             track.FilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)));

        // A local path must exist; URLs are not checked before opening.
        if (!isStream && !File.Exists(track.FilePath)) return false;

        int stream = 0;

        // Normalize-Tempo: ajuste de velocidad sin alterar el tono, solo para archivos locales
        if (!isStream && speedRatio > 0.85 && speedRatio < 1.15 && Math.Abs(speedRatio - 1.0) > 0.005)
        {
            // A float decoder is tried first and a 16-bit decoder second, for files that fail in
            // float.
            int decodeStream = Bass.CreateStream(track.FilePath, 0, 0, BassFlags.Decode | BassFlags.Float);
            if (decodeStream == 0)
            {
                decodeStream = Bass.CreateStream(track.FilePath, 0, 0, BassFlags.Decode);
            }
            if (decodeStream != 0)
            {
                // FxFreeSource makes freeing the tempo stream free the decoder too, and AutoFree
                // frees the tempo stream when it ends.
                stream = BassFx.TempoCreate(decodeStream, BassFlags.FxFreeSource | BassFlags.AutoFree);
                if (stream != 0)
                {
                    // Tempo is a percent change: a speedRatio of 1.03 gives +3 and 0.97 gives −3,
                    // while pitch stays at 0.
                    float tempoAdjustment = (float)((speedRatio - 1.0) * 100.0);
                    Bass.ChannelSetAttribute(stream, ChannelAttribute.Tempo, tempoAdjustment);
                    Bass.ChannelSetAttribute(stream, ChannelAttribute.Pitch, 0f);

                    if (normalizeSlideMs > 500)
                    {
                        // Waits slideDelayMs, or fadeInMs + 1000 when that is 0, then slides the
                        // tempo back to 0 over normalizeSlideMs. For example, with a fade-in of
                        // 2000 and no delay, the return to normal speed starts after 3000 ms.
                        int delay = slideDelayMs > 0 ? slideDelayMs : fadeInMs + 1000;
                        Task.Delay(delay).ContinueWith(_ =>
                        {
                            lock (_audioLock)
                            {
                                // Slides only if the deck still holds this stream, so a track
                                // loaded on the deck meanwhile keeps its own tempo.
                                if ((deck == ActiveDeck.DeckA && _streamDeckA == stream) ||
                                    (deck == ActiveDeck.DeckB && _streamDeckB == stream))
                                {
                                    Bass.ChannelSlideAttribute(stream, ChannelAttribute.Tempo, 0f, normalizeSlideMs);
                                }
                            }
                        });
                    }
                }
                else
                {
                    // With no tempo stream to free it, the decoder is freed here.
                    Bass.StreamFree(decodeStream);
                }
            }
        }

        // Reached for URLs, for local files at normal speed, and when the tempo path produced no
        // stream.
        if (stream == 0)
        {
            if (isStream)
            {
                string url = track.FilePath;
                stream = Bass.CreateStream(url, 0, BassFlags.AutoFree | BassFlags.Float, (DownloadProcedure?)null);
                
                if (stream == 0 && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    string altUrl = "http://" + url.Substring(8);
                    stream = Bass.CreateStream(altUrl, 0, BassFlags.AutoFree | BassFlags.Float, (DownloadProcedure?)null);
                    if (stream != 0) track.FilePath = altUrl;
                }
                else if (stream == 0 && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    string altUrl = "https://" + url.Substring(7);
                    stream = Bass.CreateStream(altUrl, 0, BassFlags.AutoFree | BassFlags.Float, (DownloadProcedure?)null);
                    if (stream != 0) track.FilePath = altUrl;
                }

                if (stream == 0)
                {
                    // Fallback simple stream sin muestras flotantes
                    stream = Bass.CreateStream(track.FilePath, 0, BassFlags.AutoFree, (DownloadProcedure?)null);
                }

                // Registrar sincronizadores de metadatos para emisoras de internet en vivo (Zeno.fm ICY, etc.)
                if (stream != 0)
                {
                    // The sync catches title changes that arrive later, and the direct read picks
                    // up tags already present when the stream opened.
                    RegisterStreamMetadataSync(stream, track);
                    // Chequeo de metadatos inicial inmediato
                    ReadAndDispatchStreamMetadata(stream, track);
                }
            }
            else
            {
                // Local files open as float streams with AutoFree, so BASS frees them when they
                // end.
                stream = Bass.CreateStream(track.FilePath, 0, 0, BassFlags.AutoFree | BassFlags.Float);
            }
        }

        if (stream == 0) return false;

        lock (_audioLock)
        {
            if (deck == ActiveDeck.DeckA)
            {
                // When a deck is replaced, the old stream leaves the master mix, is freed, and
                // then has its pinned syncs released.
                if (_streamDeckA != 0)
                {
                    DetachMasterDsp(_streamDeckA);
                    Bass.StreamFree(_streamDeckA);
                    ReleasePinnedSyncs(_streamDeckA);
                }
                _streamDeckA = stream;
                AttachMasterDsp(_streamDeckA);
                _trackDeckA = track;
            }
            else
            {
                if (_streamDeckB != 0)
                {
                    DetachMasterDsp(_streamDeckB);
                    Bass.StreamFree(_streamDeckB);
                    ReleasePinnedSyncs(_streamDeckB);
                }
                _streamDeckB = stream;
                AttachMasterDsp(_streamDeckB);
                _trackDeckB = track;
            }

            // Configure cue in/out positioning for local files only
            if (!isStream)
            {
                // startOffsetMs takes precedence over the track's CueInMs. When both are 0 or
                // less, playback starts at the beginning, and internet streams are never seeked.
                double seekPointMs = startOffsetMs > 0 ? startOffsetMs : track.CueInMs;
                if (seekPointMs > 0)
                {
                    long bytePos = Bass.ChannelSeconds2Bytes(stream, seekPointMs / 1000.0);
                    Bass.ChannelSetPosition(stream, bytePos);
                }
            }

            // Gain adjustment
            float gainMultiplier = Math.Abs(track.GainDb) > 0.01 ? (float)Math.Clamp(Math.Pow(10, track.GainDb / 20.0), 0.1, 3.5) : 1.0f;
            float targetVol = Math.Clamp(_masterVolume * _duckingVolume * gainMultiplier, 0f, 2f);

            // Sync tracking (Bass syncs dispatched with pinned delegates to prevent GC collection)
            PinChannelSync(stream, SyncFlags.End, 0, (h, c, d, u) =>
            {
                OnTrackFinished?.Invoke(track);
            });

            // Cue Out synchronizer
            if (!isStream && track.CueOutMs > 0)
            {
                long totalBytes = Bass.ChannelGetLength(stream, PositionFlags.Bytes);
                long cueOutBytes = Bass.ChannelSeconds2Bytes(stream, track.CueOutMs / 1000.0);
                // The cue-out sync is set only when the point lies inside the stream; a CueOutMs
                // of 185000 on a 180 s file sets nothing.
                if (cueOutBytes > 0 && cueOutBytes < totalBytes)
                {
                    PinChannelSync(stream, SyncFlags.Position, cueOutBytes, (h, c, d, u) =>
                    {
                        OnTrackFinished?.Invoke(track);
                    });
                }
            }

            // A fade-in starts from silence and slides to the computed volume. Playback starts
            // before the slide begins, so the ramp is heard from the first sample.
            if (fadeInMs > 0)
            {
                Bass.ChannelSetAttribute(stream, ChannelAttribute.Volume, 0f);
                Bass.ChannelPlay(stream);
                Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, targetVol, fadeInMs);
            }
            else
            {
                Bass.ChannelSetAttribute(stream, ChannelAttribute.Volume, targetVol);
                Bass.ChannelPlay(stream);
            }

            // Any load makes this deck the on-air deck, even while the other deck is still fading
            // out.
            _currentOnAirDeck = deck;
            _isPlaying = true;
            return true;
        }
    }

    /// <summary>
    /// Both ICY metadata updates and Ogg logical-stream changes re-read the tags through the same
    /// delegate, which _streamMetaSync keeps referenced.
    /// </summary>
    private void RegisterStreamMetadataSync(int stream, TrackItem track)
    {
        _streamMetaSync = (handle, channel, data, user) =>
        {
            ReadAndDispatchStreamMetadata(channel, track);
        };

        // Registro de callback para detectar actualizaciones de metadatos en vivo (Zeno.fm FLAC/ICY)
        Bass.ChannelSetSync(stream, SyncFlags.MetadataReceived, 0, _streamMetaSync);
        Bass.ChannelSetSync(stream, SyncFlags.OggChange, 0, _streamMetaSync);
    }

    /// <summary>
    /// Reads the ICY META tag first and returns once it yields a StreamTitle; otherwise it falls
    /// back to Ogg comments. It does nothing when the track opts out of metadata, and it swallows
    /// errors so a malformed tag cannot break the sync callback.
    /// </summary>
    private void ReadAndDispatchStreamMetadata(int channel, TrackItem track)
    {
        try
        {
            if (!track.ReadStreamMetadata) return;

            // 1. Check native ICY "meta tags" on the stream (the ultimate source for Zeno and high-bitrate FLAC stations)
            IntPtr metaPtr = Bass.ChannelGetTags(channel, TagType.META);
            if (metaPtr != IntPtr.Zero)
            {
                string? metaString = GetNativeTagString(metaPtr);
                if (!string.IsNullOrWhiteSpace(metaString))
                {
                    // Standard format: StreamTitle='Artist - Title';
                    var match = Regex.Match(metaString, @"StreamTitle=['""]?(.*?)['""]?(?:;|$)", RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        string rawTitle = match.Groups[1].Value.Trim();
                        ParseAndApplyStreamTitle(track, rawTitle);
                        return; // High-bitrate ICY tags take priority, stop here
                    }
                }
            }

            // 2. Fallback to OGG/VORBIS comments if present
            IntPtr vorbisPtr = Bass.ChannelGetTags(channel, TagType.OGG);
            if (vorbisPtr != IntPtr.Zero)
            {
                string? artist = null;
                string? title = null;

                // Ogg tags are a run of NUL-terminated strings ended by an empty one. The pointer
                // moves past each string's UTF-8 byte count plus its terminator, and a later
                // TITLE= or ARTIST= replaces an earlier one.
                IntPtr current = vorbisPtr;
                while (true)
                {
                    string? vc = GetNativeTagString(current);
                    if (string.IsNullOrEmpty(vc)) break;

                    if (vc.StartsWith("TITLE=", StringComparison.OrdinalIgnoreCase))
                        title = vc.Substring(6).Trim();
                    else if (vc.StartsWith("ARTIST=", StringComparison.OrdinalIgnoreCase))
                        artist = vc.Substring(7).Trim();

                    int len = System.Text.Encoding.UTF8.GetByteCount(vc);
                    current = IntPtr.Add(current, len + 1);
                }

                // Updates and raises the event only when a TITLE was found; ARTIST alone changes
                // nothing.
                if (!string.IsNullOrEmpty(title))
                {
                    string cleanArtist = CleanMetadataField(artist ?? "Radio Streaming");
                    string cleanTitle = CleanMetadataField(title);
                    if (string.IsNullOrWhiteSpace(cleanArtist)) cleanArtist = "Radio Streaming";
                    
                    track.Artist = cleanArtist;
                    track.Title = cleanTitle;
                    OnStreamMetadataChanged?.Invoke(track, cleanArtist, cleanTitle);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Scans for the NUL terminator but stops at 4096 bytes, so at most 4096 bytes are read, and an
    /// empty string gives null. Strict UTF-8 (throwOnInvalid) is tried first, and Latin-1 is used
    /// when the bytes are not valid UTF-8.
    /// </summary>
    private static string? GetNativeTagString(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero) return null;
        int length = 0;
        while (Marshal.ReadByte(ptr, length) != 0 && length < 4096)
        {
            length++;
        }
        if (length == 0) return null;

        byte[] buffer = new byte[length];
        Marshal.Copy(ptr, buffer, 0, length);
        
        try
        {
            return new UTF8Encoding(false, true).GetString(buffer);
        }
        catch
        {
            return Encoding.Latin1.GetString(buffer);
        }
    }

    /// <summary>
    /// Splits on the first delimiter in list order that occurs anywhere in the text, not the one
    /// that occurs earliest. For example, "A | B - C" splits on " - " into "A | B" and "C", and
    /// each side is cleaned again before use.
    /// </summary>
    private void ParseAndApplyStreamTitle(TrackItem track, string rawTitle)
    {
        if (string.IsNullOrWhiteSpace(rawTitle)) return;

        string cleaned = CleanMetadataField(rawTitle);
        if (string.IsNullOrWhiteSpace(cleaned)) return;

        string artist = "Radio Streaming";
        string title = cleaned;

        string[] delimiters = new[] { " - ", " – ", " — ", " ~ ", " | " };
        string? delimiterUsed = delimiters.FirstOrDefault(d => cleaned.Contains(d));

        if (delimiterUsed != null)
        {
            // The count of 2 splits only at the first occurrence, so "A - B - C" gives the artist
            // "A" and the title "B - C".
            var parts = cleaned.Split(new[] { delimiterUsed }, 2, StringSplitOptions.None);
            string potentialArtist = CleanMetadataField(parts[0]);
            string potentialTitle = CleanMetadataField(parts[1]);

            // A side that cleans to empty leaves its default, "Radio Streaming" for the artist or
            // the full cleaned text for the title.
            if (!string.IsNullOrWhiteSpace(potentialArtist)) artist = potentialArtist;
            if (!string.IsNullOrWhiteSpace(potentialTitle)) title = potentialTitle;
        }
        else
        {
            title = cleaned;
        }

        if (string.IsNullOrWhiteSpace(artist)) artist = "Radio Streaming";
        if (string.IsNullOrWhiteSpace(title)) title = "Señal en Vivo";

        track.Artist = artist;
        track.Title = title;
        OnStreamMetadataChanged?.Invoke(track, artist, title);
    }

    /// <summary>
    /// Applies the steps in a fixed order: repair mis-decoded UTF-8, trim quotes, drop BOM and
    /// replacement characters, drop control characters, strip leading label prefixes, then trim
    /// stray punctuation. Empty or whitespace input returns an empty string.
    /// </summary>
    private static string CleanMetadataField(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;

        string result = input.Trim();

        // 1. Corregir caracteres UTF-8 mal decodificados (Mojibake típico tipo 'Ã±', 'ðŸ”´')
        if (result.Contains("Ã") || result.Contains("ðŸ") || result.Contains("â€") || result.Contains("Â"))
        {
            try
            {
                byte[] latin1Bytes = Encoding.Latin1.GetBytes(result);
                string corrected = Encoding.UTF8.GetString(latin1Bytes);
                if (!corrected.Contains("\uFFFD"))
                {
                    result = corrected;
                }
            }
            catch { /* keep original if re-decode fails */ }
        }

        // 2. Remover comillas universales de cualquier tipo
        result = result.Trim(new char[] { '\'', '"', '`', '´', '’', '‘', '“', '”', '«', '»' });

        // 3. Remover caracteres nulos de control (NUL \x00) y Byte Order Mark (\uFEFF)
        result = result.Replace("\uFEFF", "").Replace("\uFFFE", "").Replace("\uFFFD", "");

        // 4. Filtrar caracteres de control ilegales (el tabulador se convierte en espacio)
        var builder = new StringBuilder(result.Length);
        foreach (char c in result)
        {
            if (!char.IsControl(c))
            {
                builder.Append(c);
            }
            else if (c == ' ' || c == '\t')
            {
                builder.Append(' ');
            }
        }
        result = builder.ToString().Trim();

        // 5. Eliminar prefijos rotativos/mezclados de say.ovh y radios (ej. "[NP]", "(NOW)", "NOW PLAYING : ")
        result = Regex.Replace(result, @"^\[[^\]]*\]\s*", "");
        result = Regex.Replace(result, @"^\([^\)]*\)\s*", "");
        result = Regex.Replace(result, @"^(NOW\s*PLAYING|ON\s*AIR|RADIO|EN\s*VIVO|TRANSMISION)\s*[:\-]\s*", "", RegexOptions.IgnoreCase);

        // 6. Limpiar prefijos y sufijos basura sueltos (guiones, bullets, pipes, puntuación suelta)
        result = result.TrimStart(new char[] { '-', '–', '—', '•', '·', '*', '|', '>', ':', '~', '/', '\\', '?', ' ' });
        result = result.TrimEnd(new char[] { '-', '–', '—', '•', '·', '*', '|', '<', ':', '~', '/', '\\', '?', ' ' });

        return result.Trim();
    }
    /// <summary>
    /// Returns the louder channel's peak in dBFS, from −90 to 0. A peak of 16384 gives
    /// 20·log10(0.5) ≈ −6.02 dB and 32768 gives 0 dB. A stopped deck, an error level or a peak of 1
    /// or less all read as the −90 floor.
    /// </summary>
    public double GetDeckLevelDb(ActiveDeck deck)
    {
        lock (_audioLock)
        {
            int stream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (stream == 0 || Bass.ChannelIsActive(stream) != PlaybackState.Playing) return -90.0;

            int levelVal = Bass.ChannelGetLevel(stream);
            if (levelVal == -1) return -90.0;

            int leftPeak = levelVal & 0xFFFF;
            int rightPeak = (levelVal >> 16) & 0xFFFF;
            int peakMax = Math.Max(leftPeak, rightPeak);

            if (peakMax <= 1) return -90.0;
            double linear = peakMax / 32768.0;
            double db = 20.0 * Math.Log10(linear);
            return Math.Clamp(db, -90.0, 0.0);
        }
    }

    /// <summary>
    /// Analiza en tiempo real la envolvente de energía de la voz/contenido (banda de frecuencias principales 1kHz-4.5kHz)
    /// </summary>
    public bool HasActiveVocalEnergy(ActiveDeck deck, float vocalThreshold = 0.035f)
    {
        lock (_audioLock)
        {
            int stream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (stream == 0 || Bass.ChannelIsActive(stream) != PlaybackState.Playing) return false;

            float[] fftData = new float[512]; // BASS.FFT_512
            // ChannelGetData with the FFT512 flag returns FFT magnitudes instead of samples, and a
            // result of 0 or less means no data.
            int result = Bass.ChannelGetData(stream, fftData, (int)DataFlags.FFT512);
            if (result <= 0) return false;

            // 512 puntos FFT en 44.1kHz = 21.5Hz por bin.
            // 1kHz - 4.5kHz = bins 7 al 70 (voz humana principal)
            float voiceEnergy = 0f;
            // The divisor is always 64 (bins 7 to 70). A sum of 3.2 gives 0.05, which is above the
            // default threshold of 0.035.
            int startBin = 7, endBin = 70;
            int binsCount = (endBin - startBin) + 1;

            for (int i = startBin; i <= Math.Min(endBin, fftData.Length - 1); i++)
            {
                voiceEnergy += fftData[i];
            }

            float avgEnergy = binsCount > 0 ? voiceEnergy / binsCount : 0f;
            return avgEnergy > vocalThreshold;
        }
    }

    /// <summary>
    /// Aplica un filtro natural paramétrico ParamEQ a las músicas cuando hay voz encima, manteniendo graves de calidad
    /// </summary>
    private void ApplyBassCutoffToStream(int stream)
    {
        try
        {
            // Adds a DirectX ParamEQ effect at priority 0. Nothing here removes it, so the cut
            // stays until the stream is freed.
            int fx = Bass.ChannelSetFX(stream, EffectType.DXParamEQ, 0);
            if (fx != 0)
            {
                // A 15 dB cut centred on 100 Hz, with fBandwidth given in semitones (18).
                var eq = new DXParamEQParameters
                {
                    fCenter = 100f,
                    fBandwidth = 18f,
                    fGain = -15.0f // Reducción natural de ganancia en bajos para dar espacio a la voz sin perder potencia en beats
                };
                Bass.FXSetParameters(fx, eq);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Acts only on a deck that is currently playing. With no fade and no hold it stops at once;
    /// otherwise it optionally cuts the bass, waits holdMs, fades for at least 1200 ms, and frees
    /// the stream 80 ms after the fade.
    /// </summary>
    public void FadeOutAndStopDeck(ActiveDeck deck, int fadeMs = 2500, bool applyBassCutoff = false, int holdMs = 0)
    {
        lock (_audioLock)
        {
            int stream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (stream != 0 && Bass.ChannelIsActive(stream) == PlaybackState.Playing)
            {
                // The immediate path clears the deck field directly, since no other load can
                // interleave while the lock is held.
                if (fadeMs <= 0 && holdMs <= 0)
                {
                    DetachMasterDsp(stream);
                    Bass.ChannelStop(stream);
                    Bass.StreamFree(stream);
                    if (deck == ActiveDeck.DeckA) _streamDeckA = 0; else _streamDeckB = 0;
                    return;
                }

                if (applyBassCutoff)
                {
                    ApplyBassCutoffToStream(stream);
                }

                // The hold keeps the deck at full level first. After holdMs the fade starts only
                // if the deck still holds this stream and it is still playing.
                if (holdMs > 0)
                {
                    Task.Delay(holdMs).ContinueWith(_ =>
                    {
                        lock (_audioLock)
                        {
                            int currentStream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                            if (currentStream == stream && Bass.ChannelIsActive(stream) == PlaybackState.Playing)
                            {
                                // Fades shorter than 1200 ms are lengthened to 1200. For example,
                                // fadeMs 2500 frees the stream 2580 ms after the fade starts.
                                int actualFadeMs = Math.Max(1200, fadeMs);
                                Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, 0f, actualFadeMs);
                                Task.Delay(actualFadeMs + 80).ContinueWith(__ =>
                                {
                                    lock (_audioLock)
                                    {
                                        DetachMasterDsp(stream);
                                        Bass.ChannelStop(stream);
                                        Bass.StreamFree(stream);
                                        // Only a deck field that still holds this stream is
                                        // cleared, so a track loaded on the deck meanwhile keeps
                                        // its handle.
                                        if (deck == ActiveDeck.DeckA && _streamDeckA == stream) _streamDeckA = 0;
                                        if (deck == ActiveDeck.DeckB && _streamDeckB == stream) _streamDeckB = 0;
                                    }
                                });
                            }
                        }
                    });
                    return;
                }

                int immediateFadeMs = Math.Max(1200, fadeMs);
                Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, 0f, immediateFadeMs);
                Task.Delay(immediateFadeMs + 80).ContinueWith(_ =>
                {
                    lock (_audioLock)
                    {
                        DetachMasterDsp(stream);
                        Bass.ChannelStop(stream);
                        Bass.StreamFree(stream);
                        if (deck == ActiveDeck.DeckA && _streamDeckA == stream) _streamDeckA = 0;
                        if (deck == ActiveDeck.DeckB && _streamDeckB == stream) _streamDeckB = 0;
                    }
                });
            }
        }
    }

    /// <summary>
    /// Seeks the on-air deck, with negative positions clamped to 0, and raises OnPlaybackProgress
    /// at once so the display does not wait for the next timer tick.
    /// </summary>
    public void SeekCurrentTrack(double positionMs)
    {
        lock (_audioLock)
        {
            int stream = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (stream != 0)
            {
                long bytePos = Bass.ChannelSeconds2Bytes(stream, Math.Max(0.0, positionMs) / 1000.0);
                Bass.ChannelSetPosition(stream, bytePos);

                long len = Bass.ChannelGetLength(stream, PositionFlags.Bytes);
                double currentMs = Bass.ChannelBytes2Seconds(stream, bytePos) * 1000.0;
                double totalMs = Bass.ChannelBytes2Seconds(stream, len) * 1000.0;
                
                OnPlaybackProgress?.Invoke(_currentOnAirDeck, currentMs, totalMs);
            }
        }
    }

    /// <summary>
    /// Stops and frees both decks and clears _isPlaying. Effects, time voice, audition, aux and
    /// WebRTC streams are left running.
    /// </summary>
    public void Stop()
    {
        lock (_audioLock)
        {
            if (_streamDeckA != 0)
            {
                DetachMasterDsp(_streamDeckA);
                Bass.ChannelStop(_streamDeckA);
                Bass.StreamFree(_streamDeckA);
                _streamDeckA = 0;
            }
            if (_streamDeckB != 0)
            {
                DetachMasterDsp(_streamDeckB);
                Bass.ChannelStop(_streamDeckB);
                Bass.StreamFree(_streamDeckB);
                _streamDeckB = 0;
            }
            _isPlaying = false;
        }
    }

    /// <summary>
    /// Toggles the on-air deck between playing and paused and keeps _isPlaying in step; a stopped
    /// or missing stream leaves everything as it is.
    /// </summary>
    public void Pause()
    {
        lock (_audioLock)
        {
            int stream = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (stream != 0)
            {
                if (Bass.ChannelIsActive(stream) == PlaybackState.Playing)
                {
                    Bass.ChannelPause(stream);
                    _isPlaying = false;
                }
                else if (Bass.ChannelIsActive(stream) == PlaybackState.Paused)
                {
                    Bass.ChannelPlay(stream);
                    _isPlaying = true;
                }
            }
        }
    }

    /// <summary>
    /// The completion of the last effect started; it runs at most once.
    /// </summary>
    private Action? _completeEffect;

    /// <summary>
    /// Returns at once and does the work in a thread-pool task under _audioLock. onFinished runs on
    /// a missing file (on the caller's thread), on a stream that fails to open, or through Complete
    /// when the effect ends, is replaced or its timer fires.
    /// </summary>
    public void PlayInstantSoundEffect(string filePath, float volume = 1.0f, bool ducking = true, Action? onFinished = null)
    {
        if (!File.Exists(filePath))
        {
            onFinished?.Invoke();
            return;
        }

        Task.Run(() =>
        {
            lock (_audioLock)
            {
                // An effect still playing ends here, so its restore and onFinished run now and not
                // when its fallback timer fires during the new effect.
                _completeEffect?.Invoke();
                if (_streamEffects != 0)
                {
                    DetachMasterDsp(_streamEffects);
                    Bass.ChannelStop(_streamEffects);
                    Bass.StreamFree(_streamEffects);
                    _streamEffects = 0;
                }

                // Not AutoFree: Complete frees the stream itself.
                _streamEffects = Bass.CreateStream(filePath, 0, 0, BassFlags.Float);
                if (_streamEffects == 0)
                {
                    onFinished?.Invoke();
                    return;
                }

                AttachMasterDsp(_streamEffects);
                Bass.ChannelSetAttribute(_streamEffects, ChannelAttribute.Volume, Math.Clamp(volume, 0f, 1f));

                // Ducks the on-air deck to 0.35 only when a deck is playing.
                if (ducking && _isPlaying)
                {
                    ApplyDucking(0.35f, 250);
                }

                // The local function captures executed, so each call has its own run-once flag.
                // Interlocked.Exchange lets the first of the end sync, the fallback timer or a
                // replacing effect run the cleanup.
                int executed = 0;
                int effectStream = _streamEffects;

                void Complete()
                {
                    if (Interlocked.Exchange(ref executed, 1) != 0) return;
                    // The lock is reentrant, so Complete can also run inside the lock already held
                    // by the next effect's task.
                    lock (_audioLock)
                    {
                        DetachMasterDsp(effectStream);
                        Bass.ChannelStop(effectStream);
                        Bass.StreamFree(effectStream);
                        if (_streamEffects == effectStream) _streamEffects = 0;
                    }
                    // Restores whenever ducking was requested, including when no deck was playing
                    // at the start; under manual ducking RestoreDucking returns to the manual
                    // level.
                    if (ducking)
                    {
                        RestoreDucking(450);
                    }
                    try
                    {
                        onFinished?.Invoke();
                    }
                    catch { }
                }
                _completeEffect = Complete;

                long length = Bass.ChannelGetLength(effectStream, PositionFlags.Bytes);
                double lengthSeconds = Bass.ChannelBytes2Seconds(effectStream, length);

                // Mixtime makes BASS call the sync inside its mixing thread at the end position.
                PinChannelSync(effectStream, SyncFlags.End | SyncFlags.Mixtime, 0, (h, c, d, u) =>
                {
                    Complete();
                });

                // Backup in case the end sync does not arrive: the length plus 120 ms, so 3.2 s
                // gives 3320 ms. Lengths of 0.05 s or less use 2500 ms.
                Task.Delay(lengthSeconds > 0.05 ? (int)(lengthSeconds * 1000.0) + 120 : 2500).ContinueWith(_ =>
                {
                    Complete();
                });

                // Playback starts only after both completion paths are armed.
                Bass.ChannelPlay(effectStream);
            }
        });
    }

    /// <summary>
    /// A jingle is an instant effect at full volume with ducking on; a blank or missing path calls
    /// onFinished at once.
    /// </summary>
    public void PlayChainJingle(string filePath, Action? onFinished = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            onFinished?.Invoke();
            return;
        }
        PlayInstantSoundEffect(filePath, 1.0f, true, onFinished);
    }

    /// <summary>
    /// Stops and frees the current effect and restores ducking. It does not call _completeEffect,
    /// so the stopped effect's onFinished still runs later from its fallback timer.
    /// </summary>
    public void StopInstantSoundEffect()
    {
        Task.Run(() =>
        {
            lock (_audioLock)
            {
                if (_streamEffects != 0)
                {
                    DetachMasterDsp(_streamEffects);
                    Bass.ChannelStop(_streamEffects);
                    Bass.StreamFree(_streamEffects);
                    _streamEffects = 0;
                }
                RestoreDucking(450);
            }
        });
    }

    /// <summary>
    /// Sets the shared ducking fraction, clamped to 0.05..1, and slides only the on-air deck; the
    /// aux player picks the fraction up the next time its volume is set. For example, 0.35 with
    /// master 0.8 and gain 1 gives 0.28, over at least 50 ms.
    /// </summary>
    public void ApplyDucking(float targetFraction, int fadeDownMs = 250)
    {
        _duckingVolume = Math.Clamp(targetFraction, 0.05f, 1.0f);
        int stream = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
        if (stream != 0)
        {
            var track = _currentOnAirDeck == ActiveDeck.DeckA ? _trackDeckA : _trackDeckB;
            float gainMultiplier = track != null && Math.Abs(track.GainDb) > 0.01 ? (float)Math.Clamp(Math.Pow(10, track.GainDb / 20.0), 0.1, 3.5) : 1.0f;
            float targetVol = Math.Clamp(_masterVolume * _duckingVolume * gainMultiplier, 0f, 2f);
            Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, targetVol, Math.Max(50, fadeDownMs));
        }
    }

    public void RestoreDucking(int fadeUpMs = 450)
    {
        // While manual ducking is on, the music goes back to the manual level, not to full.
        if (_isManualDucking)
        {
            ApplyDucking(_manualDuckingFraction, fadeUpMs);
            return;
        }
        _duckingVolume = 1.0f;
        int stream = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
        if (stream != 0)
        {
            var track = _currentOnAirDeck == ActiveDeck.DeckA ? _trackDeckA : _trackDeckB;
            float gainMultiplier = track != null && Math.Abs(track.GainDb) > 0.01 ? (float)Math.Clamp(Math.Pow(10, track.GainDb / 20.0), 0.1, 3.5) : 1.0f;
            // Without ducking the volume is master × gain; for example, 0.8 × 1.995 gives 1.596.
            float targetVol = Math.Clamp(_masterVolume * gainMultiplier, 0f, 2f);
            Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, targetVol, Math.Max(50, fadeUpMs));
        }
    }

    /// <summary>
    /// Manual ducking is a persistent state: automatic restores return to _manualDuckingFraction
    /// while it is true.
    /// </summary>
    private bool _isManualDucking = false;
    private float _manualDuckingFraction = 0.25f; // Defaults to 25% (nivel configurable profesional)

    public bool IsManualDuckingActive => _isManualDucking;
    public float ManualDuckingFraction => _manualDuckingFraction;

    /// <summary>
    /// Passes the opposite of the current state, so two calls with the same arguments return to the
    /// starting state.
    /// </summary>
    public void ToggleManualDucking(float fraction = 0.25f, int fadeMs = 250)
    {
        SetManualDucking(!_isManualDucking, fraction, fadeMs);
    }

    /// <summary>
    /// The fraction is clamped to 0.05..0.95 and stored even when turning off, so it is the level
    /// used the next time manual ducking turns on.
    /// </summary>
    public void SetManualDucking(bool active, float fraction = 0.25f, int fadeMs = 250)
    {
        _isManualDucking = active;
        _manualDuckingFraction = Math.Clamp(fraction, 0.05f, 0.95f);
        if (_isManualDucking)
        {
            ApplyDucking(_manualDuckingFraction, fadeMs);
        }
        else
        {
            RestoreDucking(fadeMs);
        }
    }

    /// <summary>
    /// Ajusta en vivo el nivel del ducking manual (usado por el slider de la UI para un
    /// control de volumen musical instantáneo y contundente mientras se modifica).
    /// </summary>
    public void SetManualDuckingLevel(float fraction, int fadeMs = 80)
    {
        _manualDuckingFraction = Math.Clamp(fraction, 0.05f, 0.95f);
        if (_isManualDucking)
        {
            ApplyDucking(_manualDuckingFraction, fadeMs);
        }
    }

    /// <summary>
    /// Replaces any current time voice and plays it at the master volume. If a deck is playing it
    /// ducks the on-air deck to 0.28. It returns false for a missing file or a failed stream.
    /// </summary>
    public bool PlayTimeVoiceAudio(string filePath, bool ducking = true)
    {
        if (!File.Exists(filePath)) return false;

        lock (_audioLock)
        {
            if (_streamTimeVoice != 0)
            {
                DetachMasterDsp(_streamTimeVoice);
                Bass.ChannelStop(_streamTimeVoice);
                Bass.StreamFree(_streamTimeVoice);
                _streamTimeVoice = 0;
            }

            _streamTimeVoice = Bass.CreateStream(filePath, 0, 0, BassFlags.AutoFree | BassFlags.Float);
            if (_streamTimeVoice == 0) return false;

            AttachMasterDsp(_streamTimeVoice);
            Bass.ChannelSetAttribute(_streamTimeVoice, ChannelAttribute.Volume, _masterVolume);

            if (ducking && _isPlaying)
            {
                ApplyDucking(0.28f, 250);
            }

            // Detach the master DSP when finished
            int timeVoiceStream = _streamTimeVoice;
            // The stream is freed by AutoFree at its end; this sync takes it out of the master
            // mix and restores the ducking it asked for.
            PinChannelSync(_streamTimeVoice, SyncFlags.End, 0, (h, c, d, u) =>
            {
                // Only the DSP detach takes the lock, while the restore runs after it is released;
                // the AutoFree stream is freed by BASS, and _streamTimeVoice keeps its old handle.
                lock (_audioLock)
                {
                    DetachMasterDsp(timeVoiceStream);
                }
                if (ducking) RestoreDucking(450);
            });

            Bass.ChannelPlay(_streamTimeVoice);
            return true;
        }
    }

    /// <summary>
    /// A time voice that ended on its own reports false, since its handle no longer plays.
    /// </summary>
    public bool IsTimeVoicePlaying()
    {
        lock (_audioLock)
        {
            return _streamTimeVoice != 0 && Bass.ChannelIsActive(_streamTimeVoice) == PlaybackState.Playing;
        }
    }

    public void StopTimeVoice()
    {
        lock (_audioLock)
        {
            if (_streamTimeVoice != 0)
            {
                DetachMasterDsp(_streamTimeVoice);
                Bass.ChannelStop(_streamTimeVoice);
                Bass.StreamFree(_streamTimeVoice);
                _streamTimeVoice = 0;
            }
        }
    }

    /// <summary>
    /// The audition stream gets no master DSP, so it stays out of the master mix, the encoders and
    /// the circuit feed and plays only on the output device.
    /// </summary>
    public void PlayAudition(string filePath, double startMs = 0, double durationLimitMs = 0)
    {
        if (!File.Exists(filePath)) return;

        lock (_audioLock)
        {
            if (_streamAudition != 0)
            {
                Bass.ChannelStop(_streamAudition);
                Bass.StreamFree(_streamAudition);
                _streamAudition = 0;
            }

            _streamAudition = Bass.CreateStream(filePath, 0, 0, BassFlags.AutoFree | BassFlags.Float);
            if (_streamAudition == 0) return;

            Bass.ChannelSetAttribute(_streamAudition, ChannelAttribute.Volume, _masterVolume);

            if (startMs > 0)
            {
                long bytePos = Bass.ChannelSeconds2Bytes(_streamAudition, startMs / 1000.0);
                Bass.ChannelSetPosition(_streamAudition, bytePos);
            }

            if (durationLimitMs > 0)
            {
                // The stop point is measured from the start of the file: start 30000 ms with a
                // limit of 10000 ms stops at 40 s.
                double stopSeconds = (startMs + durationLimitMs) / 1000.0;
                long stopBytes = Bass.ChannelSeconds2Bytes(_streamAudition, stopSeconds);
                PinChannelSync(_streamAudition, SyncFlags.Position, stopBytes, (h, c, d, u) =>
                {
                    // StopAudition takes _audioLock from the BASS sync thread.
                    StopAudition();
                });
            }

            Bass.ChannelPlay(_streamAudition);
        }
    }

    public void StopAudition()
    {
        lock (_audioLock)
        {
            if (_streamAudition != 0)
            {
                Bass.ChannelStop(_streamAudition);
                Bass.StreamFree(_streamAudition);
                _streamAudition = 0;
            }
        }
    }

    // Propiedades aliadas para compatibilidad con la interfaz
    public bool IsAuditioning => IsAuditionPlaying();

    public bool IsAuditionPlaying()
    {
        lock (_audioLock)
        {
            return _streamAudition != 0 && Bass.ChannelIsActive(_streamAudition) == PlaybackState.Playing;
        }
    }

    public double GetAuditionPositionMs()
    {
        lock (_audioLock)
        {
            if (_streamAudition == 0) return 0.0;
            // The position is in bytes by default and is converted with the stream's own format.
            long posBytes = Bass.ChannelGetPosition(_streamAudition);
            return Bass.ChannelBytes2Seconds(_streamAudition, posBytes) * 1000.0;
        }
    }

    public bool IsAuxPlayerPlaying
    {
        get
        {
            lock (_audioLock)
            {
                return _streamAuxPlayer != 0 && Bass.ChannelIsActive(_streamAuxPlayer) == PlaybackState.Playing;
            }
        }
    }

    public bool IsAuxPlayerPaused
    {
        get
        {
            lock (_audioLock)
            {
                return _streamAuxPlayer != 0 && Bass.ChannelIsActive(_streamAuxPlayer) == PlaybackState.Paused;
            }
        }
    }

    /// <summary>
    /// Stops and frees any current aux stream first. The stream is not AutoFree, so its handle
    /// stays valid after the end until StopAuxTrack or the next PlayAuxTrack. The method returns
    /// false for a missing path or a failed open.
    /// </summary>
    public bool PlayAuxTrack(string filePath, double startMs = 0)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;

        lock (_audioLock)
        {
            StopAuxTrack();
            _streamAuxPlayer = Bass.CreateStream(filePath, 0, 0, BassFlags.Default | BassFlags.Float);
            if (_streamAuxPlayer == 0) return false;

            AttachMasterDsp(_streamAuxPlayer);
            // Aux volume follows the current ducking fraction, but only when it is set here or in
            // SetAuxPlayerVolume; ApplyDucking does not slide it.
            Bass.ChannelSetAttribute(_streamAuxPlayer, ChannelAttribute.Volume, _auxPlayerVolume * _duckingVolume);

            if (startMs > 0)
            {
                long bytePos = Bass.ChannelSeconds2Bytes(_streamAuxPlayer, startMs / 1000.0);
                Bass.ChannelSetPosition(_streamAuxPlayer, bytePos);
            }

            _auxPlayerSyncEnd = (h, c, d, u) =>
            {
                OnAuxPlayerTrackFinished?.Invoke();
            };
            Bass.ChannelSetSync(_streamAuxPlayer, SyncFlags.End, 0, _auxPlayerSyncEnd);

            // Returns BASS's result for starting playback, so a stream that opened but could not
            // start still reports false.
            return Bass.ChannelPlay(_streamAuxPlayer);
        }
    }

    public void PauseAuxTrack()
    {
        lock (_audioLock)
        {
            if (_streamAuxPlayer != 0 && Bass.ChannelIsActive(_streamAuxPlayer) == PlaybackState.Playing)
            {
                Bass.ChannelPause(_streamAuxPlayer);
            }
        }
    }

    public void ResumeAuxTrack()
    {
        lock (_audioLock)
        {
            if (_streamAuxPlayer != 0 && Bass.ChannelIsActive(_streamAuxPlayer) == PlaybackState.Paused)
            {
                Bass.ChannelPlay(_streamAuxPlayer);
            }
        }
    }

    public void StopAuxTrack()
    {
        lock (_audioLock)
        {
            if (_streamAuxPlayer != 0)
            {
                DetachMasterDsp(_streamAuxPlayer);
                Bass.ChannelStop(_streamAuxPlayer);
                Bass.StreamFree(_streamAuxPlayer);
                _streamAuxPlayer = 0;
            }
        }
    }

    /// <summary>
    /// Takes seconds, unlike the millisecond positions used elsewhere in this class.
    /// </summary>
    public void SeekAuxTrack(double positionSeconds)
    {
        lock (_audioLock)
        {
            if (_streamAuxPlayer != 0)
            {
                long bytePos = Bass.ChannelSeconds2Bytes(_streamAuxPlayer, positionSeconds);
                Bass.ChannelSetPosition(_streamAuxPlayer, bytePos);
            }
        }
    }

    /// <summary>
    /// The volume is clamped to 0..1 and stored even when no aux stream exists, so the next
    /// PlayAuxTrack uses it.
    /// </summary>
    public void SetAuxPlayerVolume(float volume)
    {
        lock (_audioLock)
        {
            _auxPlayerVolume = Math.Clamp(volume, 0f, 1f);
            if (_streamAuxPlayer != 0)
            {
                Bass.ChannelSetAttribute(_streamAuxPlayer, ChannelAttribute.Volume, _auxPlayerVolume * _duckingVolume);
            }
        }
    }

    /// <summary>
    /// Returns (0, 0) when no aux stream is loaded.
    /// </summary>
    public (double CurrentMs, double TotalMs) GetAuxPlayerPosition()
    {
        lock (_audioLock)
        {
            if (_streamAuxPlayer == 0) return (0, 0);
            long pos = Bass.ChannelGetPosition(_streamAuxPlayer, PositionFlags.Bytes);
            long len = Bass.ChannelGetLength(_streamAuxPlayer, PositionFlags.Bytes);
            double posMs = Bass.ChannelBytes2Seconds(_streamAuxPlayer, pos) * 1000.0;
            double lenMs = Bass.ChannelBytes2Seconds(_streamAuxPlayer, len) * 1000.0;
            return (posMs, lenMs);
        }
    }

    /// <summary>
    /// Analizador autónomo de BPM usando BassFx BPM Decode (Solo lectura offline segura)
    /// </summary>
    public static double DetectBpmWithBassFx(string filePath)
    {
        // Static and separate from the decks: it opens its own decode stream and frees it in
        // finally, even when detection throws.
        EnsureNativeLibraries();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return 0.0;

        int decodeStream = Bass.CreateStream(filePath, 0, 0, BassFlags.Decode | BassFlags.Float);
        if (decodeStream == 0)
        {
            decodeStream = Bass.CreateStream(filePath, 0, 0, BassFlags.Decode);
        }
        if (decodeStream == 0) return 0.0;

        try
        {
            // Rango de detección BPM: mínimo en la palabra baja, máximo en la palabra alta
            int minBpm = 60;
            int maxBpm = 180;
            // The BPM range is packed into one int: 60 | (180 << 16) = 11796540, with 60 in the
            // low word and 180 in the high word.
            int minMaxBpm = minBpm | (maxBpm << 16);

            // Analizamos 60 segundos (del segundo 5 al 65) de forma segura y ultra-rápida
            double totalSeconds = Bass.ChannelBytes2Seconds(decodeStream, Bass.ChannelGetLength(decodeStream));
            // The analysis window is 5–65 s for long tracks; a 40 s track uses 5–40 s, and an 8 s
            // track uses 0–8 s.
            double analyzeStartSeconds = totalSeconds > 10.0 ? 5.0 : 0.0;
            double analyzeEndSeconds = totalSeconds > 65.0 ? 65.0 : totalSeconds;

            double detectedBpm = BassFx.BPMDecodeGet(decodeStream, analyzeStartSeconds, analyzeEndSeconds, minMaxBpm, BassFlags.Default, null, IntPtr.Zero);

            if (detectedBpm > 0)
            {
                // Rounded to one decimal place; any result of 0 or less, or an exception, gives
                // 0.0.
                return Math.Round(detectedBpm, 1);
            }
        }
        catch (Exception)
        {
            // Silently fails to avoid crashing
        }
        finally
        {
            Bass.StreamFree(decodeStream);
        }

        return 0.0;
    }

    // ==========================================
    // Hardware Device Enumeration & Routing
    // ==========================================
    public static List<AudioDeviceInfo> GetOutputDevices()
    {
        EnsureNativeLibraries();
        var list = new List<AudioDeviceInfo>();
        // The -1 entry stands for BASS's default device. It is always first, even when enumeration
        // fails.
        list.Add(new AudioDeviceInfo { Index = -1, Name = "Predeterminado de Windows (Master Default)", IsDefault = true, IsEnabled = true });
        try
        {
            int deviceCount = Bass.DeviceCount;
            // Starts at 1 because BASS device 0 is its no-sound device. Disabled devices are
            // listed too, flagged by IsEnabled.
            for (int i = 1; i < deviceCount; i++)
            {
                DeviceInfo info;
                if (Bass.GetDeviceInfo(i, out info))
                {
                    list.Add(new AudioDeviceInfo
                    {
                        Index = i,
                        Name = info.Name,
                        Driver = info.Driver,
                        IsDefault = info.IsDefault,
                        IsEnabled = info.IsEnabled
                    });
                }
            }
        }
        catch { /* Ignorar fallos de lectura de dispositivos */ }
        return list;
    }

    public static List<AudioDeviceInfo> GetInputDevices()
    {
        EnsureNativeLibraries();
        var list = new List<AudioDeviceInfo>();
        list.Add(new AudioDeviceInfo { Index = -1, Name = "Predeterminado del Sistema (Entrada / Micrófono / WebRTC)", IsDefault = true, IsEnabled = true });
        try
        {
            int count = Bass.RecordingDeviceCount;
            // Recording devices start at index 0, after the -1 default entry.
            for (int i = 0; i < count; i++)
            {
                DeviceInfo info;
                if (Bass.RecordGetDeviceInfo(i, out info))
                {
                    list.Add(new AudioDeviceInfo
                    {
                        Index = i,
                        Name = info.Name,
                        Driver = info.Driver,
                        IsDefault = info.IsDefault,
                        IsEnabled = info.IsEnabled
                    });
                }
            }
        }
        catch { /* Ignorar fallos de lectura de dispositivos */ }
        return list;
    }

    // ==========================================
    // WebRTC Low-Latency Routing
    // ==========================================
    public AudioRoutingMode WebRtcRoutingMode => _webRtcRoutingMode;
    /// <summary>
    /// 0 when no on-air WebRTC stream exists.
    /// </summary>
    public int WebRtcStreamHandle => _streamWebRtc;

    public bool EchoCancellationEnabled
    {
        get => _echoCancellationEnabled;
        set { _echoCancellationEnabled = value; }
    }

    /// <summary>
    /// Rebuilds each WebRTC push stream that is missing or stopped; a paused stream counts as valid
    /// and is kept. It returns true if at least one of the two streams exists afterwards.
    /// </summary>
    public bool EnsureWebRtcStream(int sampleRate = 44100, int channels = 2)
    {
        lock (_audioLock)
        {
            bool onAirValid = _streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) != PlaybackState.Stopped;
            bool cueValid = _streamWebRtcCue != 0 && Bass.ChannelIsActive(_streamWebRtcCue) != PlaybackState.Stopped;

            if (onAirValid && cueValid) return true;

            // ---- On-Air Stream ----
            if (_streamWebRtc == 0 || Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Stopped)
            {
                if (_streamWebRtc != 0) Bass.StreamFree(_streamWebRtc);
                // A push stream plays only what StreamPutData queues, in 32-bit float at the given
                // rate and channel count.
                _streamWebRtc = Bass.CreateStream(sampleRate, channels, BassFlags.Float, StreamProcedureType.Push);
                if (_streamWebRtc != 0)
                {
                    try
                    {
                        // The configured device is looked up by name among the output devices. The
                        // -1 default entry is excluded by the Index >= 0 check, so without a named
                        // match the stream stays on BASS's current device.
                        string? masterDevName = AppStationSettings.GetMasterOutputDevice();
                        var outputDevices = GetOutputDevices();
                        var match = outputDevices.FirstOrDefault(d => d.Name.Equals(masterDevName, StringComparison.OrdinalIgnoreCase));
                        if (match != null && match.Index >= 0)
                        {
                            Bass.Init(match.Index, sampleRate, DeviceInitFlags.Default, IntPtr.Zero);
                            Bass.ChannelSetDevice(_streamWebRtc, match.Index);
                        }
                    }
                    catch { /* fallback to active device */ }

                    // A rebuilt stream starts audible only if it matches the routing mode; the
                    // other starts at volume 0.
                    float targetVol = (_webRtcRoutingMode == AudioRoutingMode.OnAir) ? 1.0f : 0f;
                    Bass.ChannelSetAttribute(_streamWebRtc, ChannelAttribute.Volume, targetVol);
                    _isWebRtcPlaying = false;
                }
            }

            // ---- Cue Stream ----
            if (_streamWebRtcCue == 0 || Bass.ChannelIsActive(_streamWebRtcCue) == PlaybackState.Stopped)
            {
                if (_streamWebRtcCue != 0) Bass.StreamFree(_streamWebRtcCue);
                _streamWebRtcCue = Bass.CreateStream(sampleRate, channels, BassFlags.Float, StreamProcedureType.Push);
                if (_streamWebRtcCue != 0)
                {
                    try
                    {
                        string? cueDevName = AppStationSettings.GetCueOutputDevice();
                        var outputDevices = GetOutputDevices();
                        var match = outputDevices.FirstOrDefault(d => d.Name.Equals(cueDevName, StringComparison.OrdinalIgnoreCase));
                        if (match != null && match.Index >= 0)
                        {
                            Bass.Init(match.Index, sampleRate, DeviceInitFlags.Default, IntPtr.Zero);
                            Bass.ChannelSetDevice(_streamWebRtcCue, match.Index);
                        }
                    }
                    catch { /* fallback to active device */ }

                    float targetVol = (_webRtcRoutingMode == AudioRoutingMode.Cue) ? 1.0f : 0f;
                    Bass.ChannelSetAttribute(_streamWebRtcCue, ChannelAttribute.Volume, targetVol);
                    _isWebRtcCuePlaying = false;
                }
            }

            return _streamWebRtc != 0 || _streamWebRtcCue != 0;
        }
    }

    /// <summary>
    /// Crossfades over at least 50 ms: the selected stream is started and raised to 1, while the
    /// other is lowered to 0 but keeps running.
    /// </summary>
    public void RouteWebRtcAudio(AudioRoutingMode mode, int crossfadeMs = 100)
    {
        lock (_audioLock)
        {
            _webRtcRoutingMode = mode;
            EnsureWebRtcStream();

            int actualFadeMs = Math.Max(50, crossfadeMs);

            if (mode == AudioRoutingMode.OnAir)
            {
                if (_streamWebRtc != 0)
                {
                    Bass.ChannelPlay(_streamWebRtc);
                    Bass.ChannelSlideAttribute(_streamWebRtc, ChannelAttribute.Volume, 1f, actualFadeMs);
                }
                if (_streamWebRtcCue != 0)
                {
                    Bass.ChannelSlideAttribute(_streamWebRtcCue, ChannelAttribute.Volume, 0f, actualFadeMs);
                }
            }
            else // Cue
            {
                if (_streamWebRtc != 0)
                {
                    Bass.ChannelSlideAttribute(_streamWebRtc, ChannelAttribute.Volume, 0f, actualFadeMs);
                }
                if (_streamWebRtcCue != 0)
                {
                    Bass.ChannelPlay(_streamWebRtcCue);
                    Bass.ChannelSlideAttribute(_streamWebRtcCue, ChannelAttribute.Volume, 1f, actualFadeMs);
                }
            }
        }
    }

    /// <summary>
    /// Converts 16-bit little-endian PCM to float and pushes the same data into both WebRTC
    /// streams. Each stream starts once about 160 ms is queued, and the method returns true if
    /// either stream accepted the data.
    /// </summary>
    public bool FeedWebRtcAudioData(byte[] buffer, int length)
    {
        if (buffer == null || length <= 0) return false;

        lock (_audioLock)
        {
            // Enrutar al On-Air primero por defecto si está corriendo el ciclo
            if (_streamWebRtc == 0 && _streamWebRtcCue == 0)
            {
                if (!EnsureWebRtcStream()) return false;
            }

            // One 16-bit sample becomes one float, so 3528 bytes give 1764 floats and 7056 bytes
            // for the push.
            int floatCount = length / 2; // 2 bytes per 16-bit PCM frame
            if (floatCount <= 0) return false;

            if (_webRtcFloatBuffer == null || _webRtcFloatBuffer.Length < floatCount)
            {
                // Grows to twice the need, with a minimum of 8192 floats, so steady chunk sizes
                // stop reallocating.
                _webRtcFloatBuffer = new float[Math.Max(floatCount * 2, 8192)];
                _webRtcFloatBytes = new byte[_webRtcFloatBuffer.Length * 4];
            }

            for (int i = 0, j = 0; i < length - 1; i += 2, j++)
            {
                // The low byte comes first; the short is then scaled by 1/32768, so 0x00, 0x80
                // gives −32768, or −1.0.
                short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                _webRtcFloatBuffer[j] = sample / 32768.0f;
            }

            int floatBytes = floatCount * 4;
            Buffer.BlockCopy(_webRtcFloatBuffer, 0, _webRtcFloatBytes!, 0, floatBytes);

            bool pushedAny = false;

            // Inyectar audio en el stream On-Air con Prebuffering dinámico
            if (_streamWebRtc != 0)
            {
                if (Bass.StreamPutData(_streamWebRtc, _webRtcFloatBytes!, floatBytes) >= 0)
                {
                    pushedAny = true;
                    // Si el stream no está reproduciendo, acumular buffer de prebuffering de ~160ms (44100 * 2 canales * 4 bytes * 0.16 = 56448 bytes)
                    if (Bass.ChannelIsActive(_streamWebRtc) != PlaybackState.Playing)
                    {
                        // A zero-length ChannelGetData on a push stream returns the queued byte
                        // count, which is compared against the 160 ms threshold described above.
                        // Below it, data keeps queuing without playback.
                        long queued = Bass.ChannelGetData(_streamWebRtc, IntPtr.Zero, 0);
                        if (queued >= 56448L)
                        {
                            if (_webRtcRoutingMode == AudioRoutingMode.OnAir)
                            {
                                Bass.ChannelSetAttribute(_streamWebRtc, ChannelAttribute.Volume, 1f);
                            }
                            Bass.ChannelPlay(_streamWebRtc);
                            _isWebRtcPlaying = true;
                        }
                    }
                    else
                    {
                        _isWebRtcPlaying = true;
                        // Asegurar volumen configurado para el modo activo
                        if (_webRtcRoutingMode == AudioRoutingMode.OnAir)
                        {
                            Bass.ChannelGetAttribute(_streamWebRtc, ChannelAttribute.Volume, out float vol);
                            // Raises the stream back to full volume if it is nearly silent while
                            // it is the active route.
                            if (vol < 0.1f) Bass.ChannelSetAttribute(_streamWebRtc, ChannelAttribute.Volume, 1f);
                        }
                    }
                }
            }

            // Inyectar audio en el stream de Cue con Prebuffering dinámico independiente
            if (_streamWebRtcCue != 0)
            {
                if (Bass.StreamPutData(_streamWebRtcCue, _webRtcFloatBytes!, floatBytes) >= 0)
                {
                    pushedAny = true;
                    // Si el stream no está reproduciendo, acumular buffer de prebuffering independiente
                    if (Bass.ChannelIsActive(_streamWebRtcCue) != PlaybackState.Playing)
                    {
                        long queuedCue = Bass.ChannelGetData(_streamWebRtcCue, IntPtr.Zero, 0);
                        if (queuedCue >= 56448L)
                        {
                            if (_webRtcRoutingMode == AudioRoutingMode.Cue)
                            {
                                Bass.ChannelSetAttribute(_streamWebRtcCue, ChannelAttribute.Volume, 1f);
                            }
                            Bass.ChannelPlay(_streamWebRtcCue);
                            _isWebRtcCuePlaying = true;
                        }
                    }
                    else
                    {
                        _isWebRtcCuePlaying = true;
                        // Asegurar volumen configurado para el modo activo
                        if (_webRtcRoutingMode == AudioRoutingMode.Cue)
                        {
                            Bass.ChannelGetAttribute(_streamWebRtcCue, ChannelAttribute.Volume, out float volCue);
                            if (volCue < 0.1f) Bass.ChannelSetAttribute(_streamWebRtcCue, ChannelAttribute.Volume, 1f);
                        }
                    }
                }
            }

            return pushedAny;
        }
    }

    /// <summary>
    /// Procesa el audio entrante (Mix-Minus) para guiones/técnicos atenuando la señal
    /// con un factor fijo mientras hay música al aire.
    /// </summary>
    public int ProcessMixMinusAudio(byte[] inputBuffer, int length, byte[] outputBuffer)
    {
        if (inputBuffer == null || length <= 0 || outputBuffer == null) return 0;
        // The processed length is capped at the output buffer's size and returned.
        int safeLength = Math.Min(length, outputBuffer.Length);

        if (!_echoCancellationEnabled)
        {
            // Pass-through instantáneo si la cancelación de eco está apagada
            Buffer.BlockCopy(inputBuffer, 0, outputBuffer, 0, safeLength);
            return safeLength;
        }

        lock (_audioLock)
        {
            // Factor de reducción aplicado solo mientras la música está sonando
            float dynamicReductionFactor = _isPlaying ? 0.82f : 0f;

            int totalSamples = safeLength / sizeof(short);
            for (int i = 0; i < totalSamples; i++)
            {
                int byteIndex = i * sizeof(short);
                short inputSample = BitConverter.ToInt16(inputBuffer, byteIndex);

                // Atenuar la muestra según el factor de reducción
                if (dynamicReductionFactor > 0)
                {
                    // Each sample is scaled by 1 − 0.25 × 0.82 = 0.795, so 10000 becomes 7950.
                    inputSample = (short)Math.Clamp((int)(inputSample - inputSample * 0.25f * dynamicReductionFactor), short.MinValue, short.MaxValue);
                }

                // Escribir resultado en buffer de salida
                byte[] sampleBytes = BitConverter.GetBytes(inputSample);
                outputBuffer[byteIndex] = sampleBytes[0];
                outputBuffer[byteIndex + 1] = sampleBytes[1];
            }

            return safeLength;
        }
    }

    /// <summary>
    /// Makes sure the WebRTC streams exist, sets the on-air stream straight to full volume, and
    /// starts it if it is not playing.
    /// </summary>
    public void FadeInWebRtcStream(int fadeInMs = 200)
    {
        lock (_audioLock)
        {
            EnsureWebRtcStream();
            if (_streamWebRtc != 0)
            {
                Bass.ChannelSetAttribute(_streamWebRtc, ChannelAttribute.Volume, 1f);
                if (Bass.ChannelIsActive(_streamWebRtc) != PlaybackState.Playing)
                {
                    Bass.ChannelPlay(_streamWebRtc);
                }
                _isWebRtcPlaying = true;
            }
        }
    }

    /// <summary>
    /// Fades each playing WebRTC stream over at least 300 ms and frees it 50 ms after the fade. A
    /// stream that is not playing is left as it is.
    /// </summary>
    public void FadeOutWebRtcStream(int fadeOutMs = 1000)
    {
        lock (_audioLock)
        {
            _isWebRtcPlaying = false;
            _isWebRtcCuePlaying = false;

            if (_streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Playing)
            {
                int stream = _streamWebRtc;
                Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, 0f, Math.Max(300, fadeOutMs));
                Task.Delay(Math.Max(300, fadeOutMs) + 50).ContinueWith(_ =>
                {
                    lock (_audioLock)
                    {
                        // Frees and clears only if the field still holds this stream, so a stream
                        // recreated during the fade survives.
                        if (_streamWebRtc == stream)
                        {
                            Bass.ChannelStop(stream);
                            Bass.StreamFree(stream);
                            _streamWebRtc = 0;
                        }
                    }
                });
            }

            if (_streamWebRtcCue != 0 && Bass.ChannelIsActive(_streamWebRtcCue) == PlaybackState.Playing)
            {
                int streamCue = _streamWebRtcCue;
                Bass.ChannelSlideAttribute(streamCue, ChannelAttribute.Volume, 0f, Math.Max(300, fadeOutMs));
                Task.Delay(Math.Max(300, fadeOutMs) + 50).ContinueWith(_ =>
                {
                    lock (_audioLock)
                    {
                        if (_streamWebRtcCue == streamCue)
                        {
                            Bass.ChannelStop(streamCue);
                            Bass.StreamFree(streamCue);
                            _streamWebRtcCue = 0;
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Frees both WebRTC streams at once, without a fade.
    /// </summary>
    public void StopWebRtcStream()
    {
        lock (_audioLock)
        {
            _isWebRtcPlaying = false;
            _isWebRtcCuePlaying = false;
            if (_streamWebRtc != 0)
            {
                Bass.ChannelStop(_streamWebRtc);
                Bass.StreamFree(_streamWebRtc);
                _streamWebRtc = 0;
            }
            if (_streamWebRtcCue != 0)
            {
                Bass.ChannelStop(_streamWebRtcCue);
                Bass.StreamFree(_streamWebRtcCue);
                _streamWebRtcCue = 0;
            }
        }
    }

    /// <summary>
    /// Reads the on-air stream when it exists, otherwise the cue stream, and leaves both channels
    /// at 0 when that stream is not playing or the level read fails.
    /// </summary>
    public void GetWebRtcVuLevels(out float left, out float right)
    {
        left = 0;
        right = 0;
        lock (_audioLock)
        {
            if (_streamWebRtc == 0 && _streamWebRtcCue == 0) return;
            int stream = (_streamWebRtc != 0) ? _streamWebRtc : _streamWebRtcCue;
            if (Bass.ChannelIsActive(stream) != PlaybackState.Playing) return;

            int levelVal = Bass.ChannelGetLevel(stream);
            if (levelVal != -1)
            {
                int leftPeak = levelVal & 0xFFFF;
                int rightPeak = (levelVal >> 16) & 0xFFFF;

                left = Math.Clamp(Math.Abs((int)(short)leftPeak) / 32768.0f, 0f, 1f);
                right = Math.Clamp(Math.Abs((int)(short)rightPeak) / 32768.0f, 0f, 1f);
            }
        }
    }

    public void GetWebRtcCueVuLevels(out float left, out float right)
    {
        left = 0;
        right = 0;
        lock (_audioLock)
        {
            if (_streamWebRtcCue == 0) return;
            if (Bass.ChannelIsActive(_streamWebRtcCue) != PlaybackState.Playing) return;

            int levelVal = Bass.ChannelGetLevel(_streamWebRtcCue);
            if (levelVal != -1)
            {
                int leftPeak = levelVal & 0xFFFF;
                int rightPeak = (levelVal >> 16) & 0xFFFF;

                left = Math.Clamp(Math.Abs((int)(short)leftPeak) / 32768.0f, 0f, 1f);
                right = Math.Clamp(Math.Abs((int)(short)rightPeak) / 32768.0f, 0f, 1f);
            }
        }
    }

    public bool IsWebRtcStreamPlaying()
    {
        lock (_audioLock)
        {
            return (_streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Playing) ||
                   (_streamWebRtcCue != 0 && Bass.ChannelIsActive(_streamWebRtcCue) == PlaybackState.Playing);
        }
    }

    /// <summary>
    /// Resolve an input device name string into its native index.
    /// </summary>
    public static int ResolveInputDeviceIndex(string? deviceName)
    {
        // Returns -1 for an empty name or a name starting with the "Predeterminado" label that
        // GetInputDevices puts first.
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName.StartsWith("Predeterminado", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        var devices = GetInputDevices();
        var match = devices.FirstOrDefault(d => d.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            return match.Index;
        }

        // Fallback: try to parse index from string like "1: Micrófono USB"
        int colonIdx = deviceName.IndexOf(':');
        if (colonIdx > 0 && int.TryParse(deviceName.Substring(0, colonIdx), out int parsedIdx))
        {
            return parsedIdx;
        }

        return -1;
    }

    // ==========================================
    // Circuit / Mix-Minus Input Capture (Buffer Chunk FIFO Zero-Discontinuity)
    // ==========================================
    private RecordProcedure? _circuitRecordProc;
    /// <summary>
    /// _circuitRecordChannel is the BASS recording handle, 0 when not recording.
    /// </summary>
    private int _circuitRecordChannel = 0;
    private int _circuitRecordDeviceIndex = -1;
    /// <summary>
    /// Holds 2 s of 44100 Hz stereo 16-bit captured audio; when the reader lags, the oldest bytes
    /// are overwritten.
    /// </summary>
    private readonly ByteFifoBuffer _circuitFifoBuffer = new ByteFifoBuffer(176400); // 2s capacity
    /// <summary>
    /// Reused by the recording callback and replaced with a larger array when a block exceeds it.
    /// </summary>
    private byte[] _circuitRecordTemp = new byte[16384]; // Temp extraction chunk

    /// <summary>
    /// Returns true at once if recording is already running. Otherwise it resolves the configured
    /// input device, initializes and selects it, and starts recording at 44100 Hz stereo 16-bit
    /// into the circuit FIFO.
    /// </summary>
    public bool StartCircuitInputRecording()
    {
        lock (_audioLock)
        {
            if (_circuitRecordChannel != 0 && Bass.ChannelIsActive(_circuitRecordChannel) == PlaybackState.Playing)
            {
                return true;
            }

            try
            {
                string? inputDevName = AppStationSettings.GetWebRtcInputDevice();
                int deviceIdx = ResolveInputDeviceIndex(inputDevName);
                _circuitRecordDeviceIndex = deviceIdx;

                // Inicializar device de grabación
                try
                {
                    // Initialization errors are ignored, for example a device that is already
                    // initialized.
                    Bass.RecordInit(deviceIdx);
                }
                catch { }

                Bass.CurrentRecordingDevice = deviceIdx;

                // Runs on the BASS recording thread for each captured block. Returning true keeps
                // recording going.
                _circuitRecordProc = (handle, buffer, length, user) =>
                {
                    if (length > 0 && buffer != IntPtr.Zero)
                    {
                        if (_circuitRecordTemp.Length < length)
                        {
                            // Grows to twice the block size; a 20000-byte block gives a 40000-byte
                            // array.
                            _circuitRecordTemp = new byte[length * 2];
                        }
                        Marshal.Copy(buffer, _circuitRecordTemp, 0, length);
                        _circuitFifoBuffer.Write(_circuitRecordTemp, 0, length);
                    }
                    return true; // Continuar grabación perpetuamente
                };

                _circuitRecordChannel = Bass.RecordStart(44100, 2, BassFlags.Default, _circuitRecordProc, IntPtr.Zero);
                return _circuitRecordChannel != 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Extrae audio capturado del micrófono FIFO y completa el resto con el bus master del mezclador activo.
    /// </summary>
    /// <param name="destination">Buffer de extracción de salida</param>
    /// <param name="maxBytes">Bytes máximos a leer</param>
    /// <returns>Bytes escritos</returns>
    public int ReadCircuitCapturedAudio(byte[] destination, int maxBytes)
    {
        // Always returns maxBytes and fills the whole range. Captured mic bytes come first, then
        // master-mix bytes, then zeros; they are placed one after another, not summed. For
        // example, with maxBytes 3528 and 1000 mic bytes available, up to 2528 master bytes follow
        // and any shortfall is zeroed.
        if (destination == null || maxBytes <= 0) return 0;

        int mixedBytes = 0;

        // 1. Extraer micrófono / invitado
        string? inputDevName = AppStationSettings.GetWebRtcInputDevice();
        // The mic FIFO is read only when a named input device is configured; with the default
        // label, the output is master mix and silence.
        if (!string.IsNullOrWhiteSpace(inputDevName) && !inputDevName.StartsWith("Predeterminado", StringComparison.OrdinalIgnoreCase))
        {
            if (_circuitFifoBuffer.Available > 0)
            {
                mixedBytes = _circuitFifoBuffer.Read(destination, 0, maxBytes);
            }
        }

        // 2. Completar con la música y jingles del master bus (_masterMixFifoBuffer)
        if (mixedBytes < maxBytes)
        {
            int remaining = maxBytes - mixedBytes;
            // Reads into destination after the mic bytes, so both sources share one buffer.
            int masterRead = _masterMixFifoBuffer.Read(destination, mixedBytes, remaining);
            mixedBytes += masterRead;
        }

        // 3. Rellenar silencio con ceros si el buffer está vacío
        if (mixedBytes < maxBytes)
        {
            Array.Clear(destination, mixedBytes, maxBytes - mixedBytes);
            mixedBytes = maxBytes;
        }

        return mixedBytes;
    }

    /// <summary>
    /// Stops the recording channel and empties the FIFO, so the next start holds no stale audio.
    /// Errors are swallowed.
    /// </summary>
    public void StopCircuitInputRecording()
    {
        lock (_audioLock)
        {
            try
            {
                if (_circuitRecordChannel != 0)
                {
                    Bass.ChannelStop(_circuitRecordChannel);
                    _circuitRecordChannel = 0;
                }
                _circuitFifoBuffer.Clear();
            }
            catch { /* swallow */ }
        }
    }

    /// <summary>
    /// Sets _isDisposed first so the mixer loop exits, releases the timer resolution, and stops the
    /// meter timer and recording. It then frees every stream under the lock, and frees BASS itself
    /// only if it was initialized.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        try { timeEndPeriod(1); } catch { }
        _meterTimer?.Stop();
        _meterTimer?.Dispose();

        StopCircuitInputRecording();

        lock (_audioLock)
        {
            if (_streamDeckA != 0)
            {
                DetachMasterDsp(_streamDeckA);
                Bass.StreamFree(_streamDeckA);
            }
            if (_streamDeckB != 0)
            {
                DetachMasterDsp(_streamDeckB);
                Bass.StreamFree(_streamDeckB);
            }
            if (_streamEffects != 0)
            {
                DetachMasterDsp(_streamEffects);
                Bass.StreamFree(_streamEffects);
            }
            if (_streamTimeVoice != 0)
            {
                DetachMasterDsp(_streamTimeVoice);
                Bass.StreamFree(_streamTimeVoice);
            }
            if (_streamAudition != 0)
            {
                Bass.StreamFree(_streamAudition);
            }
            if (_streamAuxPlayer != 0)
            {
                DetachMasterDsp(_streamAuxPlayer);
                Bass.StreamFree(_streamAuxPlayer);
                _streamAuxPlayer = 0;
            }
            if (_streamWebRtc != 0)
            {
                Bass.StreamFree(_streamWebRtc);
            }
            if (_streamWebRtcCue != 0)
            {
                Bass.StreamFree(_streamWebRtcCue);
            }
            if (_isInitialized)
            {
                Bass.Free();
            }
        }
    }
}
