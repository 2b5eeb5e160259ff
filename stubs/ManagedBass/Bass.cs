// Stand-in for ManagedBass (the BASS audio library's .NET wrapper), written for this project: the
// Bass functions alreTia calls. Streams decode for real (see Sources.cs) and play on a stand-in
// device that makes no sound but runs in real time (see Output.cs). Byte positions count the
// channel's sample format: 4 bytes per float sample, 2 per 16-bit sample.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ManagedBass.DirectX8;

namespace ManagedBass
{
    public static class Bass
    {
        internal static readonly ConcurrentDictionary<int, BassChannel> All = new();
        private static readonly HashSet<int> _devices = new();
        private static bool _recordInit;
        private static int _lastHandle = 0x10000;

        internal static int NewHandle() => System.Threading.Interlocked.Increment(ref _lastHandle);

        internal static BassChannel? Get(int handle) => All.TryGetValue(handle, out var ch) ? ch : null;

        internal static int Add(BassChannel ch)
        {
            All[ch.Handle] = ch;
            return ch.Handle;
        }

        private static bool IsInitialized
        {
            get { lock (_devices) return _devices.Count > 0; }
        }

        public static string NetAgent { get; set; } = "BASS/2.4";
        public static int NetTimeOut { get; set; } = 5000;
        public static int NetPreBuffer { get; set; } = 75;
        public static int NetPlaylist { get; set; }

        /// <summary>Device 0 is BASS's "no sound" device, device 1 the stand-in output.</summary>
        public static int DeviceCount => 2;

        public static int RecordingDeviceCount => 1;

        public static int CurrentRecordingDevice { get; set; }

        public static bool Init(int Device, int Frequency, DeviceInitFlags Flags, IntPtr Win)
        {
            if (Device == -1) Device = 1;
            if (Device < 0 || Device >= DeviceCount || Frequency <= 0) return false;
            lock (_devices)
            {
                if (!_devices.Add(Device)) return false;
            }
            Output.Start(Frequency);
            return true;
        }

        public static bool Free()
        {
            lock (_devices)
            {
                if (_devices.Count == 0) return false;
                _devices.Clear();
                _recordInit = false;
            }
            Output.Stop();
            foreach (var handle in All.Keys) StreamFree(handle);
            return true;
        }

        public static bool GetDeviceInfo(int Device, out DeviceInfo Info)
        {
            Info = Device switch
            {
                0 => new DeviceInfo { Name = "No sound", Driver = "", IsEnabled = true },
                1 => new DeviceInfo { Name = "Salida simulada (sin sonido)", Driver = "stand-in", IsDefault = true, IsEnabled = true },
                _ => default,
            };
            return Device is 0 or 1;
        }

        public static bool RecordGetDeviceInfo(int Device, out DeviceInfo Info)
        {
            Info = Device == 0 ? new DeviceInfo { Name = "Entrada simulada (silencio)", Driver = "stand-in", IsDefault = true, IsEnabled = true } : default;
            return Device == 0;
        }

        public static bool RecordInit(int Device)
        {
            if (Device != -1 && Device != 0) return false;
            lock (_devices)
            {
                if (_recordInit) return false;
                _recordInit = true;
            }
            Output.Start(44100);
            return true;
        }

        public static int RecordStart(int Frequency, int Channels, BassFlags Flags, RecordProcedure Procedure, IntPtr User)
        {
            lock (_devices)
            {
                if (!_recordInit || Procedure == null || Frequency <= 0 || Channels <= 0) return 0;
            }
            return Add(new BassChannel(null, Flags, Frequency, Channels) { Record = Procedure, RecordUser = User, State = PlaybackState.Playing });
        }

        public static bool ChannelSetDevice(int Handle, int Device)
        {
            lock (_devices)
            {
                return Get(Handle) != null && _devices.Contains(Device);
            }
        }

        public static int CreateStream(string File, long Offset, long Length, BassFlags Flags)
        {
            // The stand-in decodes whole files only.
            if (!IsInitialized || Offset != 0 || Length != 0) return 0;
            System.IO.FileStream fs;
            try { fs = System.IO.File.OpenRead(File); }
            catch (Exception) { return 0; }
            var source = Sources.Open(fs);
            if (source == null)
            {
                fs.Dispose();
                return 0;
            }
            return Add(new BassChannel(source, Flags, source.Freq, source.Chans));
        }

        public static int CreateStream(string Url, int Offset, BassFlags Flags, DownloadProcedure? Procedure, IntPtr User = default)
        {
            return IsInitialized && Offset == 0 ? Sources.OpenUrl(Url, Flags, Procedure, User) : 0;
        }

        public static int CreateStream(int Frequency, int Channels, BassFlags Flags, StreamProcedureType ProcedureType)
        {
            if (!IsInitialized || ProcedureType != StreamProcedureType.Push || Frequency <= 0 || Channels <= 0) return 0;
            return Add(new BassChannel(new FifoSource(Frequency, Channels), Flags, Frequency, Channels));
        }

        /// <summary>Queues data (in the stream's sample format) and returns the bytes queued, or -1.</summary>
        public static int StreamPutData(int Handle, byte[] Buffer, int Length)
        {
            var ch = Get(Handle);
            if (ch?.Source is not FifoSource { IsPush: true } fifo || Length < 0) return -1;
            float[] data;
            if (ch.IsFloat)
            {
                data = new float[Length / 4];
                System.Buffer.BlockCopy(Buffer, 0, data, 0, data.Length * 4);
            }
            else
            {
                data = new float[Length / 2];
                for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(Buffer, i * 2) / 32768f;
            }
            fifo.Write(data, data.Length);
            return fifo.Queued * ch.BytesPerFrame;
        }

        public static bool StreamFree(int Handle)
        {
            if (!All.TryRemove(Handle, out var ch)) return false;
            lock (ch) ch.Free();
            if (ch.FreeWith != null) StreamFree(ch.FreeWith.Handle);
            return true;
        }

        public static bool ChannelPlay(int Handle)
        {
            var ch = Get(Handle);
            if (ch == null || ch.IsDecode) return false;
            lock (ch)
            {
                if (ch.State == PlaybackState.Playing) return true;
                // A stream that played to its end starts again from the beginning.
                if (ch.Ended) ch.Seek(0);
                ch.State = PlaybackState.Playing;
                ch.Due = 0;
                return true;
            }
        }

        public static bool ChannelPause(int Handle)
        {
            var ch = Get(Handle);
            if (ch == null) return false;
            lock (ch)
            {
                if (ch.State != PlaybackState.Playing) return false;
                ch.State = PlaybackState.Paused;
                return true;
            }
        }

        /// <summary>Stopping a recording or an AutoFree stream frees it.</summary>
        public static bool ChannelStop(int Handle)
        {
            var ch = Get(Handle);
            if (ch == null) return false;
            lock (ch) ch.State = PlaybackState.Stopped;
            if (ch.Record != null || (ch.Flags & BassFlags.AutoFree) != 0) StreamFree(Handle);
            return true;
        }

        public static PlaybackState ChannelIsActive(int Handle)
        {
            var ch = Get(Handle);
            if (ch == null) return PlaybackState.Stopped;
            lock (ch)
            {
                if (ch.IsDecode) return ch.Ended ? PlaybackState.Stopped : PlaybackState.Playing;
                return ch.State;
            }
        }

        public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, float Value) => SetAttribute(Handle, Attribute, Value, 0);

        /// <summary>Moves the attribute to the value over <paramref name="Time"/> ms of wall time.</summary>
        public static bool ChannelSlideAttribute(int Handle, ChannelAttribute Attribute, float Value, int Time) => SetAttribute(Handle, Attribute, Value, Math.Max(0, Time));

        private static bool SetAttribute(int handle, ChannelAttribute attribute, float value, int ms)
        {
            var ch = Get(handle);
            // Tempo and pitch belong to tempo streams; the stand-in's tempo stream does not shift pitch.
            if (ch == null || (attribute != ChannelAttribute.Volume && ch.Source is not TempoSource) || (attribute == ChannelAttribute.Pitch && value != 0)) return false;
            lock (ch) ch.SetAttr(attribute, value, ms);
            return true;
        }

        public static bool ChannelGetAttribute(int Handle, ChannelAttribute Attribute, out float Value)
        {
            Value = 0;
            var ch = Get(Handle);
            if (ch == null) return false;
            lock (ch) Value = ch.Attr(Attribute);
            return true;
        }

        public static long ChannelGetPosition(int Handle, PositionFlags Mode = PositionFlags.Bytes)
        {
            var ch = Get(Handle);
            if (ch?.Source == null) return -1;
            lock (ch) return ch.Source.Position * ch.BytesPerFrame;
        }

        /// <summary>-1 when the length is not known (URL and push streams).</summary>
        public static long ChannelGetLength(int Handle, PositionFlags Mode = PositionFlags.Bytes)
        {
            var ch = Get(Handle);
            if (ch?.Source == null) return -1;
            lock (ch)
            {
                long frames = ch.Source.Length;
                return frames < 0 ? -1 : frames * ch.BytesPerFrame;
            }
        }

        public static bool ChannelSetPosition(int Handle, long Position, PositionFlags Mode = PositionFlags.Bytes)
        {
            var ch = Get(Handle);
            if (ch == null) return false;
            lock (ch) return ch.Seek(Position / ch.BytesPerFrame);
        }

        public static long ChannelSeconds2Bytes(int Handle, double Position)
        {
            var ch = Get(Handle);
            return ch == null ? -1 : (long)(Position * ch.Freq) * ch.BytesPerFrame;
        }

        public static double ChannelBytes2Seconds(int Handle, long Position)
        {
            var ch = Get(Handle);
            return ch == null ? -1 : Position / (double)(ch.Freq * ch.BytesPerFrame);
        }

        public static ChannelInfo ChannelGetInfo(int Handle)
        {
            var ch = Get(Handle);
            return ch == null ? default : new ChannelInfo { Frequency = ch.Freq, Channels = ch.Chans, Flags = ch.Flags };
        }

        /// <summary>Peak levels of the last 20 ms (taken from a decoding channel, heard on a playing
        /// one), before volume: left in the low word, right in the high word, 0–32768; -1 on error.</summary>
        public static int ChannelGetLevel(int Handle)
        {
            var ch = Get(Handle);
            if (ch == null || Latest(ch, ch.Freq / 50) is not float[] s) return -1;
            int left = 0, right = 0;
            for (int i = 0; i < s.Length; i += ch.Chans)
            {
                left = Math.Max(left, (int)Math.Min(32768, Math.Abs(s[i]) * 32768));
                right = Math.Max(right, (int)Math.Min(32768, Math.Abs(s[i + ch.Chans - 1]) * 32768));
            }
            return left | right << 16;
        }

        /// <summary>Sample data from a decoding channel (Length in bytes), or with
        /// DataFlags.FFT512 the 256 magnitudes of a Hann-windowed FFT of the last 512 frames mixed
        /// to mono (a full-scale sine gives 1). Returns bytes taken, -1 at the end or on error.</summary>
        public static int ChannelGetData(int Handle, float[] Buffer, int Length)
        {
            var ch = Get(Handle);
            if (ch?.Source == null) return -1;
            if (Length == (int)DataFlags.FFT512)
            {
                float[]? s = Latest(ch, 512);
                if (s == null) return -1;
                Fft512(s, ch.Chans, Buffer);
                return 512 * ch.BytesPerFrame;
            }
            if (!ch.IsDecode) return -1;
            int frames = Length / ch.BytesPerFrame, n;
            var data = new float[frames * ch.Chans];
            lock (ch) n = ch.Pull(data, frames);
            Output.Flush();
            if (n == 0) return ch.Ended ? -1 : 0;
            if (ch.IsFloat)
            {
                Array.Copy(data, Buffer, n * ch.Chans);
            }
            else
            {
                var pcm = new short[n * ch.Chans];
                for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)Math.Clamp((int)(data[i] * 32768f), short.MinValue, short.MaxValue);
                System.Buffer.BlockCopy(pcm, 0, Buffer, 0, pcm.Length * 2);
            }
            return n * ch.BytesPerFrame;
        }

        /// <summary>Only the form with no buffer and length 0: the bytes waiting in a push or URL stream.</summary>
        public static int ChannelGetData(int Handle, IntPtr Buffer, int Length)
        {
            var ch = Get(Handle);
            if (ch == null || Buffer != IntPtr.Zero || Length != 0) return -1;
            return ch.Source is FifoSource fifo ? fifo.Queued * ch.BytesPerFrame : 0;
        }

        /// <summary>META: the last ICY metadata of a URL stream (ANSI, "StreamTitle='…';"). The
        /// stand-in decodes no Ogg, so it has no OGG tags.</summary>
        public static IntPtr ChannelGetTags(int Handle, TagType Tags)
        {
            var ch = Get(Handle);
            if (ch == null || Tags != TagType.META) return IntPtr.Zero;
            lock (ch) return ch.MetaTag;
        }

        /// <summary>Syncs without Mixtime run on the sync thread; Mixtime ones, and all syncs of
        /// decoding channels, run on the thread that met the condition.</summary>
        public static int ChannelSetSync(int Handle, SyncFlags Type, long Parameter, SyncProcedure Procedure, IntPtr User = default)
        {
            var ch = Get(Handle);
            if (ch == null || Procedure == null) return 0;
            var sync = new SyncHook(NewHandle(), Type & ~SyncFlags.Mixtime, (Type & SyncFlags.Mixtime) != 0, Parameter, Procedure, User);
            lock (ch) ch.Syncs.Add(sync);
            return sync.Handle;
        }

        /// <summary>The procedure gets each block of the channel's samples (after earlier DSPs and
        /// effects, before volume) in place.</summary>
        public static int ChannelSetDSP(int Handle, DSPProcedure Procedure, IntPtr User = default)
        {
            var ch = Get(Handle);
            if (ch == null || Procedure == null) return 0;
            var dsp = new DspHook(NewHandle(), Procedure, User, null);
            lock (ch) ch.Dsps.Add(dsp);
            return dsp.Handle;
        }

        public static bool ChannelRemoveDSP(int Handle, int DSP)
        {
            var ch = Get(Handle);
            if (ch == null) return false;
            lock (ch) return ch.Dsps.RemoveAll(d => d.Handle == DSP && d.Proc != null) > 0;
        }

        public static int ChannelSetFX(int Handle, EffectType Type, int Priority)
        {
            var ch = Get(Handle);
            if (ch == null || Type != EffectType.DXParamEQ) return 0;
            var fx = new DspHook(NewHandle(), null, IntPtr.Zero, new ParamEq(ch.Chans, ch.Freq));
            lock (ch) ch.Dsps.Add(fx);
            return fx.Handle;
        }

        public static bool FXSetParameters(int Handle, DXParamEQParameters Parameters)
        {
            foreach (var ch in All.Values)
            {
                lock (ch)
                {
                    var fx = ch.Dsps.Find(d => d.Handle == Handle && d.Fx != null);
                    if (fx != null) return fx.Fx!.Set(Parameters);
                }
            }
            return false;
        }

        /// <summary>The last frames of a playing channel, or the next ones of a decoding channel.</summary>
        private static float[]? Latest(BassChannel ch, int frames)
        {
            float[]? s = null;
            lock (ch)
            {
                if (ch.IsDecode)
                {
                    var data = new float[frames * ch.Chans];
                    int n = ch.Pull(data, frames);
                    if (n > 0) s = data[..(n * ch.Chans)];
                }
                else if (ch.State == PlaybackState.Playing && ch.Source != null)
                {
                    s = ch.Recent(frames);
                }
            }
            Output.Flush();
            return s;
        }

        private static void Fft512(float[] s, int chans, float[] bins)
        {
            const int N = 512;
            var x = new double[N];
            for (int n = 0; n < N && n * chans < s.Length; n++)
            {
                double sum = 0;
                for (int c = 0; c < chans; c++) sum += s[n * chans + c];
                x[n] = sum / chans * (0.5 - 0.5 * Math.Cos(2 * Math.PI * n / N));
            }
            for (int k = 0; k < N / 2 && k < bins.Length; k++)
            {
                double re = 0, im = 0;
                for (int n = 0; n < N; n++)
                {
                    double angle = 2 * Math.PI * (k * n % N) / N;
                    re += x[n] * Math.Cos(angle);
                    im -= x[n] * Math.Sin(angle);
                }
                // The Hann window sums to N/2, so 2|X|/(N/2) gives a sine's amplitude.
                bins[k] = (float)(Math.Sqrt(re * re + im * im) * 4 / N);
            }
        }
    }
}
