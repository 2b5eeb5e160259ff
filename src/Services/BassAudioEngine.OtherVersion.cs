/*
 * Runs one shared playback engine on the BASS library: two music decks, an effects lane, a
 * time-announcement lane, an isolated audition lane and two push lanes that carry remote
 * microphone audio. The decks, effects, announcements and the on-air microphone lane get a DSP
 * hook that processes their samples in place and copies them into a ring buffer for that stream. A
 * background thread drains those buffers every 20 ms, sums and limits them, and publishes 16-bit
 * PCM blocks through OnMasterPcmChunk. A 40 ms timer publishes VU levels and progress for the
 * on-air deck. Deck target volume is computed as master volume × ducking volume × track gain,
 * _audioLock guards the lane handles in most members, and a handle of 0 marks an empty lane.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using ManagedBass;
using ManagedBass.Fx;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Process-wide singleton: the private constructor points the DLL search path at the native
    /// libraries, opens the default output device and starts the mixer thread, so all of that
    /// happens on the first read of Instance.
    /// </summary>
    public class BassAudioEngine : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the engine once, even when several
        /// threads read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<BassAudioEngine> _instance = new Lazy<BassAudioEngine>(() => new BassAudioEngine());
        public static BassAudioEngine Instance => _instance.Value;

        /// <summary>
        /// BASS channel handles for each lane; 0 marks an empty lane, and the stop paths free the
        /// handle and write 0 back.
        /// </summary>
        private int _streamDeckA = 0;
        private int _streamDeckB = 0;
        private int _streamEffects = 0;
        private int _streamTimeVoice = 0;
        private int _streamAudition = 0; // Carril aislado de auscultación (Cue)

        // Carriles de recepción de micrófono externo WebRTC (ManagedBass)
        private int _streamWebRtc = 0;     // Carril OnAir hacia Mezcla Principal
        private int _streamWebRtcCue = 0;  // Carril Cue hacia Auriculares/Timbres Locales
        /// <summary>
        /// Chooses which of the two microphone lanes starts at full volume when EnsureWebRtcStream
        /// creates them; the other one starts silent.
        /// </summary>
        private AudioRoutingMode _webRtcRoutingMode = AudioRoutingMode.OnAir;

        /// <summary>
        /// Deck that metering, seeking, pausing and ducking act on; LoadAndPlayDeck sets it to the
        /// deck it has just started.
        /// </summary>
        private ActiveDeck _currentOnAirDeck = ActiveDeck.DeckA;
        /// <summary>
        /// Track last loaded on each deck; it is not cleared when the deck's stream is freed, which
        /// is why IsFilePlaying also checks _isPlaying.
        /// </summary>
        private TrackItem? _trackDeckA;
        private TrackItem? _trackDeckB;

        private bool _isInitialized = false;
        /// <summary>
        /// Guards the lane handles; Monitor locks are reentrant, so methods that call
        /// EnsureWebRtcStream while already holding it do not deadlock.
        /// </summary>
        private readonly object _audioLock = new object();
        /// <summary>
        /// Set true when a deck starts and false by Stop or Pause; fading a deck out does not
        /// change it.
        /// </summary>
        private bool _isPlaying = false;
        /// <summary>
        /// When false, ProcessMixMinusAudio copies microphone bytes through unchanged.
        /// </summary>
        private bool _echoCancellationEnabled = true; // Cancelación de eco por defecto Activada (VoIP + Ducking Adaptativo)

        public bool IsPlaying => _isPlaying;
        public ActiveDeck CurrentOnAirDeck => _currentOnAirDeck;

        /// <summary>
        /// Keeps the latest metadata sync delegate in a field so the managed callback stays
        /// reachable while native code holds it; each registration replaces the one before.
        /// </summary>
        private SyncProcedure? _streamMetaSync;
        private System.Timers.Timer? _meterTimer;
        /// <summary>
        /// Makes the meter timer send a single 0,0 level pair when output goes idle instead of one
        /// on every tick.
        /// </summary>
        private bool _idleVuZeroSent = false;
        /// <summary>
        /// Handle of the internet stream whose duration-based finish event was already raised, so
        /// that event fires once per stream handle.
        /// </summary>
        private int _durationEndRaisedStream = 0;

        // Ducking y Balance gestionados en BassAudioEngine
        private float _masterVolume = 1.0f;
        /// <summary>
        /// Current ducking fraction, 1 when not ducked; ApplyDucking clamps it to 0.05–1 and
        /// RestoreDucking sets it back to 1.
        /// </summary>
        private float _duckingVolume = 1.0f;

        /// <summary>
        /// Raised from the meter timer and from SeekCurrentTrack with position and length in
        /// milliseconds; length is 0 for an internet stream without a known duration.
        /// </summary>
        public event Action<ActiveDeck, double, double>? OnPlaybackProgress;
        /// <summary>
        /// Left and right peaks normalised to 0–1, raised on the timer's thread-pool thread.
        /// </summary>
        public event Action<float, float>? OnMasterVuLevels;
        /// <summary>
        /// Raised from BASS sync threads or the meter timer; a track can raise it twice when its
        /// cue-out sync fires and the stream then goes on to reach its end.
        /// </summary>
        public event Action<TrackItem>? OnTrackFinished;
        /// <summary>
        /// Raised on the mixer thread every 20 ms with the same reused 3528-byte array, so a
        /// subscriber that keeps the data must copy it before returning.
        /// </summary>
        public event Action<byte[], int>? OnMasterPcmChunk;
        /// <summary>
        /// Raised with the cleaned artist and title after the track's own fields have been updated.
        /// </summary>
        public event Action<TrackItem, string, string>? OnStreamMetadataChanged;

        /// <summary>
        /// Reports true only while _isPlaying is set and the path equals either deck's track path,
        /// ignoring case; a blank path returns false without taking the lock.
        /// </summary>
        public bool IsFilePlaying(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            lock (_audioLock)
            {
                if (_isPlaying)
                {
                    if (_trackDeckA != null && filePath.Equals(_trackDeckA.FilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (_trackDeckB != null && filePath.Equals(_trackDeckB.FilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Win32 call that adds a folder to the process's DLL search path, so the native BASS
        /// libraries can load from an architecture subfolder.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string? lpPathName);

        /// <summary>
        /// Configura e inyecta la ruta de las librerías nativas de BASS en las variables de entorno / dll del proceso.
        /// </summary>
        public static void EnsureNativeLibraries()
        {
            // Any failure is swallowed, so callers carry on with the default DLL search path.
            try
            {
                // The subfolder follows process bitness: a 64-bit process uses the x64 folder
                // under the base directory, a 32-bit one the x86 folder; if that folder is missing
                // the search path is left unchanged.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                string nativeDir = System.IO.Path.Combine(baseDir, arch);

                if (System.IO.Directory.Exists(nativeDir))
                {
                    SetDllDirectory(nativeDir);
                }
            }
            catch { }
        }

        private BassAudioEngine()
        {
            // The DSP delegate is created first and kept in a field, so it exists before any
            // stream is attached and stays reachable for as long as native code may call it.
            _masterDspProcedure = new DSPProcedure(MasterDspCallback);

            // Has to run before InitBass, which makes the first native BASS call.
            EnsureNativeLibraries();

            InitBass();
            // The mixer thread starts even if device initialisation failed; it idles until stream
            // buffers or active encoders appear.
            StartMasterMixerThread();
        }

        private void InitBass()
        {
            lock (_audioLock)
            {
                // Repeat calls do nothing once the device is open.
                if (_isInitialized) return;

                // Failures while setting network options are ignored so that device initialisation
                // still runs.
                try
                {
                    // Network options are set before Init so every URL stream opened later uses
                    // them: an 8000 ms timeout, 50 % pre-buffering and playlist handling switched
                    // on.
                    Bass.NetAgent = "almeRenStudio/2.0 (Windows NT 10.0; Win64; x64) Mozilla/5.0";
                    Bass.NetTimeOut = 8000;
                    Bass.NetPreBuffer = 50;
                    Bass.NetPlaylist = 1;
                }
                catch { }

                // Opens the default output device (-1) at 44100 Hz; on failure _isInitialized
                // stays false and the meter timer is never started.
                if (Bass.Init(-1, 44100, DeviceInitFlags.Default, IntPtr.Zero))
                {
                    _isInitialized = true;
                    StartMeterTimer();
                }
            }
        }

        private void StartMeterTimer()
        {
            // Ticks every 40 ms on a thread-pool thread, so every event raised from the handler
            // arrives there and not on the UI thread.
            _meterTimer = new System.Timers.Timer(40); // 25 FPS para UI de VU meters
            _meterTimer.Elapsed += (_, _) =>
            {
                // While stopped or paused, one zero level pair is published and later ticks return
                // straight away.
                if (!_isPlaying)
                {
                    if (!_idleVuZeroSent)
                    {
                        OnMasterVuLevels?.Invoke(0f, 0f);
                        _idleVuZeroSent = true;
                    }
                    return;
                }

                // Only the on-air deck is metered; during a crossfade the other deck is audible
                // but not reported.
                int streamToMeter = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (streamToMeter != 0 && Bass.ChannelIsActive(streamToMeter) == PlaybackState.Playing)
                {
                    _idleVuZeroSent = false;
                    // Leer niveles de audio reales (0.0 a 1.0) mediante BASS
                    int levelInt = Bass.ChannelGetLevel(streamToMeter);
                    // ChannelGetLevel packs left in the low 16 bits and right in the high 16 bits,
                    // each 0–32768. Casting to short turns 32768 into -32768 and Math.Abs restores
                    // it, so a full-scale peak maps to 1.0 and a peak of 16384 to 0.5.
                    short left = (short)(levelInt & 0xFFFF);
                    short right = (short)((levelInt >> 16) & 0xFFFF);

                    float leftNorm = Math.Clamp(Math.Abs((int)left) / 32768f, 0f, 1f);
                    float rightNorm = Math.Clamp(Math.Abs((int)right) / 32768f, 0f, 1f);

                    OnMasterVuLevels?.Invoke(leftNorm, rightNorm);

                    // BASS reports position and length in bytes; both are converted to
                    // milliseconds through the channel's own format.
                    var pos = Bass.ChannelGetPosition(streamToMeter);
                    var len = Bass.ChannelGetLength(streamToMeter);
                    double posMs = Bass.ChannelBytes2Seconds(streamToMeter, pos) * 1000;
                    double lenMs = Bass.ChannelBytes2Seconds(streamToMeter, len) * 1000;

                    var activeTrack = _currentOnAirDeck == ActiveDeck.DeckA ? _trackDeckA : _trackDeckB;
                    // An internet stream is recognised by the track flag or by an http/https path
                    // prefix, the same test LoadAndPlayDeck uses.
                    if (activeTrack != null && (activeTrack.IsInternetStream || (activeTrack.FilePath != null && (activeTrack.FilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || activeTrack.FilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))))
                    {
                        if (activeTrack.DurationMs > 0)
                        {
                            // A known duration replaces the BASS length; e.g. DurationMs 180000
                            // and a position of 180040 ms raise OnTrackFinished once, and later
                            // ticks for the same handle skip it because _durationEndRaisedStream
                            // already holds that handle.
                            lenMs = activeTrack.DurationMs;
                            // Al superar la duración conocida del stream se da la pista por terminada (una vez por stream)
                            if (posMs >= activeTrack.DurationMs && _durationEndRaisedStream != streamToMeter)
                            {
                                _durationEndRaisedStream = streamToMeter;
                                OnTrackFinished?.Invoke(activeTrack);
                            }
                        }
                        else lenMs = 0; // Envía Length = 0 a la UI cuando no se conoce la duración
                    }

                    // Progress is published only while the on-air deck is actually playing.
                    OnPlaybackProgress?.Invoke(_currentOnAirDeck, posMs, lenMs);
                }
                else
                {
                    // Same single idle zero for a deck that has stopped, is paused or has no
                    // stream while _isPlaying is still set.
                    if (!_idleVuZeroSent)
                    {
                        OnMasterVuLevels?.Invoke(0f, 0f);
                        _idleVuZeroSent = true;
                    }
                }
            };
            _meterTimer.Start();
        }

        /// <summary>
        /// Opens the track outside the lock, then swaps it into the deck under _audioLock, seeks
        /// local files to their start point, sets the finish syncs and starts playback with an
        /// optional fade. Returns false for a missing local file or when no stream could be
        /// created. The other deck keeps playing, so a crossfade fades it out separately.
        /// </summary>
        public bool LoadAndPlayDeck(ActiveDeck deck, TrackItem track, double startOffsetMs = 0, int fadeInMs = 0, double speedRatio = 1.0, int normalizeSlideMs = 0, int slideDelayMs = 0)
        {
            // Opening a station may wait seconds on the network, so the stream is opened before
            // the audio lock is taken.
            bool isStream = track.IsInternetStream || (!string.IsNullOrEmpty(track.FilePath) && (track.FilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || track.FilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)));
            // Local files are checked up front; URLs skip the check and fail only when opening
            // them fails.
            if (!isStream && !File.Exists(track.FilePath)) return false;

            int newStream = 0;

            // Carga con cambio de tempo sin alterar el tono (BASS_FX Tempo) para archivos locales
            if (!isStream && speedRatio > 0.85 && speedRatio < 1.15 && Math.Abs(speedRatio - 1.0) > 0.005)
            {
                // A tempo change needs a decoding source: a float decoder is tried first, then a
                // 16-bit one. This path runs only for local files whose ratio lies strictly inside
                // 0.85–1.15 and differs from 1 by more than 0.005; e.g. 1.003 and 1.2 both play at
                // normal speed.
                int tempoStream = Bass.CreateStream(track.FilePath, 0, 0, BassFlags.Float | BassFlags.Decode);
                if (tempoStream == 0)
                    tempoStream = Bass.CreateStream(track.FilePath, 0, 0, BassFlags.Decode);

                if (tempoStream != 0)
                {
                    // FxFreeSource ties the decoder's lifetime to the tempo stream, and AutoFree
                    // releases both once playback ends.
                    newStream = BassFx.TempoCreate(tempoStream, BassFlags.AutoFree | BassFlags.FxFreeSource);
                    if (newStream != 0)
                    {
                        // BASS_FX expects a percentage, for example 1.05 → +5 %. Pitch 0
                        // keeps the original pitch.
                        float tempoPercentage = (float)((speedRatio - 1.0) * 100.0);
                        // e.g. speedRatio 0.95 gives a tempo of -5 %.
                        Bass.ChannelSetAttribute(newStream, ChannelAttribute.Tempo, tempoPercentage);
                        Bass.ChannelSetAttribute(newStream, ChannelAttribute.Pitch, 0f);

                        // Normalización suave del tempo de vuelta al original tras el retardo indicado
                        if (normalizeSlideMs > 500)
                        {
                            // The slide back to 0 % starts after slideDelayMs, or after fadeInMs +
                            // 1000 ms when no delay is given; e.g. fadeInMs 3000 with no delay
                            // waits 4000 ms. Only a normalizeSlideMs above 500 schedules a slide.
                            Task.Delay(slideDelayMs > 0 ? slideDelayMs : (fadeInMs + 1000)).ContinueWith(_ =>
                            {
                                lock (_audioLock)
                                {
                                    // The deck may have been reloaded or stopped during the wait;
                                    // the slide runs only if it still holds this exact handle.
                                    if ((deck == ActiveDeck.DeckA && _streamDeckA == newStream) ||
                                        (deck == ActiveDeck.DeckB && _streamDeckB == newStream))
                                    {
                                        Bass.ChannelSlideAttribute(newStream, ChannelAttribute.Tempo, 0f, normalizeSlideMs, false);
                                    }
                                }
                            });
                        }
                    }
                    else
                    {
                        // With no tempo stream to free it, the decoder is freed here.
                        Bass.StreamFree(tempoStream);
                    }
                }
            }

            // Fallback estándar o carga normal si porcentaje es 1.0 o falla la cadena de TempoCreate
            if (newStream == 0)
            {
                // Internet stream path: first with float output, then with the scheme swapped,
                // then without float output.
                if (isStream)
                {
                    // BassFlags.Float eleva a 32-bits de punto flotante la salida del decodificador del stream,
                    // evitando saturaciones y distorsiones.
                    string streamUrl = track.FilePath;
                    newStream = Bass.CreateStream(streamUrl, 0, BassFlags.Float | BassFlags.AutoFree, null, IntPtr.Zero);

                    if (newStream == 0 && streamUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        var httpUrl = "http://" + streamUrl.Substring(8);
                        newStream = Bass.CreateStream(httpUrl, 0, BassFlags.Float | BassFlags.AutoFree, null, IntPtr.Zero);
                        if (newStream != 0) track.FilePath = httpUrl;
                    }
                    else if (newStream == 0 && streamUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        var httpsUrl = "https://" + streamUrl.Substring(7);
                        newStream = Bass.CreateStream(httpsUrl, 0, BassFlags.Float | BassFlags.AutoFree, null, IntPtr.Zero);
                        if (newStream != 0) track.FilePath = httpsUrl;
                    }

                    // Último fallback básico sin salida en punto flotante
                    if (newStream == 0)
                        newStream = Bass.CreateStream(track.FilePath, 0, BassFlags.AutoFree, null, IntPtr.Zero);

                    if (newStream != 0)
                    {
                        // Syncs are set before playback, and the tags already present on connect
                        // are read at once so the title shows without waiting for the first
                        // change.
                        RegisterStreamMetadataSync(newStream, track);
                        ReadAndDispatchStreamMetadata(newStream, track);
                    }
                }
                else
                {
                    // Local file at normal speed: float output, released automatically when
                    // playback ends.
                    newStream = Bass.CreateStream(track.FilePath, 0, 0, BassFlags.Float | BassFlags.AutoFree);
                }
            }

            // Nothing has been stored yet when opening fails, so returning here leaves the deck as
            // it was.
            if (newStream == 0) return false;

            lock (_audioLock)
            {
                if (deck == ActiveDeck.DeckA)
                {
                    // The old stream is detached from the master DSP before it is freed, so its
                    // ring buffer leaves the encoder mix together with it.
                    if (_streamDeckA != 0) 
                    { 
                        DetachMasterDsp(_streamDeckA);
                        Bass.StreamFree(_streamDeckA); 
                    }
                    _streamDeckA = newStream;
                    // Attached before ChannelPlay below, so the new stream feeds the encoder mix
                    // from its first block.
                    AttachMasterDsp(_streamDeckA);
                    _trackDeckA = track;
                }
                else
                {
                    if (_streamDeckB != 0) 
                    { 
                        DetachMasterDsp(_streamDeckB);
                        Bass.StreamFree(_streamDeckB); 
                    }
                    _streamDeckB = newStream;
                    AttachMasterDsp(_streamDeckB);
                    _trackDeckB = track;
                }

                if (!isStream)
                {
                    // Local files seek to startOffsetMs when positive, otherwise to the track's
                    // CueInMs; e.g. an offset of 0 and CueInMs 1500 start 1.5 s in. Streams are
                    // never seeked.
                    double actualStart = startOffsetMs > 0 ? startOffsetMs : track.CueInMs;
                    if (actualStart > 0)
                    {
                        var posBytes = Bass.ChannelSeconds2Bytes(newStream, actualStart / 1000.0);
                        Bass.ChannelSetPosition(newStream, posBytes);
                    }
                }

                // Cálculo de ganancia / balance
                float baseGainLinear = Math.Abs(track.GainDb) > 0.01 ? Math.Clamp(MathF.Pow(10f, (float)track.GainDb / 20f), 0.1f, 3.5f) : 1f;
                // Track gain in dB becomes a linear factor clamped to 0.1–3.5, and is skipped
                // within 0.01 dB of zero; the product is clamped to 0–2. E.g. GainDb 6 gives about
                // 1.995, and with master 1 and ducking 0.35 the target is about 0.70.
                float targetVol = Math.Clamp(_masterVolume * _duckingVolume * baseGainLinear, 0f, 2.0f);

                // Disparador de fin de pista
                Bass.ChannelSetSync(newStream, SyncFlags.End, 0,
                    (handle, channel, data, user) => { OnTrackFinished?.Invoke(track); }, IntPtr.Zero);

                // Disparador de fin de pista al llegar al CueOut
                if (!isStream && track.CueOutMs > 0)
                {
                    // The cue-out sync is set only when the cue point converts to a byte position
                    // strictly inside the file; e.g. CueOutMs 200000 on a 180 s file is ignored
                    // and the end sync alone finishes the track.
                    var totalLenBytes = Bass.ChannelGetLength(newStream);
                    var cueOutBytes = Bass.ChannelSeconds2Bytes(newStream, track.CueOutMs / 1000.0);
                    if (cueOutBytes > 0 && cueOutBytes < totalLenBytes)
                    {
                        Bass.ChannelSetSync(newStream, SyncFlags.Position, cueOutBytes,
                            (handle, channel, data, user) => { OnTrackFinished?.Invoke(track); }, IntPtr.Zero);
                    }
                }

                // Aplicar Fade-In limpio si se requiere
                if (fadeInMs > 0)
                {
                    // Volume is set to 0 before play so no full-level block is heard before the
                    // slide begins.
                    Bass.ChannelSetAttribute(newStream, ChannelAttribute.Volume, 0f);
                    Bass.ChannelPlay(newStream);
                    Bass.ChannelSlideAttribute(newStream, ChannelAttribute.Volume, targetVol, fadeInMs, false);
                }
                else
                {
                    Bass.ChannelSetAttribute(newStream, ChannelAttribute.Volume, targetVol);
                    Bass.ChannelPlay(newStream);
                }

                // The deck just started becomes on-air even if the other deck is still audible.
                _currentOnAirDeck = deck;
                _isPlaying = true;
                return true;
            }
        }

        /// <summary>
        /// Hooks both the stream metadata event and the Ogg tag change event to one delegate, which
        /// rereads the tags for this track each time either fires.
        /// </summary>
        private void RegisterStreamMetadataSync(int stream, TrackItem track)
        {
            _streamMetaSync = (handle, channel, data, user) =>
            {
                ReadAndDispatchStreamMetadata(channel, track);
            };
            
            // Captura metadatos ICY (Shoutcast/Icecast)
            Bass.ChannelSetSync(stream, SyncFlags.MetadataReceived, 0, _streamMetaSync, IntPtr.Zero);
            // Captura cambios de etiquetas Vorbis en streams OGG
            Bass.ChannelSetSync(stream, SyncFlags.OggChange, 0, _streamMetaSync, IntPtr.Zero);
        }

        /// <summary>
        /// Tries the stream's metadata string first and returns after a StreamTitle match;
        /// otherwise it walks the Ogg comment list. It runs on a BASS sync thread when triggered by
        /// a sync, and any exception is swallowed, leaving the track unchanged.
        /// </summary>
        private void ReadAndDispatchStreamMetadata(int channel, TrackItem track)
        {
            try
            {
                // Tracks with ReadStreamMetadata off keep their stored artist and title.
                if (!track.ReadStreamMetadata) return;
                
                // 1. Intentar leer vía ICY Meta Tags (MP3 / Icecast)
                IntPtr metaPtr = Bass.ChannelGetTags(channel, TagType.META);
                if (metaPtr != IntPtr.Zero)
                {
                    string rawMeta = GetNativeTagString(metaPtr);
                    if (!string.IsNullOrWhiteSpace(rawMeta))
                    {
                        // Captures the text after StreamTitle= up to the next semicolon or the
                        // end, with optional quotes; e.g. StreamTitle='Artist - Song'; yields
                        // Artist - Song. The lazy group stops at the first semicolon, so a title
                        // containing one is cut there.
                        var match = Regex.Match(rawMeta, @"StreamTitle=['""]?(.*?)['""]?(?:;|$)", RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            string rawTitle = match.Groups[1].Value.Trim();
                            ParseAndApplyStreamTitle(track, rawTitle);
                            return;
                        }
                    }
                }

                // 2. Intentar leer vía OGG / Vorbis Internal Tags
                IntPtr oggPtr = Bass.ChannelGetTags(channel, TagType.OGG);
                if (oggPtr != IntPtr.Zero)
                {
                    string? vorbisTitle = null;
                    string? vorbisArtist = null;
                    
                    IntPtr cur = oggPtr;
                    while (true)
                    {
                        // The Ogg tag block is a run of null-terminated strings ending with an
                        // empty one; an empty or null read ends the walk.
                        string tagStr = GetNativeTagString(cur);
                        if (string.IsNullOrEmpty(tagStr)) break;
                        
                        // Later TITLE= or ARTIST= entries overwrite earlier ones, matched without
                        // regard to case.
                        if (tagStr.StartsWith("TITLE=", StringComparison.OrdinalIgnoreCase))
                        {
                            vorbisTitle = tagStr.Substring(6).Trim();
                        }
                        else if (tagStr.StartsWith("ARTIST=", StringComparison.OrdinalIgnoreCase))
                        {
                            vorbisArtist = tagStr.Substring(7).Trim();
                        }
                        
                        // Steps past the string's UTF-8 byte count plus its terminator to reach
                        // the next entry.
                        cur = IntPtr.Add(cur, Encoding.UTF8.GetByteCount(tagStr) + 1);
                    }
                    
                    if (!string.IsNullOrEmpty(vorbisTitle))
                    {
                        // A missing or blank artist falls back to the generic label; without a
                        // title nothing is updated.
                        string cleanArtist = CleanMetadataField(vorbisArtist ?? "Radio Streaming");
                        string cleanTitle = CleanMetadataField(vorbisTitle);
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
        /// Reads a null-terminated byte string of up to 4096 bytes from native memory; a null
        /// pointer or empty string returns null, which callers test with IsNullOrEmpty.
        /// </summary>
        private static string GetNativeTagString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null!;
            int len = 0;
            // Recorrer bytes hasta encontrar \0 (NULL terminador) con límite estricto de seguridad 4KB
            while (Marshal.ReadByte(ptr, len) != 0 && len < 4096) len++;
            if (len == 0) return null!;

            byte[] bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);

            // Strict UTF-8 throws on invalid byte sequences, which selects the Latin-1 fallback;
            // e.g. the single byte E9 is not valid UTF-8 and reads as é in Latin-1.
            try
            {
                // Intentar primero UTF-8 estricto
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch
            {
                // Fallback automático a Latin-1 (ISO-8859-1) si el servidor transmite en ANSI/Latin-1 (común en Icecast)
                return Encoding.Latin1.GetString(bytes);
            }
        }

        /// <summary>
        /// Splits a cleaned title into artist and title at the first separator in list order found
        /// anywhere in it, then writes both to the track and raises OnStreamMetadataChanged.
        /// </summary>
        private void ParseAndApplyStreamTitle(TrackItem track, string rawTitle)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return;

            string cleaned = CleanMetadataField(rawTitle);
            if (string.IsNullOrWhiteSpace(cleaned)) return;

            string newArtist = "Radio Streaming";
            string newTitle = cleaned;

            string[] separators = new[] { " - ", " – ", " — ", " ~ ", " | " };
            // List order decides, not position: for Radio X | Artist - Song, " - " is tried first,
            // so the artist is Radio X | Artist and the title Song.
            string? matchedSeparator = separators.FirstOrDefault(s => cleaned.Contains(s));

            if (matchedSeparator != null)
            {
                // A count of 2 keeps later separators inside the title, e.g. A - B - C gives
                // artist A and title B - C.
                var parts = cleaned.Split(new[] { matchedSeparator }, 2, StringSplitOptions.None);
                string partA = CleanMetadataField(parts[0]);
                string partB = CleanMetadataField(parts[1]);

                // A side that cleans to empty keeps its default: a blank artist stays the generic
                // label and a blank title leaves the whole cleaned string as the title.
                if (!string.IsNullOrWhiteSpace(partA)) newArtist = partA;
                if (!string.IsNullOrWhiteSpace(partB)) newTitle = partB;
            }
            else
            {
                newTitle = cleaned;
            }

            if (string.IsNullOrWhiteSpace(newArtist)) newArtist = "Radio Streaming";
            // Last guard so neither field is ever set to blank.
            if (string.IsNullOrWhiteSpace(newTitle)) newTitle = "Señal en Vivo";

            track.Artist = newArtist;
            track.Title = newTitle;
            OnStreamMetadataChanged?.Invoke(track, newArtist, newTitle);
        }

        /// <summary>
        /// Normalises one metadata field in a fixed order: encoding repair, quote trimming, removal
        /// of invisible characters, leading bracket and keyword prefixes, then edge punctuation.
        /// Blank input returns an empty string.
        /// </summary>
        private static string CleanMetadataField(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            string result = input.Trim();

            // 1. Detección y corrección automática de "Mojibake"
            if (result.Contains("Ã") || result.Contains("ðŸ") || result.Contains("â€") || result.Contains("Â"))
            {
                try
                {
                    // Bajar a Latin-1 raw y subir a UTF-8
                    byte[] latin1Bytes = Encoding.Latin1.GetBytes(result);
                    string utf8Decoded = Encoding.UTF8.GetString(latin1Bytes);
                    if (!utf8Decoded.Contains('\uFFFD'))
                    {
                        result = utf8Decoded;
                    }
                }
                catch { }
            }

            // 2. Eliminar marcadores delimitadores decorativos en los extremos (Quotes/Brackets)
            result = result.Trim(new[] { '\'', '"', '`', '´', '’', '‘', '“', '”', '«', '»' });

            // 3. Eliminar caracteres de control invisibles, NULL, BOM y Replacement Characters
            result = result.Replace("\uFEFF", "") // BOM
                           .Replace("\uFFFE", "") // BOM inverso
                           .Replace("\uFFFD", ""); // Replacement Character de división

            var sb = new StringBuilder(result.Length);
            // Control characters are dropped except tab, which becomes a space; line breaks are
            // removed outright, so the words on either side of one join up.
            foreach (char ch in result)
            {
                if (!char.IsControl(ch))
                {
                    sb.Append(ch);
                }
                else if (ch == ' ' || ch == '\t')
                {
                    sb.Append(' ');
                }
            }
            result = sb.ToString().Trim();

            // 4. Eliminar prefijos entre corchetes o paréntesis al inicio
            result = Regex.Replace(result, @"^\[[^\]]*\]\s*", "");
            // One leading [..] group and then one leading (..) group are removed, e.g. [HD] (Live)
            // Song becomes Song; brackets further into the text stay.
            result = Regex.Replace(result, @"^\([^\)]*\)\s*", "");

            // 5. Eliminar palabras clave institucionales al inicio del título/artista
            result = Regex.Replace(
                result,
                @"^(NOW\s*PLAYING|ON\s*AIR|RADIO|EN\s*VIVO|TRANSMISION)\s*[:\-]\s*",
                "",
                RegexOptions.IgnoreCase
            );

            // 6. Limpiar basura, guiones en transición o decoradores sobrantes en los bordes
            result = result.TrimStart(new[] { '-', '–', '—', '•', '·', '*', '|', '>', ':', '~', '/', '\\', '?', ' ' });
            // The keyword step needs a colon or dash after the word, e.g. NOW PLAYING: Song
            // becomes Song while Radio Song is kept. Edge trimming differs by side: a leading > or
            // a trailing < is removed, e.g. >> Song << becomes Song.
            result = result.TrimEnd(new[] { '-', '–', '—', '•', '·', '*', '|', '<', ':', '~', '/', '\\', '?', ' ' });

            return result.Trim();
        }

        /// <summary>
        /// Returns the louder channel's peak in dBFS, clamped to -90–0, and -90 for a missing,
        /// non-playing or silent deck; e.g. a peak of 16384 gives 20·log10(0.5) ≈ -6.0 dB.
        /// </summary>
        public double GetDeckLevelDb(ActiveDeck deck)
        {
            lock (_audioLock)
            {
                int stream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (stream == 0 || Bass.ChannelIsActive(stream) != PlaybackState.Playing)
                    return -90.0;

                int levelInt = Bass.ChannelGetLevel(stream);
                if (levelInt == -1)
                    return -90.0;

                int left = levelInt & 0xFFFF;
                int right = (levelInt >> 16) & 0xFFFF;
                int peak = Math.Max(left, right);

                // Peaks of 0 or 1 count as silence, which also keeps Log10 away from zero.
                if (peak <= 1)
                    return -90.0;

                double normalized = peak / 32768.0;
                double db = 20.0 * Math.Log10(normalized);
                return Math.Clamp(db, -90.0, 0.0);
            }
        }

        /// <summary>
        /// Detecta mediante FFT la presencia de energía en el rango de frecuencias vocales del deck indicado.
        /// </summary>
        public bool HasActiveVocalEnergy(ActiveDeck deck, float vocalThreshold = 0.035f)
        {
            lock (_audioLock)
            {
                int stream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (stream == 0 || Bass.ChannelIsActive(stream) != PlaybackState.Playing)
                    return false;

                // FFT1024 returns 512 magnitude bins; at 44100 Hz each bin spans about 43 Hz, so
                // bins 7–70 cover roughly 300 Hz to 3 kHz.
                float[] fft = new float[512];
                // A non-positive return means no data was available and counts as no vocal energy.
                if (Bass.ChannelGetData(stream, fft, (int)DataFlags.FFT1024) <= 0)
                    return false;

                // El rango de vocales centrales / cantadas se ubica primordialmente en FFT bins 7 a 70 (aprox. 300 Hz a 2.8 kHz)
                float vocalEnergySum = 0f;
                int startBin = Math.Min(7, fft.Length - 1);
                int endBin = Math.Min(70, fft.Length - 1);
                // The Min guards keep the range inside the array; here it is 64 bins, averaged and
                // compared with the threshold, e.g. a sum of 2.56 averages 0.04, above the 0.035
                // default.
                int samplesCount = (endBin - startBin) + 1;

                for (int i = startBin; i <= endBin; i++)
                {
                    vocalEnergySum += fft[i];
                }

                float averageVocalEnergy = samplesCount > 0 ? vocalEnergySum / samplesCount : 0f;
                return averageVocalEnergy > vocalThreshold;
            }
        }

        /// <summary>
        /// Adds a parametric EQ band to the stream: -15 dB centred on 100 Hz with an 18-semitone
        /// (1.5-octave) width, cutting the lows around that point. Failures are ignored and the
        /// stream plays unfiltered.
        /// </summary>
        private void ApplyBassCutoffToStream(int stream)
        {
            try
            {
                int fxHandle = Bass.ChannelSetFX(stream, EffectType.DXParamEQ, 0);
                if (fxHandle != 0)
                {
                    var parameters = new ManagedBass.DirectX8.DXParamEQParameters
                    {
                        fCenter = 100f,     // Corte en 100 Hz (inicio de graves)
                        fBandwidth = 18f,    // Ancho de banda en semitonos
                        fGain = -15.0f       // Atenuación profunda de -15 dB
                    };
                    Bass.FXSetParameters(fxHandle, parameters);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops a playing deck at once when fadeMs and holdMs are both 0 or less; otherwise it
        /// optionally cuts the lows, waits holdMs, slides the volume to 0 over at least 1200 ms and
        /// frees the stream 80 ms after the slide. A deck that is not playing, paused included, is
        /// left alone.
        /// </summary>
        public void FadeOutAndStopDeck(ActiveDeck deck, int fadeMs = 2500, bool applyBassCutoff = false, int holdMs = 0)
        {
            lock (_audioLock)
            {
                var stream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (stream != 0 && Bass.ChannelIsActive(stream) == PlaybackState.Playing)
                {
                    if (fadeMs <= 0 && holdMs <= 0)
                    {
                        DetachMasterDsp(stream);
                        Bass.ChannelStop(stream);
                        Bass.StreamFree(stream);
                        // Clearing the field marks the deck empty; _isPlaying is not changed.
                        if (deck == ActiveDeck.DeckA) _streamDeckA = 0;
                        else _streamDeckB = 0;
                        return;
                    }

                    // Aplicar atenuación profunda en frecuencias bajas antes del fade si se solicita (Cartuchos puros sin bajos)
                    if (applyBassCutoff)
                    {
                        ApplyBassCutoffToStream(stream);
                    }

                    // Espera previa al fundido si se solicita
                    if (holdMs > 0)
                    {
                        // The delayed fade runs only if the deck still holds the same handle and
                        // is still playing, so reloading the deck during the hold cancels it.
                        Task.Delay(holdMs).ContinueWith(_ =>
                        {
                            lock (_audioLock)
                            {
                                var currentStream = deck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                                if (currentStream == stream && Bass.ChannelIsActive(stream) == PlaybackState.Playing)
                                {
                                    // e.g. holdMs 2000 and fadeMs 500: a 2000 ms wait, a 1200 ms
                                    // fade, and the stream freed about 3280 ms after the call.
                                    int actualFade = Math.Max(1200, fadeMs);
                                    Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, 0f, actualFade);
                                    Task.Delay(actualFade + 80).ContinueWith(_ =>
                                    {
                                        lock (_audioLock)
                                        {
                                            // The field is reset only if it still holds this
                                            // handle, so a stream loaded into the deck in the
                                            // meantime is kept.
                                            DetachMasterDsp(stream);
                                            Bass.ChannelStop(stream);
                                            Bass.StreamFree(stream);
                                            if (deck == ActiveDeck.DeckA && _streamDeckA == stream) _streamDeckA = 0;
                                            if (deck == ActiveDeck.DeckB && _streamDeckB == stream) _streamDeckB = 0;
                                        }
                                    });
                                }
                            }
                        });
                        return;
                    }

                    // Fundido lineal con una duración mínima de 1200 ms
                    int immediateFadeMs = Math.Max(1200, fadeMs);
                    // e.g. fadeMs 2500 slides for 2500 ms and frees at about 2580 ms; fadeMs 300
                    // is raised to 1200.
                    Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, 0f, immediateFadeMs);
                    // The 80 ms margin lets the volume slide finish before the stop.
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
        /// Seeks the on-air deck, clamping negative positions to 0, and raises OnPlaybackProgress
        /// at once so the display moves before the next timer tick.
        /// </summary>
        public void SeekCurrentTrack(double positionMs)
        {
            lock (_audioLock)
            {
                int streamToSeek = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (streamToSeek != 0)
                {
                    var posBytes = Bass.ChannelSeconds2Bytes(streamToSeek, Math.Max(0, positionMs) / 1000.0);
                    Bass.ChannelSetPosition(streamToSeek, posBytes);
                    
                    var len = Bass.ChannelGetLength(streamToSeek);
                    double cur = Bass.ChannelBytes2Seconds(streamToSeek, posBytes) * 1000.0;
                    double total = Bass.ChannelBytes2Seconds(streamToSeek, len) * 1000.0;
                    OnPlaybackProgress?.Invoke(_currentOnAirDeck, cur, total);
                }
            }
        }

        /// <summary>
        /// Frees both decks at once with no fade and clears _isPlaying; the effect, announcement,
        /// audition and microphone lanes keep playing.
        /// </summary>
        public void Stop()
        {
            lock (_audioLock)
            {
                if (_streamDeckA != 0) { DetachMasterDsp(_streamDeckA); Bass.ChannelStop(_streamDeckA); Bass.StreamFree(_streamDeckA); _streamDeckA = 0; }
                if (_streamDeckB != 0) { DetachMasterDsp(_streamDeckB); Bass.ChannelStop(_streamDeckB); Bass.StreamFree(_streamDeckB); _streamDeckB = 0; }
                _isPlaying = false;
            }
        }

        /// <summary>
        /// Toggles pause on the on-air deck only: playing becomes paused, paused resumes, and a
        /// stopped deck is left as it is.
        /// </summary>
        public void Pause()
        {
            lock (_audioLock)
            {
                int streamToPause = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
                if (streamToPause != 0)
                {
                    if (Bass.ChannelIsActive(streamToPause) == PlaybackState.Playing)
                    {
                        Bass.ChannelPause(streamToPause);
                        _isPlaying = false;
                    }
                    else if (Bass.ChannelIsActive(streamToPause) == PlaybackState.Paused)
                    {
                        Bass.ChannelPlay(streamToPause);
                        _isPlaying = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once and does the work on a thread-pool task. A new effect replaces the
        /// previous one, is attached to the master DSP so it reaches the encoder mix, and ducks the
        /// on-air deck to 35 % while music plays.
        /// </summary>
        public void PlayInstantSoundEffect(string filePath, float volume = 1.0f, bool ducking = true)
        {
            if (!File.Exists(filePath)) return;

            Task.Run(() =>
            {
                lock (_audioLock)
                {
                    if (_streamEffects != 0)
                    {
                        DetachMasterDsp(_streamEffects);
                        Bass.StreamFree(_streamEffects);
                    }
                    _streamEffects = Bass.CreateStream(filePath, 0, 0, BassFlags.Float | BassFlags.AutoFree);
                    if (_streamEffects == 0) return;

                    AttachMasterDsp(_streamEffects);
                    // Effect volume is clamped to 0–1 and is not scaled by master volume.
                    Bass.ChannelSetAttribute(_streamEffects, ChannelAttribute.Volume, Math.Clamp(volume, 0f, 1f));

                    if (ducking && _isPlaying)
                    {
                        // Ducking starts before the effect plays so the effect is not heard over
                        // full-level music.
                        ApplyDucking(0.35f, 250);
                    }

                    Bass.ChannelPlay(_streamEffects);

                    // Copied for the callback, since _streamEffects may hold a newer effect by the
                    // time this one ends.
                    int effectStream = _streamEffects;
                    // On end the DSP entry is removed and ducking restored over 450 ms; with
                    // manual ducking on, the restore returns to the manual level.
                    Bass.ChannelSetSync(_streamEffects, SyncFlags.End, 0, (_, _, _, _) =>
                    {
                        lock (_audioLock) { DetachMasterDsp(effectStream); }
                        if (ducking) RestoreDucking(450);
                    });
                }
            });
        }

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
                    // Ducking is restored even when no effect was loaded.
                    RestoreDucking(450);
                }
            });
        }

        /// <summary>
        /// Slides the on-air deck to master × ducking × track gain over at least 50 ms without
        /// taking _audioLock; e.g. fraction 0.35, master 0.8 and gain 1 give 0.28. The stored
        /// fraction also sets the starting level of a deck loaded afterwards.
        /// </summary>
        public void ApplyDucking(float targetFraction, int fadeDownMs = 250)
        {
            _duckingVolume = Math.Clamp(targetFraction, 0.05f, 1.0f);
            int activeStream = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (activeStream != 0)
            {
                var activeTrack = _currentOnAirDeck == ActiveDeck.DeckA ? _trackDeckA : _trackDeckB;
                float gainLinear = activeTrack != null && Math.Abs(activeTrack.GainDb) > 0.01
                    ? Math.Clamp(MathF.Pow(10f, (float)activeTrack.GainDb / 20f), 0.1f, 3.5f) : 1f;
                    
                float finalTarget = Math.Clamp(_masterVolume * _duckingVolume * gainLinear, 0f, 2.0f);
                Bass.ChannelSlideAttribute(activeStream, ChannelAttribute.Volume, finalTarget, Math.Max(50, fadeDownMs));
            }
        }

        /// <summary>
        /// Returns the on-air deck to master × track gain over at least 50 ms.
        /// </summary>
        public void RestoreDucking(int fadeUpMs = 450)
        {
            // While manual ducking is on, the music goes back to the manual level, not to full.
            if (_isManualDucking)
            {
                ApplyDucking(_manualDuckingFraction, fadeUpMs);
                return;
            }
            _duckingVolume = 1.0f;
            int activeStream = _currentOnAirDeck == ActiveDeck.DeckA ? _streamDeckA : _streamDeckB;
            if (activeStream != 0)
            {
                var activeTrack = _currentOnAirDeck == ActiveDeck.DeckA ? _trackDeckA : _trackDeckB;
                float gainLinear = activeTrack != null && Math.Abs(activeTrack.GainDb) > 0.01
                    ? Math.Clamp(MathF.Pow(10f, (float)activeTrack.GainDb / 20f), 0.1f, 3.5f) : 1f;
                    
                float finalTarget = Math.Clamp(_masterVolume * gainLinear, 0f, 2.0f);
                Bass.ChannelSlideAttribute(activeStream, ChannelAttribute.Volume, finalTarget, Math.Max(50, fadeUpMs));
            }
        }

        /// <summary>
        /// Operator-set ducking that RestoreDucking honours, so sound effects and announcements
        /// never lift the music above it.
        /// </summary>
        private bool _isManualDucking = false;
        private float _manualDuckingFraction = 0.25f;

        public bool IsManualDuckingActive => _isManualDucking;
        public float ManualDuckingFraction => _manualDuckingFraction;

        public void ToggleManualDucking(float fraction = 0.25f, int fadeMs = 250)
        {
            SetManualDucking(!_isManualDucking, fraction, fadeMs);
        }

        /// <summary>
        /// Stores the fraction clamped to 0.05–0.95 even when switching off, so the next switch on
        /// reuses it.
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
        /// Changes the manual level; audio moves only when manual ducking is already on, otherwise
        /// only the stored fraction changes.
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
        /// Plays a time announcement on its own lane, replacing any current one, at master volume,
        /// ducking the music to 28 % while a deck plays. Returns false if the file is missing or
        /// cannot be opened.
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

                _streamTimeVoice = Bass.CreateStream(filePath, 0, 0, BassFlags.Float | BassFlags.AutoFree);
                if (_streamTimeVoice == 0) return false;

                AttachMasterDsp(_streamTimeVoice);
                Bass.ChannelSetAttribute(_streamTimeVoice, ChannelAttribute.Volume, _masterVolume);

                if (ducking && _isPlaying)
                {
                    ApplyDucking(0.28f, 250);
                }

                // The local copy lets the end callback detach the handle that ended rather than a
                // newer one.
                int voiceStream = _streamTimeVoice;
                Bass.ChannelSetSync(_streamTimeVoice, SyncFlags.End, 0, (_, _, _, _) =>
                {
                    lock (_audioLock) { DetachMasterDsp(voiceStream); }
                    if (ducking) RestoreDucking(450);
                });

                // The end sync is set before play, so even a very short file cannot end before the
                // sync exists.
                Bass.ChannelPlay(_streamTimeVoice);
                return true;
            }
        }

        public bool IsTimeVoicePlaying()
        {
            lock (_audioLock)
            {
                return _streamTimeVoice != 0 && Bass.ChannelIsActive(_streamTimeVoice) == PlaybackState.Playing;
            }
        }

        /// <summary>
        /// A manual stop does not reach the end sync, so the ducking set by PlayTimeVoiceAudio
        /// stays until RestoreDucking is called.
        /// </summary>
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

        // --- AUDITION ISOLATED LANE (Preview exclusivo del Cue) ---
        public void PlayAudition(string filePath, double startMs = 0, double durationLimitMs = 0)
        {
            // The audition lane is never attached to the master DSP, so it stays out of the
            // encoder mix and master processing, and it does not duck the decks.
            if (!File.Exists(filePath)) return;

            lock (_audioLock)
            {
                if (_streamAudition != 0)
                {
                    Bass.ChannelStop(_streamAudition);
                    Bass.StreamFree(_streamAudition);
                    _streamAudition = 0;
                }

                _streamAudition = Bass.CreateStream(filePath, 0, 0, BassFlags.Float | BassFlags.AutoFree);
                if (_streamAudition == 0) return;

                // Plays at master volume on the current output device, with no track gain.
                Bass.ChannelSetAttribute(_streamAudition, ChannelAttribute.Volume, _masterVolume);

                if (startMs > 0)
                {
                    var posBytes = Bass.ChannelSeconds2Bytes(_streamAudition, startMs / 1000.0);
                    Bass.ChannelSetPosition(_streamAudition, posBytes);
                }

                // Autodetener audio tras la duración límite indicada
                if (durationLimitMs > 0)
                {
                    // The stop point is absolute: startMs 30000 with durationLimitMs 10000 sets a
                    // sync at 40 s, whose callback runs StopAudition and takes _audioLock from a
                    // BASS thread.
                    double stopAtMs = startMs + durationLimitMs;
                    var posBytes = Bass.ChannelSeconds2Bytes(_streamAudition, stopAtMs / 1000.0);
                    Bass.ChannelSetSync(_streamAudition, SyncFlags.Position, posBytes, (_, _, _, _) =>
                    {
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

        public bool IsAuditioning => IsAuditionPlaying();

        public bool IsAuditionPlaying()
        {
            lock (_audioLock)
            {
                return _streamAudition != 0 && Bass.ChannelIsActive(_streamAudition) == PlaybackState.Playing;
            }
        }

        /// <summary>
        /// Returns 0 with no audition loaded; the position counts from the file start, not from
        /// startMs.
        /// </summary>
        public double GetAuditionPositionMs()
        {
            lock (_audioLock)
            {
                if (_streamAudition == 0) return 0;
                long posBytes = Bass.ChannelGetPosition(_streamAudition);
                return Bass.ChannelBytes2Seconds(_streamAudition, posBytes) * 1000.0;
            }
        }

        /// <summary>
        /// Detección de BPM mediante BassFx.BPMDecodeGet (algoritmo nativo de BASS_FX).
        /// </summary>
        public static double DetectBpmWithBassFx(string filePath)
        {
            // Static and independent of the singleton, so the DLL path is set here in case the
            // engine has never been created.
            EnsureNativeLibraries();

            // Returns 0 for a missing file or any failure, which callers read as an unknown tempo.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return 0;

            // Usar carril decodificador secundario para el análisis sin interrumpir el audio al aire
            int decStream = Bass.CreateStream(filePath, 0, 0, BassFlags.Decode | BassFlags.Float);
            if (decStream == 0)
                decStream = Bass.CreateStream(filePath, 0, 0, BassFlags.Decode);
            if (decStream == 0) return 0;

            try
            {
                // Rango de detección: 60 (palabra baja) a 180 BPM (palabra alta)
                int minMaxBpm = 60 | (180 << 16);

                double totalLength = Bass.ChannelBytes2Seconds(decStream, Bass.ChannelGetLength(decStream));
                // Skips the first 5 s of files longer than 10 s and stops at 65 s; e.g. a 200 s
                // file is analysed from 5 to 65 s, a 30 s file from 5 to 30 s, an 8 s file from 0
                // to 8 s.
                double startSec = totalLength > 10.0 ? 5.0 : 0.0;
                double endSec = totalLength > 65.0 ? 65.0 : totalLength;

                double bpm = BassFx.BPMDecodeGet(decStream, startSec, endSec, minMaxBpm, BassFlags.Default, null, IntPtr.Zero);

                if (bpm > 0)
                {
                    // Rounded to one decimal, e.g. 127.964 becomes 128.0.
                    bpm = Math.Round(bpm, 1);
                    return bpm;
                }
            }
            catch (Exception) { }
            finally
            {
                // The decoder is freed on every path out of the try, exceptions included.
                Bass.StreamFree(decStream);
            }

            return 0;
        }

        /// <summary>
        /// Obtiene la lista de tarjetas/salidas de audio disponibles en el sistema operativo Windows.
        /// </summary>
        public static List<AudioDeviceInfo> GetOutputDevices()
        {
            // The -1 entry stands for the system default device; devices found are listed after
            // it.
            EnsureNativeLibraries();

            var list = new List<AudioDeviceInfo>();
            // Dispositivo predeterminado de Windows ubicado en el índice -1
            list.Add(new AudioDeviceInfo
            {
                Index = -1,
                Name = "Predeterminado de Windows (Master Default)",
                IsDefault = true,
                IsEnabled = true
            });

            // Enumeration errors are swallowed, so the list always holds at least the default
            // entry.
            try
            {
                int count = Bass.DeviceCount;
                // Output device 0 in BASS is the no-sound device, so the loop starts at 1.
                for (int i = 1; i < count; i++)
                {
                    if (Bass.GetDeviceInfo(i, out DeviceInfo info))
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
            catch { }

            return list;
        }

        /// <summary>
        /// Obtiene la lista de interfaces de entrada/micrófonos disponibles en el sistema operativo Windows.
        /// </summary>
        public static List<AudioDeviceInfo> GetInputDevices()
        {
            EnsureNativeLibraries();

            var list = new List<AudioDeviceInfo>();
            // Dispositivo de entrada por defecto del sistema Windows ubicado en el índice -1
            list.Add(new AudioDeviceInfo
            {
                Index = -1,
                Name = "Predeterminado del Sistema (Entrada / Micrófono / WebRTC)",
                IsDefault = true,
                IsEnabled = true
            });

            // Same swallowing as for outputs; the default entry always stays first.
            try
            {
                int count = Bass.RecordingDeviceCount;
                // Recording devices are numbered from 0, so every one is listed.
                for (int i = 0; i < count; i++)
                {
                    if (Bass.RecordGetDeviceInfo(i, out DeviceInfo info))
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
            catch { }

            return list;
        }

        public AudioRoutingMode WebRtcRoutingMode => _webRtcRoutingMode;

        /// <summary>
        /// Read by ProcessMixMinusAudio on each call without locking.
        /// </summary>
        public bool EchoCancellationEnabled
        {
            get => _echoCancellationEnabled;
            set => _echoCancellationEnabled = value;
        }

        /// <summary>
        /// Inicializa y configura los carriles de reproducción en vivo ManagedBass Push Streams
        /// para recibir audio del micrófono externo remoto (OnAir y Cue Local).
        /// </summary>
        public bool EnsureWebRtcStream(int sampleRate = 48000, int channels = 2)
        {
            // Creates or recreates the two microphone push lanes; a lane is replaced only when
            // missing or stopped, so a paused or playing lane keeps its handle. Both lanes share
            // one sample rate and channel count, and BassFlags.Float makes pushed data count as
            // 32-bit float samples.
            lock (_audioLock)
            {
                bool onAirActive = _streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) != PlaybackState.Stopped;
                bool cueActive = _streamWebRtcCue != 0 && Bass.ChannelIsActive(_streamWebRtcCue) != PlaybackState.Stopped;

                // Fast path when both lanes exist and neither is stopped.
                if (onAirActive && cueActive) return true;

                // 1. Carril OnAir (hacia Mezcla Principal con Fader principal y ducking)
                if (_streamWebRtc == 0 || Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Stopped)
                {
                    if (_streamWebRtc != 0)
                    {
                        // A stopped lane is detached and freed before a new one replaces it.
                        DetachMasterDsp(_streamWebRtc);
                        Bass.StreamFree(_streamWebRtc);
                    }

                    _streamWebRtc = Bass.CreateStream(sampleRate, channels, BassFlags.Float, StreamProcedureType.Push);
                    if (_streamWebRtc != 0)
                    {
                        AttachMasterDsp(_streamWebRtc);
                        // Only the lane matching the routing mode starts audible; both still play,
                        // so data pushed to the silent one is consumed.
                        float initialVol = _webRtcRoutingMode == AudioRoutingMode.OnAir ? 1f : 0f;
                        Bass.ChannelSetAttribute(_streamWebRtc, ChannelAttribute.Volume, initialVol);
                        Bass.ChannelPlay(_streamWebRtc);
                    }
                }

                // 2. Carril Cue Local (hacia Auriculares / Cue Output dedicado del sistema)
                if (_streamWebRtcCue == 0 || Bass.ChannelIsActive(_streamWebRtcCue) == PlaybackState.Stopped)
                {
                    if (_streamWebRtcCue != 0)
                    {
                        // The cue lane never gets a master DSP, so it stays out of the encoder
                        // mix.
                        Bass.StreamFree(_streamWebRtcCue);
                    }

                    _streamWebRtcCue = Bass.CreateStream(sampleRate, channels, BassFlags.Float, StreamProcedureType.Push);
                    if (_streamWebRtcCue != 0)
                    {
                        // Enrutar a la salida dedicada de "Cue / Monitoreo" configurada por el ingeniero
                        try
                        {
                            // The configured cue device is matched by name against the output
                            // list; no match, or the default entry at -1, leaves the lane on the
                            // current device.
                            string cueDevName = AppStationSettings.GetCueOutputDevice();
                            var devices = GetOutputDevices();
                            var targetDev = devices.FirstOrDefault(d => d.Name.Equals(cueDevName, StringComparison.OrdinalIgnoreCase));
                            if (targetDev != null && targetDev.Index >= 0)
                            {
                                // The cue device is initialised before the lane is moved to it,
                                // since a channel can only be assigned to an initialised device.
                                // Init also makes it this thread's current device, so the one
                                // before it is set back and later streams stay on the master.
                                int currentDevice = Bass.CurrentDevice;
                                Bass.Init(targetDev.Index, sampleRate, DeviceInitFlags.Default, IntPtr.Zero);
                                Bass.ChannelSetDevice(_streamWebRtcCue, targetDev.Index);
                                Bass.CurrentDevice = currentDevice;
                            }
                        }
                        catch { }

                        float initialVolCue = _webRtcRoutingMode == AudioRoutingMode.Cue ? 1f : 0f;
                        Bass.ChannelSetAttribute(_streamWebRtcCue, ChannelAttribute.Volume, initialVolCue);
                        Bass.ChannelPlay(_streamWebRtcCue);
                    }
                }

                // True when at least one lane exists, even if the other could not be created.
                return _streamWebRtc != 0 || _streamWebRtcCue != 0;
            }
        }

        /// <summary>
        /// Ruteo fluido de micrófono OnAir o Cue con fundido cruzado en caliente (Zero-Corte).
        /// </summary>
        public void RouteWebRtcAudio(AudioRoutingMode mode, int crossfadeMs = 100)
        {
            lock (_audioLock)
            {
                // The mode is stored before the lanes are ensured, so a lane created here starts
                // at the new mode's volume.
                _webRtcRoutingMode = mode;

                EnsureWebRtcStream(48000, 2);

                // The crossfade lasts at least 50 ms, e.g. 20 becomes 50; both slides start
                // together, so the microphone moves between outputs without a gap.
                int fadeTime = Math.Max(50, crossfadeMs);
                if (mode == AudioRoutingMode.OnAir)
                {
                    // Subir OnAir (al 100%) y bajar Cue (al 0%) en simultáneo
                    if (_streamWebRtc != 0)
                    {
                        Bass.ChannelPlay(_streamWebRtc); // Reactivar reproducción si estaba caído
                        Bass.ChannelSlideAttribute(_streamWebRtc, ChannelAttribute.Volume, 1.0f, fadeTime);
                    }
                    if (_streamWebRtcCue != 0)
                    {
                        Bass.ChannelSlideAttribute(_streamWebRtcCue, ChannelAttribute.Volume, 0.0f, fadeTime);
                    }
                }
                else
                {
                    // Bajar OnAir (al 0%) y subir Cue (al 100%)
                    if (_streamWebRtc != 0)
                    {
                        Bass.ChannelSlideAttribute(_streamWebRtc, ChannelAttribute.Volume, 0.0f, fadeTime);
                    }
                    if (_streamWebRtcCue != 0)
                    {
                        Bass.ChannelPlay(_streamWebRtcCue);
                        Bass.ChannelSlideAttribute(_streamWebRtcCue, ChannelAttribute.Volume, 1.0f, fadeTime);
                    }
                }
            }
        }

        /// <summary>
        /// Inyecta datos de audio en los carriles OnAir y Cue de BASS.
        /// </summary>
        public bool FeedWebRtcAudioData(byte[] buffer, int length)
        {
            // Rejects null or empty input; lanes are created on first use at 48000 Hz stereo.
            if (buffer == null || length <= 0) return false;
            lock (_audioLock)
            {
                if (_streamWebRtc == 0 && _streamWebRtcCue == 0)
                {
                    if (!EnsureWebRtcStream(48000, 2)) return false;
                }

                // The same bytes go to both lanes and routing is done only by their volumes; the
                // result is true if either lane accepted the data, since StreamPutData returns -1
                // on failure.
                bool fed = false;
                // Enviar a carril OnAir Main
                if (_streamWebRtc != 0)
                {
                    int pushedMain = Bass.StreamPutData(_streamWebRtc, buffer, length);
                    if (pushedMain >= 0) fed = true;
                }
                // Enviar simultáneamente a carril Cue Local (Auriculares/Monitoreo)
                if (_streamWebRtcCue != 0)
                {
                    int pushedCue = Bass.StreamPutData(_streamWebRtcCue, buffer, length);
                    if (pushedCue >= 0) fed = true;
                }

                return fed;
            }
        }

        /// <summary>
        /// Atenuador en tiempo real para la cancelación de eco (VoIP).
        /// Procesa el audio PCM de 16 bits del micrófono remoto antes de enviarlo al cliente WebRTC.
        /// Mientras hay reproducción al aire, atenúa el micrófono aproximadamente un 20%.
        /// </summary>
        public int ProcessMixMinusAudio(byte[] inputBuffer, int length, byte[] outputBuffer)
        {
            if (inputBuffer == null || length <= 0 || outputBuffer == null) return 0;
            // Length is clipped to the output buffer's size, so nothing is written past its end.
            int actualLength = Math.Min(length, outputBuffer.Length);

            // Disabled: a plain copy of the clipped length.
            if (!_echoCancellationEnabled)
            {
                Buffer.BlockCopy(inputBuffer, 0, outputBuffer, 0, actualLength);
                return actualLength;
            }

            lock (_audioLock)
            {
                // The buffer is read as signed 16-bit samples, two bytes each, in machine byte
                // order, little-endian on x86 and x64.
                int sampleCount = actualLength / 2;
                
                // Ducking adaptativo VoIP: activo sólo mientras hay reproducción al aire
                float adaptiveVocalGuardFraction = _isPlaying ? 0.82f : 0.0f;

                // While a deck plays, each sample drops by 0.25 × 0.82 = 20.5 %, e.g. 10000
                // becomes 7950 and -10000 becomes -7950; with nothing playing, samples pass
                // through unchanged.
                for (int i = 0; i < sampleCount; i++)
                {
                    int idx = i * 2;
                    short micSample = BitConverter.ToInt16(inputBuffer, idx);

                    // Reducción sonora calibrada para no apagar las voces del locutor remoto
                    if (adaptiveVocalGuardFraction > 0)
                    {
                        micSample = (short)Math.Clamp((int)(micSample - (micSample * 0.25f * adaptiveVocalGuardFraction)), -32768, 32767);
                    }

                    byte[] micBytes = BitConverter.GetBytes(micSample);
                    outputBuffer[idx] = micBytes[0];
                    outputBuffer[idx + 1] = micBytes[1];
                }

                return actualLength;
            }
        }

        /// <summary>
        /// Fundido de entrada lineal (WebRTC Intro / Fade-In).
        /// </summary>
        public void FadeInWebRtcStream(int fadeInMs = 500)
        {
            // Ensures the lanes exist, then restarts the OnAir lane from silence to full over at
            // least 200 ms regardless of routing mode; the cue lane is not touched.
            lock (_audioLock)
            {
                EnsureWebRtcStream(48000, 2);
                if (_streamWebRtc != 0)
                {
                    Bass.ChannelSetAttribute(_streamWebRtc, ChannelAttribute.Volume, 0f);
                    Bass.ChannelPlay(_streamWebRtc);
                    Bass.ChannelSlideAttribute(_streamWebRtc, ChannelAttribute.Volume, 1.0f, Math.Max(200, fadeInMs));
                }
            }
        }

        public void FadeOutWebRtcStream(int fadeOutMs = 1000)
        {
            lock (_audioLock)
            {
                // Fades last at least 300 ms, and each lane is freed 50 ms after its fade only if
                // the field still holds that handle; a later EnsureWebRtcStream then creates fresh
                // lanes.
                int fadeTime = Math.Max(300, fadeOutMs);

                if (_streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Playing)
                {
                    int stream = _streamWebRtc;
                    Bass.ChannelSlideAttribute(stream, ChannelAttribute.Volume, 0f, fadeTime);
                    Task.Delay(fadeTime + 50).ContinueWith(_ =>
                    {
                        lock (_audioLock)
                        {
                            if (_streamWebRtc == stream)
                            {
                                DetachMasterDsp(stream);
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
                    Bass.ChannelSlideAttribute(streamCue, ChannelAttribute.Volume, 0f, fadeTime);
                    Task.Delay(fadeTime + 50).ContinueWith(_ =>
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
        /// Stops and frees both microphone lanes at once, without fading.
        /// </summary>
        public void StopWebRtcStream()
        {
            lock (_audioLock)
            {
                if (_streamWebRtc != 0)
                {
                    DetachMasterDsp(_streamWebRtc);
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

        public void GetWebRtcVuLevels(out float left, out float right)
        {
            left = 0f;
            right = 0f;
            lock (_audioLock)
            {
                // Meters the OnAir lane when it exists, otherwise the cue lane; both are fed the
                // same data.
                int stream = _streamWebRtc != 0 ? _streamWebRtc : _streamWebRtcCue;
                if (stream == 0 || Bass.ChannelIsActive(stream) != PlaybackState.Playing) return;

                int levelInt = Bass.ChannelGetLevel(stream);
                if (levelInt != -1)
                {
                    // Same level unpacking as the meter timer: low word left, high word right, and
                    // -1 means the call failed.
                    short l = (short)(levelInt & 0xFFFF);
                    short r = (short)((levelInt >> 16) & 0xFFFF);
                    left = Math.Clamp(Math.Abs((int)l) / 32768f, 0f, 1f);
                    right = Math.Clamp(Math.Abs((int)r) / 32768f, 0f, 1f);
                }
            }
        }

        public void GetWebRtcCueVuLevels(out float left, out float right)
        {
            left = 0f;
            right = 0f;
            lock (_audioLock)
            {
                if (_streamWebRtcCue == 0 || Bass.ChannelIsActive(_streamWebRtcCue) != PlaybackState.Playing) return;

                int levelInt = Bass.ChannelGetLevel(_streamWebRtcCue);
                if (levelInt != -1)
                {
                    short l = (short)(levelInt & 0xFFFF);
                    short r = (short)((levelInt >> 16) & 0xFFFF);
                    left = Math.Clamp(Math.Abs((int)l) / 32768f, 0f, 1f);
                    right = Math.Clamp(Math.Abs((int)r) / 32768f, 0f, 1f);
                }
            }
        }

        public bool IsWebRtcStreamPlaying()
        {
            lock (_audioLock)
            {
                return (_streamWebRtc != 0 && Bass.ChannelIsActive(_streamWebRtc) == PlaybackState.Playing)
                    || (_streamWebRtcCue != 0 && Bass.ChannelIsActive(_streamWebRtcCue) == PlaybackState.Playing);
            }
        }

        /// <summary>
        /// Guards _activeDsps and pairs each attach with its detach; the mixer thread reads
        /// _streamBuffers without it, which is why that map is concurrent.
        /// </summary>
        private readonly object _dspLock = new object();
        /// <summary>
        /// Maps a stream handle to its DSP handle so DetachMasterDsp can remove the right DSP.
        /// </summary>
        private readonly Dictionary<int, int> _activeDsps = new Dictionary<int, int>();
        /// <summary>
        /// One ring buffer per attached stream, filled by the DSP callback and drained by the mixer
        /// thread.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, StreamSampleBuffer> _streamBuffers = new System.Collections.Concurrent.ConcurrentDictionary<int, StreamSampleBuffer>();
        private readonly DSPProcedure _masterDspProcedure;
        private System.Threading.Thread? _mixerThread;
        /// <summary>
        /// volatile so the mixer loop sees Dispose's write without a lock.
        /// </summary>
        private volatile bool _isDisposed = false;

        /// <summary>
        /// Fixed-size ring of float samples with one writer, the DSP callback, and one reader, the
        /// mixer; every call takes the buffer's own lock.
        /// </summary>
        private class StreamSampleBuffer
        {
            private readonly object _lock = new object();
            /// <summary>
            /// True for a stream opened without BassFlags.Float, whose DSP blocks hold 16-bit
            /// samples.
            /// </summary>
            public bool Int16Samples { get; init; }
            /// <summary>
            /// 88200 floats: one second of interleaved stereo at 44100 Hz.
            /// </summary>
            private readonly float[] _buffer = new float[44100 * 2]; // 1 segundo de holgura estéreo float
            private int _readPos = 0;
            private int _writePos = 0;
            private int _count = 0;

            public void Write(float[] samples, int offset, int length)
            {
                lock (_lock)
                {
                    for (int i = 0; i < length; i++)
                    {
                        // When full, the read position moves one sample for each new sample, so
                        // the reader loses the oldest data; e.g. writing 100 samples into a full
                        // buffer drops the 100 oldest.
                        if (_count >= _buffer.Length)
                        {
                            // Buffer desbordado (overrun): descartar muestra más antigua
                            _readPos = (_readPos + 1) % _buffer.Length;
                            _count--;
                        }
                        _buffer[_writePos] = samples[offset + i];
                        _writePos = (_writePos + 1) % _buffer.Length;
                        _count++;
                    }
                }
            }

            public int Read(float[] output, int offset, int length)
            {
                lock (_lock)
                {
                    // Returns fewer samples than asked when less is queued; the mixer clears its
                    // temp array beforehand, so the rest reads as silence.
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

            public int Available
            {
                get
                {
                    lock (_lock) { return _count; }
                }
            }
        }

        /// <summary>
        /// Registers the shared DSP callback once per stream, passing the handle as user data, and
        /// creates the stream's ring buffer with the sample format read from its channel flags. A
        /// zero handle or an already attached stream is ignored.
        /// </summary>
        private void AttachMasterDsp(int stream)
        {
            if (stream == 0) return;
            lock (_dspLock)
            {
                if (_activeDsps.ContainsKey(stream)) return;
                var dspHandle = Bass.ChannelSetDSP(stream, _masterDspProcedure, (IntPtr)stream, 0);
                if (dspHandle != 0)
                {
                    _activeDsps[stream] = dspHandle;
                    // A stream opened without BassFlags.Float gives the DSP 16-bit samples.
                    _streamBuffers[stream] = new StreamSampleBuffer { Int16Samples = (Bass.ChannelGetInfo(stream).Flags & BassFlags.Float) == 0 };
                }
            }
        }

        /// <summary>
        /// Removes the DSP and the ring buffer; the buffer goes even if no DSP was recorded, and
        /// unknown handles are ignored.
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
                _streamBuffers.TryRemove(stream, out _);
            }
        }

        /// <summary>
        /// Runs on BASS's playback thread for every attached stream. It reads the buffer as 32-bit
        /// floats, or as 16-bit samples for a stream created without BassFlags.Float. The
        /// processed samples are written back in place, which makes the processing audible on the
        /// device, and a copy is queued for the encoder mix.
        /// </summary>
        private void MasterDspCallback(int handle, int channel, IntPtr buffer, int length, IntPtr user)
        {
            if (length <= 0) return;
            // For float streams a sample is 4 bytes, e.g. a 4096-byte block is 1024 floats.
            // Streams without a ring buffer, such as audition or the microphone cue lane, are left
            // untouched.
            int samples = length / sizeof(float);
            if (samples <= 0) return;

            if (_streamBuffers.TryGetValue(channel, out var sampleBuffer))
            {
                // A 16-bit stream's block holds 2 bytes a sample: it is read as shorts, processed
                // as floats and written back as shorts.
                short[]? pcm = sampleBuffer.Int16Samples ? new short[length / 2] : null;
                // For 16-bit blocks the count comes from 2 bytes a sample: 4096 bytes give 2048
                // samples, scaled by 1/32768 so 16384 reads as 0.5.
                if (pcm != null) samples = pcm.Length;
                var floatBuffer = new float[samples];
                if (pcm == null) Marshal.Copy(buffer, floatBuffer, 0, samples);
                else
                {
                    Marshal.Copy(buffer, pcm, 0, samples);
                    for (int i = 0; i < samples; i++) floatBuffer[i] = pcm[i] / 32768f;
                }

                // Aplicar procesamiento en tiempo real de DspMasterProcessor
                DspMasterProcessor.Instance.ProcessInterleavedStereo(floatBuffer, 0, samples);

                // Escribir samples procesados de vuelta al buffer DSP de BASS (modificar samples in-place)
                if (pcm == null) Marshal.Copy(floatBuffer, 0, buffer, samples);
                else
                {
                    // Back to 16 bits with clamping, so a processed 1.2 saturates at 32767 instead
                    // of wrapping.
                    for (int i = 0; i < samples; i++) pcm[i] = (short)Math.Clamp((int)(floatBuffer[i] * 32768f), short.MinValue, short.MaxValue);
                    Marshal.Copy(pcm, 0, buffer, samples);
                }

                // Copiar a cola circular para el mezclador simultáneo
                sampleBuffer.Write(floatBuffer, 0, samples);
            }
        }

        /// <summary>
        /// Starts a single background thread at above-normal priority; as a background thread it
        /// does not keep the process alive.
        /// </summary>
        private void StartMasterMixerThread()
        {
            if (_mixerThread != null) return;
            _mixerThread = new System.Threading.Thread(RunMasterAudioMixerLoop)
            {
                Name = "BassMasterAudioMixerThread",
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.AboveNormal
            };
            _mixerThread.Start();
        }

        private void RunMasterAudioMixerLoop()
        {
            // Buffer de 20ms @ 44.1kHz estéreo = 882 frames * 2 channels = 1764 floats / 3528 bytes
            float[] master = new float[1764];
            float[] temp = new float[1764];
            // Two bytes per sample, so each published block is 3528 bytes of interleaved 16-bit
            // stereo.
            byte[] pcmBytes = new byte[1764 * 2];

            // Mantener reloj monótono ultra preciso mediante Stopwatch
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Ticks are scheduled against the stopwatch, so a late wake shortens the next wait
            // instead of pushing every later block back.
            long nextTick = sw.ElapsedMilliseconds + 20;

            while (!_isDisposed)
            {
                // Idles while no stream is attached and there is no subscriber or no active
                // encoder, checking every 50 ms and resetting the schedule. With no streams but an
                // active encoder, silent blocks still go out every 20 ms.
                if (_streamBuffers.IsEmpty && (OnMasterPcmChunk == null || MultiStreamingService.Instance.ActiveEncodersCount == 0))
                {
                    System.Threading.Thread.Sleep(50);
                    nextTick = sw.ElapsedMilliseconds + 20;
                    continue;
                }

                // Esperar precisamente los 20ms sincronizados con el cronómetro (evita jitter y drift de Thread.Sleep)
                long currentTick = sw.ElapsedMilliseconds;
                int waitMs = (int)(nextTick - currentTick);
                if (waitMs > 0)
                {
                    System.Threading.Thread.Sleep(waitMs);
                }
                nextTick += 20;

                // Prevenir cascada de retardo acumulado si la CPU se bloquea
                if (sw.ElapsedMilliseconds > nextTick + 100)
                {
                    // Once more than 100 ms behind, the schedule restarts from now and drops the
                    // missed ticks instead of running them back to back; e.g. after a 300 ms stall
                    // one block goes out, then normal pacing resumes.
                    nextTick = sw.ElapsedMilliseconds + 20;
                }

                Array.Clear(master, 0, 1764);
                bool hasActiveAudio = false;

                // Each buffer adds up to 1764 samples, summed index by index with no resampling; a
                // buffer holding less adds only what it has.
                foreach (var kvp in _streamBuffers)
                {
                    var sampleBuffer = kvp.Value;
                    if (sampleBuffer.Available > 0)
                    {
                        Array.Clear(temp, 0, 1764);
                        int read = sampleBuffer.Read(temp, 0, 1764);
                        if (read > 0)
                        {
                            hasActiveAudio = true;
                            for (int i = 0; i < read; i++)
                            {
                                master[i] += temp[i];
                            }
                        }
                    }
                }

                if (hasActiveAudio)
                {
                    // Aplicar limitador de seguridad final a la salida maestra mezclada
                    DspMasterProcessor.Instance.ApplyMasterStreamingLimiter(master, 0, 1764);

                    // Convertir Float32 estéreo mezclado/limitado → PCM_16 Signed LE
                    for (int i = 0; i < 1764; i++)
                    {
                        float clamped = Math.Clamp(master[i], -1f, 1f);
                        // Clamped to ±1 and scaled by 32767, e.g. 0.5 becomes 16383, then written
                        // low byte first.
                        short s16 = (short)Math.Clamp((int)(clamped * 32767f), short.MinValue, short.MaxValue);
                        pcmBytes[i * 2] = (byte)(s16 & 0xFF);
                        pcmBytes[i * 2 + 1] = (byte)((s16 >> 8) & 0xFF);
                    }
                }
                else
                {
                    // A tick with no audio still publishes a silent block, so listeners keep a
                    // steady 20 ms cadence.
                    Array.Clear(pcmBytes, 0, 3528);
                }

                // Despachar el bloque PCM a los suscriptores de OnMasterPcmChunk
                try
                {
                    // Subscriber exceptions are swallowed so one failing listener cannot stop the
                    // loop.
                    OnMasterPcmChunk?.Invoke(pcmBytes, 3528);
                }
                catch { }
            }
        }

        /// <summary>
        /// Signals the mixer loop to end, stops the meter timer, then frees every lane and releases
        /// BASS if it was initialised. Handle fields are not reset and Lazy&lt;T&gt; will not build
        /// a second instance, so the engine stays unusable afterwards.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            _meterTimer?.Stop();
            _meterTimer?.Dispose();

            lock (_audioLock)
            {
                if (_streamDeckA != 0) { DetachMasterDsp(_streamDeckA); Bass.StreamFree(_streamDeckA); }
                if (_streamDeckB != 0) { DetachMasterDsp(_streamDeckB); Bass.StreamFree(_streamDeckB); }
                if (_streamEffects != 0) { DetachMasterDsp(_streamEffects); Bass.StreamFree(_streamEffects); }
                if (_streamTimeVoice != 0) { DetachMasterDsp(_streamTimeVoice); Bass.StreamFree(_streamTimeVoice); }
                if (_streamAudition != 0) { Bass.StreamFree(_streamAudition); }
                if (_streamWebRtc != 0) { DetachMasterDsp(_streamWebRtc); Bass.StreamFree(_streamWebRtc); }
                if (_streamWebRtcCue != 0) { Bass.StreamFree(_streamWebRtcCue); }

                // Bass.Free releases the output device along with any handles still open on it.
                if (_isInitialized) Bass.Free();
            }
        }
    }
}
