// Stand-in for ManagedBass (the BASS audio library's .NET wrapper), written for this project: the
// enums, delegates and structures alreTia uses, with BASS's values.
using System;

namespace ManagedBass
{
    [Flags]
    public enum BassFlags
    {
        Default = 0,
        Float = 0x100,
        FxFreeSource = 0x10000,
        Prescan = 0x20000,
        AutoFree = 0x40000,
        Decode = 0x200000,
    }

    public enum ChannelAttribute
    {
        Volume = 2,
        Tempo = 0x10000,
        Pitch = 0x10001,
    }

    /// <summary>
    /// BASS also reports 2 for a channel stalled waiting for data and 4 for a channel whose device
    /// is paused; this enum has no names for those states.
    /// </summary>
    public enum PlaybackState
    {
        Stopped = 0,
        Playing = 1,
        Paused = 3,
    }

    [Flags]
    public enum SyncFlags
    {
        Position = 0,
        End = 2,
        MetadataReceived = 4,
        OggChange = 12,
        Mixtime = 0x40000000,
    }

    public enum DataFlags
    {
        FFT512 = unchecked((int)0x80000001),
    }

    public enum PositionFlags
    {
        Bytes = 0,
    }

    public enum TagType
    {
        OGG = 2,
        META = 5,
    }

    public enum EffectType
    {
        DXParamEQ = 7,
    }

    [Flags]
    public enum DeviceInitFlags
    {
        Default = 0,
    }

    public enum StreamProcedureType
    {
        Push = -1,
    }

    public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);

    public delegate void DSPProcedure(int Handle, int Channel, IntPtr Buffer, int Length, IntPtr User);

    public delegate bool RecordProcedure(int Handle, IntPtr Buffer, int Length, IntPtr User);

    public delegate void DownloadProcedure(IntPtr Buffer, int Length, IntPtr User);

    public struct DeviceInfo
    {
        public string Name { get; internal set; }
        public string Driver { get; internal set; }
        public bool IsDefault { get; internal set; }
        public bool IsEnabled { get; internal set; }
    }

    public struct ChannelInfo
    {
        public int Frequency { get; internal set; }
        public int Channels { get; internal set; }
        public BassFlags Flags { get; internal set; }
    }
}

namespace ManagedBass.DirectX8
{
    /// <summary>DirectX 8 parametric EQ settings: centre 80–16000 Hz (below a third of the
    /// channel's rate), bandwidth 1–36 semitones, gain ±15 dB.</summary>
    public class DXParamEQParameters
    {
        public float fCenter = 8000;
        public float fBandwidth = 12;
        public float fGain;
    }
}
