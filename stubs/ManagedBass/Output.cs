// Stand-in for ManagedBass (the BASS audio library's .NET wrapper), written for this project: the
// stand-in output and recording device. It makes no sound; a clock thread plays the playing channels
// in real time (pulling their samples through DSPs and effects, mixing them with their volume into
// a buffer that goes nowhere), feeds recordings with silence, and raises the syncs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ManagedBass
{
    internal static class Output
    {
        private static readonly BlockingCollection<Action> _syncThreadQueue = new();
        [ThreadStatic] private static List<(SyncHook Sync, int Channel, bool Now)>? _pending;
        private static int _generation;
        private static bool _running;

        static Output()
        {
            // Syncs set without Mixtime run here, one after another, as on BASS's sync thread.
            new Thread(() =>
            {
                foreach (var call in _syncThreadQueue.GetConsumingEnumerable()) call();
            }) { IsBackground = true, Name = "BASS stand-in syncs" }.Start();
        }

        /// <summary>Notes a sync whose condition was met; it runs at the next <see cref="Flush"/>,
        /// which callers make once they hold no channel lock.</summary>
        public static void Queue(SyncHook sync, int channel, bool now) => (_pending ??= new()).Add((sync, channel, now));

        public static void Flush()
        {
            if (_pending == null || _pending.Count == 0) return;
            var due = _pending.ToArray();
            _pending.Clear();
            foreach (var (s, channel, now) in due)
            {
                if (now) s.Proc(s.Handle, channel, 0, s.User);
                else _syncThreadQueue.Add(() => s.Proc(s.Handle, channel, 0, s.User));
            }
        }

        public static void Start(int frequency)
        {
            lock (_syncThreadQueue)
            {
                if (_running) return;
                _running = true;
                int generation = ++_generation;
                new Thread(() => Clock(generation, frequency)) { IsBackground = true, Name = "BASS stand-in device" }.Start();
            }
        }

        public static void Stop()
        {
            lock (_syncThreadQueue)
            {
                _running = false;
                _generation++;
            }
        }

        private static void Clock(int generation, int frequency)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            float[] buffer = new float[8192];
            float[] mix = new float[frequency + 2];
            while (generation == _generation)
            {
                Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                // After a stall (a debugger, a starved machine) at most half a second is caught up.
                double dt = Math.Min(now - last, 0.5);
                last = now;
                int mixFrames = (int)(dt * frequency);
                Array.Clear(mix, 0, mixFrames * 2);

                foreach (var ch in Bass.All.Values)
                {
                    if (ch.State != PlaybackState.Playing) continue;
                    if (ch.Record != null)
                    {
                        Record(ch, dt);
                        continue;
                    }
                    bool ended;
                    lock (ch)
                    {
                        if (ch.State != PlaybackState.Playing || ch.Freed) continue;
                        ch.Due += dt * ch.Freq;
                        int frames = (int)ch.Due;
                        ch.Due -= frames;
                        if (buffer.Length < frames * ch.Chans) buffer = new float[frames * ch.Chans];
                        int n = ch.Pull(buffer, frames);
                        if (n > 0 && mixFrames > 0)
                        {
                            float volume = ch.Attr(ChannelAttribute.Volume);
                            for (int i = 0; i < mixFrames; i++)
                            {
                                int f = (int)((long)i * n / mixFrames) * ch.Chans;
                                mix[2 * i] += buffer[f] * volume;
                                mix[2 * i + 1] += buffer[f + ch.Chans - 1] * volume;
                            }
                        }
                        ended = ch.Ended;
                        if (ended) ch.State = PlaybackState.Stopped;
                    }
                    Flush();
                    if (ended && (ch.Flags & BassFlags.AutoFree) != 0) Bass.StreamFree(ch.Handle);
                }
            }
        }

        /// <summary>The stand-in input hears silence: it hands the procedure zeros at real-time pace.</summary>
        private static void Record(BassChannel ch, double dt)
        {
            int frames;
            lock (ch)
            {
                ch.Due += dt * ch.Freq;
                frames = (int)ch.Due;
                ch.Due -= frames;
            }
            if (frames == 0) return;
            var data = new byte[frames * ch.BytesPerFrame];
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (!ch.Record!(ch.Handle, h.AddrOfPinnedObject(), data.Length, ch.RecordUser)) Bass.ChannelStop(ch.Handle);
            }
            finally { h.Free(); }
        }
    }
}
