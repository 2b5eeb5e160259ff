// Stand-in for ManagedBass (the BASS audio library's .NET wrapper), written for this project: the
// decoders behind the streams. WAV (PCM 8/16/24/32-bit, float) is read here, MP3 (MPEG 1/2/2.5
// layers I-III) through NLayer; other formats are refused, as BASS does without add-ons. Push and
// URL streams read from a FIFO that StreamPutData or a download thread fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NLayer;

namespace ManagedBass
{
    /// <summary>Interleaved float frames; positions and lengths in frames (-1 = unknown).</summary>
    internal interface ISource : IDisposable
    {
        int Freq { get; }
        int Chans { get; }
        long Length { get; }
        long Position { get; }
        /// <summary>True once a read came up short because the data is over.</summary>
        bool Ended { get; }
        int Read(float[] buffer, int frames);
        bool Seek(long frame);
    }

    internal static class Sources
    {
        /// <summary>A file stream: WAV or MP3 by its content, else null.</summary>
        public static ISource? Open(Stream s)
        {
            try
            {
                var head = new byte[12];
                s.ReadAtLeast(head, head.Length, false);
                s.Position = 0;
                if (IsWav(head)) return WavSource.Open(s);
                // MP3 files are read whole and decoded frame by frame (see Mp3Source).
                var data = new byte[s.Length];
                s.ReadExactly(data);
                s.Dispose();
                // Anything that is not RIFF/WAVE goes to the MP3 reader, so OGG Vorbis and AIFF
                // files give null here, unlike BASS, which decodes both without add-ons.
                return Mp3Source.Open(data);
            }
            catch (Exception)
            {
                // Data the decoders cannot follow is refused like an unknown format.
                return null;
            }
        }

        public static bool IsWav(byte[] h) => h.Length >= 12 && Encoding.ASCII.GetString(h, 0, 4) == "RIFF" && Encoding.ASCII.GetString(h, 8, 4) == "WAVE";

        /// <summary>Opens an http(s) URL (following one playlist when NetPlaylist asks) and returns the
        /// stream handle, or 0.</summary>
        public static int OpenUrl(string url, BassFlags flags, DownloadProcedure? download, IntPtr user, bool inPlaylist = false)
        {
            // Only http and https URLs are opened here; BASS also streams ftp URLs.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return 0;
            var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromMilliseconds(Bass.NetTimeOut) }) { Timeout = Timeout.InfiniteTimeSpan };
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", Bass.NetAgent);
                request.Headers.TryAddWithoutValidation("Icy-MetaData", "1");
                using var headerTimeout = new CancellationTokenSource(Bass.NetTimeOut);
                var response = http.Send(request, HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token);
                if (!response.IsSuccessStatusCode) { http.Dispose(); return 0; }
                string type = response.Content.Headers.ContentType?.MediaType ?? "";
                var body = response.Content.ReadAsStream();

                // Only M3U and PLS playlists, recognised by their Content-Type, are followed here;
                // BASS also reads WPL, ASX and XSPF playlists.
                if (Bass.NetPlaylist != 0 && !inPlaylist && (type.Contains("mpegurl") || type.Contains("scpls")))
                {
                    string text = new StreamReader(body).ReadToEnd();
                    http.Dispose();
                    foreach (var raw in text.Split('\n'))
                    {
                        string line = raw.Trim();
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("File", StringComparison.OrdinalIgnoreCase) && eq > 0) line = line[(eq + 1)..];
                        if (line.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return OpenUrl(line, flags, download, user, true);
                    }
                    return 0;
                }

                int metaInt = response.Headers.TryGetValues("icy-metaint", out var values) && int.TryParse(values.First(), out int mi) ? mi : 0;
                var net = new NetStream(body, metaInt, download, user);
                byte[] head = net.Peek(12);
                // Ogg Vorbis streams, which many Icecast servers send, give 0 here; BASS plays
                // them without add-ons.
                ISource? decoder = IsWav(head) ? WavSource.Open(net)
                    : type == "audio/mpeg" || MpegFrame.At(head, 0, false) != null || Encoding.ASCII.GetString(head, 0, Math.Min(3, head.Length)) == "ID3" ? new NetMp3Source(net)
                    : null;
                if (decoder == null || decoder.Freq <= 0) { http.Dispose(); return 0; }

                // BASS's default network buffer is 5 seconds; playback waits for NetPreBuffer % of it.
                var fifo = new FifoSource(decoder.Freq, decoder.Chans, decoder.Freq * 5, decoder.Freq * 5 * Math.Clamp(Bass.NetPreBuffer, 0, 100) / 100) { OnClose = http.Dispose };
                var ch = new BassChannel(fifo, flags, decoder.Freq, decoder.Chans);
                lock (ch)
                {
                    if (net.LastMeta != null) ch.SetMeta(net.LastMeta);
                }
                net.OnMeta = text =>
                {
                    lock (ch) ch.SetMeta(text);
                    Output.Flush();
                };
                new Thread(() =>
                {
                    var buffer = new float[4096 * decoder.Chans];
                    try
                    {
                        int n;
                        while ((n = decoder.Read(buffer, 4096)) > 0 && fifo.Write(buffer, n * decoder.Chans)) { }
                    }
                    catch (Exception)
                    {
                        // A dropped connection, a freed stream or undecodable data ends the stream.
                    }
                    fifo.Finish();
                    decoder.Dispose();
                }) { IsBackground = true, Name = "BASS stand-in download" }.Start();
                return Bass.Add(ch);
            }
            catch (Exception)
            {
                // No connection, no answer within NetTimeOut, or data that does not decode.
                http.Dispose();
                return 0;
            }
        }
    }

    internal sealed class WavSource : ISource
    {
        private readonly Stream _s;
        private readonly int _tag, _bits, _align;
        private readonly long _dataStart, _frames;
        private byte[] _raw = Array.Empty<byte>();

        private WavSource(Stream s, int tag, int chans, int freq, int align, int bits, long dataStart, long frames)
        {
            _s = s; _tag = tag; Chans = chans; Freq = freq; _align = align; _bits = bits; _dataStart = dataStart; _frames = frames;
        }

        public int Freq { get; }
        public int Chans { get; }
        public long Length => _frames;
        public long Position { get; private set; }
        public bool Ended { get; private set; }

        /// <summary>Reads the header up to the data chunk; the stream needs no seeking.</summary>
        public static WavSource? Open(Stream s)
        {
            var r = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
            r.ReadBytes(12);
            int tag = 0, chans = 0, freq = 0, align = 0, bits = 0;
            while (true)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                uint size = r.ReadUInt32();
                if (id == "fmt ")
                {
                    byte[] f = r.ReadBytes((int)size + (int)(size & 1));
                    tag = BitConverter.ToUInt16(f, 0);
                    chans = BitConverter.ToUInt16(f, 2);
                    freq = BitConverter.ToInt32(f, 4);
                    align = BitConverter.ToUInt16(f, 12);
                    bits = BitConverter.ToUInt16(f, 14);
                    if (tag == 0xFFFE && f.Length >= 26) tag = BitConverter.ToUInt16(f, 24);
                }
                else if (id == "data")
                {
                    bool pcm = tag == 1 && bits is 8 or 16 or 24 or 32, ieee = tag == 3 && bits == 32;
                    if (!(pcm || ieee) || chans == 0 || freq <= 0 || align < chans * bits / 8) return null;
                    long frames = size == 0 || size == uint.MaxValue ? -1 : size / align;
                    if (s.CanSeek) frames = (frames < 0 ? s.Length - s.Position : Math.Min(size, s.Length - s.Position)) / align;
                    return new WavSource(s, tag, chans, freq, align, bits, s.CanSeek ? s.Position : 0, frames);
                }
                else
                {
                    r.ReadBytes((int)size + (int)(size & 1));
                }
            }
        }

        public int Read(float[] buffer, int frames)
        {
            int want = _frames < 0 ? frames : (int)Math.Min(frames, _frames - Position);
            if (_raw.Length < want * _align) _raw = new byte[want * _align];
            int got = _s.ReadAtLeast(_raw.AsSpan(0, want * _align), want * _align, false);
            int n = got / _align, bytes = _bits / 8;
            for (int f = 0; f < n; f++)
            {
                for (int c = 0; c < Chans; c++)
                {
                    int o = f * _align + c * bytes;
                    buffer[f * Chans + c] = _bits switch
                    {
                        8 => (_raw[o] - 128) / 128f,
                        16 => BitConverter.ToInt16(_raw, o) / 32768f,
                        24 => ((_raw[o] | _raw[o + 1] << 8 | _raw[o + 2] << 16) << 8 >> 8) / 8388608f,
                        _ => _tag == 3 ? BitConverter.ToSingle(_raw, o) : BitConverter.ToInt32(_raw, o) / 2147483648f,
                    };
                }
            }
            Position += n;
            if (n < frames) Ended = true;
            return n;
        }

        public bool Seek(long frame)
        {
            if (!_s.CanSeek || (_frames >= 0 && frame > _frames)) return false;
            _s.Position = _dataStart + frame * _align;
            Position = frame;
            Ended = false;
            return true;
        }

        public void Dispose() => _s.Dispose();
    }

    /// <summary>An MP3 file in memory: its frames are indexed when opened, so the length is exact
    /// and a seek decodes from ten frames before the asked one (refilling NLayer's bit reservoir
    /// and filter state) and gives the same samples as reading from the start. The encoder delay
    /// and padding a LAME tag gives (plus the decoder's 529 samples) are left out, as BASS does.</summary>
    internal sealed class Mp3Source : ISource
    {
        private const int Priming = 10;
        private readonly List<MpegFrame> _frames;
        private readonly MpegFrameDecoder _decoder = new();
        private readonly int _samplesPerFrame;
        private readonly float[] _pcm;
        private readonly int _skip;
        private int _pcmPos, _pcmLen, _next;

        private Mp3Source(List<MpegFrame> frames, int skip, int trim)
        {
            _frames = frames;
            _samplesPerFrame = frames[0].SampleCount;
            _skip = skip;
            Freq = frames[0].SampleRate;
            Chans = frames[0].ChannelMode == MpegChannelMode.Mono ? 1 : 2;
            Length = Math.Max(0, (long)frames.Count * _samplesPerFrame - skip - trim);
            _pcm = new float[_samplesPerFrame * 2];
            Seek(0);
        }

        public int Freq { get; }
        public int Chans { get; }
        public long Length { get; }
        public long Position { get; private set; }
        public bool Ended { get; private set; }

        /// <summary>Null unless a frame header starts the audio (after an ID3v2 tag) and another
        /// follows it.</summary>
        public static Mp3Source? Open(byte[] data)
        {
            int o = 0;
            if (data.Length >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
                o = 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]) + ((data[5] & 0x10) != 0 ? 10 : 0);
            var first = MpegFrame.At(data, o, true);
            if (first == null || (o + first.FrameLength < data.Length && MpegFrame.At(data, o + first.FrameLength, true) == null)) return null;
            var frames = new List<MpegFrame>();
            while (MpegFrame.At(data, o, true) is MpegFrame f)
            {
                frames.Add(f);
                o += f.FrameLength;
            }
            // A Xing, Info or VBRI frame at the start describes the file and holds no audio.
            var (skip, trim) = frames[0].Gapless;
            if (frames.Count > 1 && frames[0].IsInfoFrame) frames.RemoveAt(0);
            return new Mp3Source(frames, skip, trim);
        }

        public int Read(float[] buffer, int frames)
        {
            int done = 0;
            while (done < frames)
            {
                if (Position + done >= Length)
                {
                    Ended = true;
                    break;
                }
                if (_pcmPos == _pcmLen)
                {
                    if (_next >= _frames.Count)
                    {
                        Ended = true;
                        break;
                    }
                    _pcmLen = Decode(_frames[_next++]);
                    _pcmPos = 0;
                }
                int k = (int)Math.Min(Math.Min(frames - done, (_pcmLen - _pcmPos) / Chans), Length - Position - done);
                Array.Copy(_pcm, _pcmPos, buffer, done * Chans, k * Chans);
                _pcmPos += k * Chans;
                done += k;
            }
            Position += done;
            return done;
        }

        public bool Seek(long frame)
        {
            if (frame < 0 || frame > Length) return false;
            long raw = frame + _skip;
            int k = (int)(raw / _samplesPerFrame);
            _decoder.Reset();
            for (int i = Math.Max(0, k - Priming); i < k; i++) Decode(_frames[i]);
            _next = k;
            _pcmPos = _pcmLen = 0;
            if (k < _frames.Count)
            {
                _pcmLen = Decode(_frames[_next++]);
                _pcmPos = (int)(raw - (long)k * _samplesPerFrame) * Chans;
            }
            Position = frame;
            Ended = false;
            return true;
        }

        /// <summary>A frame that does not decode plays as silence, so positions stay on the frame grid.</summary>
        private int Decode(MpegFrame f)
        {
            int count = _samplesPerFrame * Chans;
            f.Reset();
            try
            {
                if (_decoder.DecodeFrame(f, _pcm, 0) == count) return count;
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
            {
                _decoder.Reset();
            }
            Array.Clear(_pcm, 0, count);
            return count;
        }

        public void Dispose() { }
    }

    /// <summary>An MPEG audio frame header and body inside a byte array, read the way NLayer's
    /// frame decoder asks (bits after the header and its CRC).</summary>
    internal sealed class MpegFrame : IMpegFrame
    {
        private static readonly int[][] Kbps =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };

        private readonly byte[] _data;
        private readonly int _offset, _h;
        private int _pos, _bits;
        private ulong _bucket;

        private MpegFrame(byte[] data, int offset, int header)
        {
            _data = data;
            _offset = offset;
            _h = header;
        }

        /// <summary>The frame at the offset, or null when no valid header is there (or, when
        /// <paramref name="whole"/>, when the frame runs past the data).</summary>
        public static MpegFrame? At(byte[] data, int offset, bool whole)
        {
            if (offset < 0 || offset + 4 > data.Length) return null;
            int h = data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
            if ((h & unchecked((int)0xFFE00000)) != unchecked((int)0xFFE00000)) return null;
            var f = new MpegFrame(data, offset, h);
            int version = (h >> 19) & 3, layer = (h >> 17) & 3;
            if (version == 1 || layer == 0 || f.BitRateIndex == 0 || f.BitRateIndex == 15 || f.SampleRateIndex == 3) return null;
            return !whole || offset + f.FrameLength <= data.Length ? f : null;
        }

        public MpegVersion Version => ((_h >> 19) & 3) switch { 3 => MpegVersion.Version1, 2 => MpegVersion.Version2, _ => MpegVersion.Version25 };
        public MpegLayer Layer => ((_h >> 17) & 3) switch { 3 => MpegLayer.LayerI, 2 => MpegLayer.LayerII, _ => MpegLayer.LayerIII };
        public int SampleRateIndex => (_h >> 10) & 3;
        public int SampleRate => new[] { 44100, 48000, 32000 }[SampleRateIndex] >> (Version == MpegVersion.Version1 ? 0 : Version == MpegVersion.Version2 ? 1 : 2);
        public int BitRateIndex => (_h >> 12) & 15;
        public int BitRate => Kbps[Version == MpegVersion.Version1 ? (int)Layer - (int)MpegLayer.LayerI : Layer == MpegLayer.LayerI ? 3 : 4][BitRateIndex] * 1000;
        public int SampleCount => Layer == MpegLayer.LayerI ? 384 : Layer == MpegLayer.LayerIII && Version != MpegVersion.Version1 ? 576 : 1152;
        public int FrameLength => Layer == MpegLayer.LayerI ? (12 * BitRate / SampleRate + ((_h >> 9) & 1)) * 4 : SampleCount / 8 * BitRate / SampleRate + ((_h >> 9) & 1);
        public MpegChannelMode ChannelMode => (MpegChannelMode)((_h >> 6) & 3);
        public int ChannelModeExtension => (_h >> 4) & 3;
        public bool IsCopyrighted => (_h & 8) != 0;
        public bool HasCrc => (_h & 0x10000) == 0;
        public bool IsCorrupted => false;

        /// <summary>Where a Xing/Info header would start: after the header, CRC and side information.</summary>
        private int XingAt
        {
            get
            {
                bool mono = ChannelMode == MpegChannelMode.Mono;
                return _offset + 4 + (HasCrc ? 2 : 0) + (Version == MpegVersion.Version1 ? (mono ? 17 : 32) : (mono ? 9 : 17));
            }
        }

        private string Tag(int at) => at + 4 <= _data.Length ? Encoding.ASCII.GetString(_data, at, 4) : "";

        public bool IsInfoFrame => Layer == MpegLayer.LayerIII && (Tag(XingAt) is "Xing" or "Info" || Tag(_offset + 36) == "VBRI");

        /// <summary>Samples to leave out at the start and the end, from the LAME tag that may follow
        /// a Xing/Info header; (0, 0) without one.</summary>
        public (int Skip, int Trim) Gapless
        {
            get
            {
                int x = XingAt;
                if (Layer != MpegLayer.LayerIII || Tag(x) is not ("Xing" or "Info") || x + 8 > _data.Length) return (0, 0);
                int flags = _data[x + 7];
                int lame = x + 8 + ((flags & 1) != 0 ? 4 : 0) + ((flags & 2) != 0 ? 4 : 0) + ((flags & 4) != 0 ? 100 : 0) + ((flags & 8) != 0 ? 4 : 0);
                if (lame + 24 > _data.Length || !Tag(lame).All(char.IsLetter)) return (0, 0);
                int delay = _data[lame + 21] << 4 | _data[lame + 22] >> 4, padding = (_data[lame + 22] & 15) << 8 | _data[lame + 23];
                return (delay + 529, Math.Max(0, padding - 529));
            }
        }

        public void Reset()
        {
            _pos = _offset + 4 + (HasCrc ? 2 : 0);
            _bucket = 0;
            _bits = 0;
        }

        public int ReadBits(int bitCount)
        {
            while (_bits < bitCount)
            {
                if (_pos >= _offset + FrameLength) throw new EndOfStreamException();
                _bucket = _bucket << 8 | _data[_pos++];
                _bits += 8;
            }
            _bits -= bitCount;
            return (int)((_bucket >> _bits) & ((1UL << bitCount) - 1));
        }
    }

    /// <summary>MP3 over HTTP, decoded in order by NLayer (no seeking, no known length).</summary>
    internal sealed class NetMp3Source : ISource
    {
        private readonly Stream _s;
        private readonly MpegFile _mpeg;

        public NetMp3Source(Stream s)
        {
            _s = s;
            _mpeg = new MpegFile(s);
            Freq = _mpeg.SampleRate;
            Chans = _mpeg.Channels;
        }

        public int Freq { get; }
        public int Chans { get; }
        public long Length => -1;
        public long Position { get; private set; }
        public bool Ended { get; private set; }

        public int Read(float[] buffer, int frames)
        {
            int want = frames * Chans, got = 0, r;
            while (got < want && (r = _mpeg.ReadSamples(buffer, got, want - got)) > 0) got += r;
            int n = got / Chans;
            Position += n;
            if (n < frames) Ended = true;
            return n;
        }

        public bool Seek(long frame) => false;

        public void Dispose()
        {
            _mpeg.Dispose();
            _s.Dispose();
        }
    }

    /// <summary>Frames queued by StreamPutData (push streams) or by a download thread (URL streams,
    /// with a capacity the writer waits on and a prebuffer that must fill before the first read).</summary>
    internal sealed class FifoSource : ISource
    {
        private readonly Queue<float> _q = new();
        private readonly int _capacity;
        private int _prebuffer;
        private bool _finished, _closed;

        public FifoSource(int freq, int chans, int capacityFrames = 0, int prebufferFrames = 0)
        {
            Freq = freq;
            Chans = chans;
            _capacity = capacityFrames * chans;
            _prebuffer = prebufferFrames * chans;
        }

        public Action? OnClose;
        public bool IsPush => _capacity == 0;
        public int Freq { get; }
        public int Chans { get; }
        public long Length => -1;
        public long Position { get; private set; }
        public bool Ended { get; private set; }
        public int Queued { get { lock (_q) return _q.Count / Chans; } }

        public bool Write(float[] data, int count)
        {
            lock (_q)
            {
                while (_capacity > 0 && _q.Count + count > _capacity && !_closed) Monitor.Wait(_q);
                if (_closed) return false;
                for (int i = 0; i < count; i++) _q.Enqueue(data[i]);
                return true;
            }
        }

        public void Finish()
        {
            lock (_q) _finished = true;
        }

        public int Read(float[] buffer, int frames)
        {
            lock (_q)
            {
                if (_q.Count < _prebuffer && !_finished) return 0;
                _prebuffer = 0;
                int n = Math.Min(frames, _q.Count / Chans);
                for (int i = 0; i < n * Chans; i++) buffer[i] = _q.Dequeue();
                Monitor.PulseAll(_q);
                Position += n;
                if (_finished && n < frames) Ended = true;
                return n;
            }
        }

        public bool Seek(long frame) => false;

        public void Dispose()
        {
            lock (_q)
            {
                _closed = true;
                Monitor.PulseAll(_q);
            }
            OnClose?.Invoke();
        }
    }

    /// <summary>An HTTP body with its ICY metadata blocks taken out (their text goes to OnMeta), a
    /// few bytes of look-ahead, and the read count as its position (NLayer asks for it).</summary>
    internal sealed class NetStream : Stream
    {
        private readonly Stream _s;
        private readonly int _metaInt;
        private readonly DownloadProcedure? _download;
        private readonly IntPtr _user;
        private int _untilMeta;
        private byte[] _ahead = Array.Empty<byte>();
        private int _aheadPos;
        private long _position;

        public NetStream(Stream s, int metaInt, DownloadProcedure? download, IntPtr user)
        {
            _s = s;
            _metaInt = metaInt;
            _untilMeta = metaInt;
            _download = download;
            _user = user;
        }

        public Action<byte[]>? OnMeta;
        public byte[]? LastMeta;

        public byte[] Peek(int count)
        {
            var b = new byte[count];
            int n = 0, r;
            while (n < count && (r = ReadBody(b, n, count - n)) > 0) n += r;
            _ahead = b[..n];
            _aheadPos = 0;
            return _ahead;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n;
            if (_aheadPos < _ahead.Length)
            {
                n = Math.Min(count, _ahead.Length - _aheadPos);
                Array.Copy(_ahead, _aheadPos, buffer, offset, n);
                _aheadPos += n;
            }
            else n = ReadBody(buffer, offset, count);
            _position += n;
            return n;
        }

        private int ReadBody(byte[] buffer, int offset, int count)
        {
            if (_metaInt > 0 && _untilMeta == 0)
            {
                int length = _s.ReadByte() * 16;
                if (length > 0)
                {
                    var meta = new byte[length];
                    _s.ReadExactly(meta);
                    int end = Array.IndexOf(meta, (byte)0);
                    LastMeta = end >= 0 ? meta[..end] : meta;
                    OnMeta?.Invoke(LastMeta);
                }
                _untilMeta = _metaInt;
            }
            if (_metaInt > 0) count = Math.Min(count, _untilMeta);
            int n = _s.Read(buffer, offset, count);
            if (_metaInt > 0) _untilMeta -= n;
            // The callback only ever gets non-empty blocks; BASS also calls it once with a null
            // buffer and zero length when the download ends, which never happens in this stub.
            if (n > 0 && _download != null)
            {
                var h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try { _download(h.AddrOfPinnedObject() + offset, n, _user); }
                finally { h.Free(); }
            }
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _s.Dispose();
            base.Dispose(disposing);
        }
    }
}
