// Stand-in for ManagedBass (the BASS audio library's .NET wrapper), written for this project: one
// channel (a file, URL, push or tempo stream, or a recording) with its syncs, DSPs and effects.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ManagedBass.DirectX8;

namespace ManagedBass
{
    internal sealed record SyncHook(int Handle, SyncFlags Type, bool Mixtime, long Param, SyncProcedure Proc, IntPtr User);

    internal sealed record DspHook(int Handle, DSPProcedure? Proc, IntPtr User, ParamEq? Fx);

    /// <summary>Callers hold the channel's lock around every member except the constructor.</summary>
    internal sealed class BassChannel
    {
        public readonly int Handle = Bass.NewHandle();
        public readonly BassFlags Flags;
        public readonly ISource? Source;
        public readonly int Freq, Chans;
        public RecordProcedure? Record;
        public IntPtr RecordUser;
        public BassChannel? FreeWith;
        public PlaybackState State;
        public bool Ended, Freed;
        public double Due;
        public IntPtr MetaTag;
        public readonly List<SyncHook> Syncs = new();
        public readonly List<DspHook> Dsps = new();
        private readonly List<IntPtr> _tags = new();
        private readonly Dictionary<ChannelAttribute, (float From, float To, long Start, int Ms)> _attrs = new();
        private readonly float[] _recent;
        private int _recentEnd;

        public BassChannel(ISource? source, BassFlags flags, int freq, int chans)
        {
            Source = source;
            Flags = flags;
            Freq = freq;
            Chans = chans;
            _recent = new float[Math.Max(512, freq / 50) * chans];
        }

        public bool IsDecode => (Flags & BassFlags.Decode) != 0;
        public bool IsFloat => (Flags & BassFlags.Float) != 0;
        public int BytesPerFrame => Chans * (IsFloat ? 4 : 2);

        /// <summary>Reads up to <paramref name="frames"/> frames from the source through the DSP
        /// chain, and queues the syncs whose condition the read met.</summary>
        public int Pull(float[] buffer, int frames)
        {
            if (Source == null || Freed || Ended) return 0;
            long p0 = Source.Position * BytesPerFrame;
            int n = Source.Read(buffer, frames);
            if (n > 0)
            {
                foreach (var dsp in Dsps.ToArray()) Run(dsp, buffer, n);
                for (int i = 0; i < n * Chans; i++)
                {
                    _recent[_recentEnd] = buffer[i];
                    _recentEnd = (_recentEnd + 1) % _recent.Length;
                }
            }
            long p1 = Source.Position * BytesPerFrame;
            foreach (var s in Syncs)
                if (s.Type == SyncFlags.Position && s.Param >= p0 && s.Param < p1) Output.Queue(s, Handle, IsDecode || s.Mixtime);
            if (n < frames && Source.Ended)
            {
                Ended = true;
                foreach (var s in Syncs)
                    if (s.Type == SyncFlags.End) Output.Queue(s, Handle, IsDecode || s.Mixtime);
            }
            return n;
        }

        public bool Seek(long frame)
        {
            if (Source == null || frame < 0 || !Source.Seek(frame)) return false;
            Ended = false;
            return true;
        }

        /// <summary>The last frames that went through the channel (zeros before any did).</summary>
        public float[] Recent(int frames)
        {
            var r = new float[Math.Min(frames * Chans, _recent.Length)];
            int start = _recentEnd - r.Length + _recent.Length;
            for (int i = 0; i < r.Length; i++) r[i] = _recent[(start + i) % _recent.Length];
            return r;
        }

        public float Attr(ChannelAttribute a)
        {
            // An attribute that was never set reads 1 for Volume and 0 for every other attribute
            // in this stub. That includes Frequency, which in BASS reads the channel's own sample
            // rate until it is changed.
            if (!_attrs.TryGetValue(a, out var s)) return a == ChannelAttribute.Volume ? 1f : 0f;
            long t = Environment.TickCount64 - s.Start;
            return t >= s.Ms ? s.To : s.From + (s.To - s.From) * t / s.Ms;
        }

        /// <summary>Sets the attribute, or slides it there from its present value over <paramref name="ms"/>.</summary>
        public void SetAttr(ChannelAttribute a, float value, int ms) => _attrs[a] = (Attr(a), value, Environment.TickCount64, ms);

        public void SetMeta(byte[] text)
        {
            IntPtr p = Marshal.AllocHGlobal(text.Length + 1);
            Marshal.Copy(text, 0, p, text.Length);
            Marshal.WriteByte(p, text.Length, 0);
            // Earlier tags stay allocated until the channel is freed, as a reader may still hold one.
            _tags.Add(p);
            MetaTag = p;
            foreach (var s in Syncs)
                if (s.Type == SyncFlags.MetadataReceived) Output.Queue(s, Handle, s.Mixtime);
        }

        public void Free()
        {
            Freed = true;
            State = PlaybackState.Stopped;
            Source?.Dispose();
            foreach (var p in _tags) Marshal.FreeHGlobal(p);
            _tags.Clear();
            MetaTag = IntPtr.Zero;
        }

        private void Run(DspHook dsp, float[] buffer, int frames)
        {
            int count = frames * Chans;
            if (dsp.Fx != null)
            {
                dsp.Fx.Process(buffer, frames);
                return;
            }
            if (IsFloat)
            {
                var h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try { dsp.Proc!(dsp.Handle, Handle, h.AddrOfPinnedObject(), count * 4, dsp.User); }
                finally { h.Free(); }
                return;
            }
            // 16-bit channels hand their DSPs 16-bit samples.
            var pcm = new short[count];
            for (int i = 0; i < count; i++) pcm[i] = (short)Math.Clamp((int)(buffer[i] * 32768f), short.MinValue, short.MaxValue);
            var hp = GCHandle.Alloc(pcm, GCHandleType.Pinned);
            try { dsp.Proc!(dsp.Handle, Handle, hp.AddrOfPinnedObject(), count * 2, dsp.User); }
            finally { hp.Free(); }
            for (int i = 0; i < count; i++) buffer[i] = pcm[i] / 32768f;
        }
    }

    /// <summary>The DirectX 8 parametric EQ: one peaking biquad per audio channel.</summary>
    internal sealed class ParamEq
    {
        private readonly int _chans, _freq;
        private readonly double[] _z;
        private double _b0 = 1, _b1, _b2, _a1, _a2;

        public ParamEq(int chans, int freq)
        {
            _chans = chans;
            _freq = freq;
            _z = new double[2 * chans];
        }

        public bool Set(DXParamEQParameters p)
        {
            if (p.fCenter < 80 || p.fCenter > 16000 || p.fCenter >= _freq / 3.0 || p.fBandwidth < 1 || p.fBandwidth > 36 || Math.Abs(p.fGain) > 15)
                return false;
            double w = 2 * Math.PI * p.fCenter / _freq;
            double amp = Math.Pow(10, p.fGain / 40.0);
            double alpha = Math.Sin(w) * Math.Sinh(Math.Log(2) / 2 * (p.fBandwidth / 12.0) * w / Math.Sin(w));
            double a0 = 1 + alpha / amp;
            _b0 = (1 + alpha * amp) / a0;
            _b1 = -2 * Math.Cos(w) / a0;
            _b2 = (1 - alpha * amp) / a0;
            _a1 = _b1;
            _a2 = (1 - alpha / amp) / a0;
            return true;
        }

        public void Process(float[] buffer, int frames)
        {
            for (int c = 0; c < _chans; c++)
            {
                double z1 = _z[2 * c], z2 = _z[2 * c + 1];
                for (int f = 0; f < frames; f++)
                {
                    int i = f * _chans + c;
                    double x = buffer[i], y = _b0 * x + z1;
                    z1 = _b1 * x - _a1 * y + z2;
                    z2 = _b2 * x - _a2 * y;
                    buffer[i] = (float)y;
                }
                _z[2 * c] = z1;
                _z[2 * c + 1] = z2;
            }
        }
    }
}
