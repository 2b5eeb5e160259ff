// Stand-in for ManagedBass.Fx (the BASS_FX add-on's .NET wrapper), written for this project: tempo
// streams that change speed by overlap-adding Hann-windowed grains of the source (no pitch
// shifting), and BPM detection from the onset envelope of the decoded samples.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagedBass.Fx
{
    public delegate void BPMProgressProcedure(int Channel, float Percent, IntPtr User);

    public static class BassFx
    {
        /// <summary>A playable stream over a decoding channel. Its positions and length are the
        /// source's (so cue points stay in file time); its Tempo attribute (percent) sets the speed.</summary>
        public static int TempoCreate(int Channel, BassFlags Flags)
        {
            var source = Bass.Get(Channel);
            if (source?.Source == null || !source.IsDecode) return 0;
            var tempo = new TempoSource(source);
            var ch = new BassChannel(tempo, Flags | (source.Flags & BassFlags.Float), source.Freq, source.Chans);
            tempo.Owner = ch;
            if ((Flags & BassFlags.FxFreeSource) != 0) ch.FreeWith = source;
            return Bass.Add(ch);
        }

        /// <summary>Decodes the channel from StartSec to EndSec and returns the tempo whose beat
        /// period best repeats in the rises of its 5 ms RMS envelope, within the range packed in
        /// MinMaxBPM (minimum in the low word); 0 when nothing repeats, -1 on error.</summary>
        public static float BPMDecodeGet(int Channel, double StartSec, double EndSec, int MinMaxBPM, BassFlags Flags, BPMProgressProcedure? Procedure, IntPtr User = default)
        {
            var ch = Bass.Get(Channel);
            int minBpm = MinMaxBPM & 0xFFFF, maxBpm = MinMaxBPM >> 16;
            if (ch?.Source == null || !ch.IsDecode || minBpm <= 0 || maxBpm <= minBpm || EndSec <= StartSec) return -1;

            int hop = Math.Max(1, ch.Freq / 200);
            var rises = new List<double>();
            lock (ch)
            {
                if (!ch.Seek((long)(StartSec * ch.Freq))) return -1;
                long total = (long)((EndSec - StartSec) * ch.Freq), done = 0;
                var buffer = new float[hop * ch.Chans];
                double previous = 0;
                int percent = -1;
                while (done < total)
                {
                    int n = ch.Pull(buffer, (int)Math.Min(hop, total - done));
                    if (n == 0) break;
                    double energy = 0;
                    for (int i = 0; i < n * ch.Chans; i++) energy += buffer[i] * buffer[i];
                    double rms = Math.Sqrt(energy / (n * ch.Chans));
                    rises.Add(Math.Max(0, rms - previous));
                    previous = rms;
                    done += n;
                    if (Procedure != null && (int)(100 * done / total) != percent)
                    {
                        percent = (int)(100 * done / total);
                        Procedure(Channel, percent, User);
                    }
                }
            }
            Output.Flush();

            double hopSec = hop / (double)ch.Freq;
            int lagMin = Math.Max(2, (int)(60 / (maxBpm * hopSec))), lagMax = (int)Math.Ceiling(60 / (minBpm * hopSec));
            if (rises.Count < 2 * lagMax) return 0;
            double mean = rises.Average();
            var ac = new double[lagMax + 2];
            for (int lag = lagMin - 1; lag <= lagMax + 1; lag++)
                for (int i = 0; i + lag < rises.Count; i++) ac[lag] += (rises[i] - mean) * (rises[i + lag] - mean);
            int best = lagMin;
            for (int lag = lagMin; lag <= lagMax; lag++) if (ac[lag] > ac[best]) best = lag;
            if (ac[best] <= 0) return 0;
            double curve = ac[best - 1] - 2 * ac[best] + ac[best + 1];
            double offset = curve != 0 ? 0.5 * (ac[best - 1] - ac[best + 1]) / curve : 0;
            return (float)(60 / ((best + offset) * hopSec));
        }
    }
}

namespace ManagedBass
{
    /// <summary>Overlap-add time stretch: 2048-frame Hann grains taken every 1024 × rate source
    /// frames and laid every 1024 output frames. At rate 1 the output equals the source.</summary>
    internal sealed class TempoSource : ISource
    {
        private const int N = 2048, Hop = N / 2;
        private static readonly float[] Window = Enumerable.Range(0, N).Select(i => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N))).ToArray();

        private readonly BassChannel _src;
        private readonly int _c;
        private float[] _in;
        private long _inStart;
        private int _inCount;
        private readonly float[] _acc, _out;
        private int _outPos, _outCount;
        private double _grain, _pos, _step = 1;
        private long _end = -1;
        private bool _primed;

        public TempoSource(BassChannel source)
        {
            _src = source;
            _c = source.Chans;
            _in = new float[2 * N * _c];
            _acc = new float[N * _c];
            _out = new float[Hop * _c];
            lock (source) _grain = _pos = _inStart = source.Source!.Position;
        }

        public BassChannel? Owner;
        public int Freq => _src.Freq;
        public int Chans => _c;
        public long Length { get { lock (_src) return _src.Source!.Length; } }
        public long Position => (long)_pos;
        public bool Ended { get; private set; }

        public int Read(float[] buffer, int frames)
        {
            int done = 0;
            while (done < frames)
            {
                if (_end >= 0 && _pos >= _end)
                {
                    Ended = true;
                    break;
                }
                if (_outPos == _outCount) NextHop();
                int k = Math.Min(frames - done, _outCount - _outPos);
                if (_end >= 0) k = (int)Math.Min(k, Math.Ceiling((_end - _pos) / _step));
                Array.Copy(_out, _outPos * _c, buffer, done * _c, k * _c);
                _outPos += k;
                _pos += k * _step;
                done += k;
            }
            return done;
        }

        public bool Seek(long frame)
        {
            lock (_src)
            {
                if (!_src.Seek(frame)) return false;
            }
            _inStart = frame;
            _inCount = 0;
            _grain = _pos = frame;
            _end = -1;
            _primed = false;
            _outPos = _outCount = 0;
            Array.Clear(_acc);
            Ended = false;
            return true;
        }

        public void Dispose() { }

        private void NextHop()
        {
            float rate = Math.Max(0.05f, 1 + Owner!.Attr(ChannelAttribute.Tempo) / 100f);
            long g = (long)Math.Round(_grain);
            Fill(g + N);
            int drop = (int)Math.Clamp(g - _inStart, 0, _inCount);
            Array.Copy(_in, drop * _c, _in, 0, (_inCount - drop) * _c);
            _inStart += drop;
            _inCount -= drop;
            if (!_primed)
            {
                // The falling half of the grain before the first one, so the output starts at full level.
                _primed = true;
                for (int i = 0; i < Hop * _c; i++) _acc[i] = Window[Hop + i / _c] * In(g, i);
            }
            for (int i = 0; i < N * _c; i++) _acc[i] += Window[i / _c] * In(g, i);
            Array.Copy(_acc, _out, Hop * _c);
            Array.Copy(_acc, Hop * _c, _acc, 0, Hop * _c);
            Array.Clear(_acc, Hop * _c, Hop * _c);
            _outPos = 0;
            _outCount = Hop;
            _step = rate;
            _grain += Hop * rate;
        }

        /// <summary>Sample i (interleaved) counted from frame g of the source; zeros past its end.</summary>
        private float In(long g, int i)
        {
            long at = (g - _inStart) * _c + i;
            return at >= 0 && at < _inCount * _c ? _in[at] : 0f;
        }

        private void Fill(long upTo)
        {
            while (_end < 0 && _inStart + _inCount < upTo)
            {
                int want = (int)(upTo - _inStart - _inCount);
                if (_in.Length < (_inCount + want) * _c) Array.Resize(ref _in, (_inCount + want) * _c);
                var data = new float[want * _c];
                int n;
                bool over;
                lock (_src)
                {
                    n = _src.Pull(data, want);
                    over = _src.Ended || _src.Freed;
                }
                Array.Copy(data, 0, _in, _inCount * _c, n * _c);
                _inCount += n;
                if (n < want)
                {
                    if (over) _end = _inStart + _inCount;
                    break;
                }
            }
        }
    }
}
