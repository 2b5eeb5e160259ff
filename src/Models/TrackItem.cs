using System;
using System.IO;

namespace alreTia.Models
{
    /// <summary>
    /// A library track, or a saved internet stream (FilePath then holds its URL).
    /// </summary>
    public class TrackItem
    {
        public long Id { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string FileHash { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Album { get; set; } = string.Empty;
        public string Genre { get; set; } = string.Empty;
        public int Year { get; set; }
        public double DurationMs { get; set; }
        public int Bitrate { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public DateTime DateAddedUtc { get; set; } = DateTime.UtcNow;
        public string CoverArtUrl { get; set; } = string.Empty;
        public double CueInMs { get; set; }
        public double IntroMs { get; set; }
        public double NextMs { get; set; }
        public double CueOutMs { get; set; }
        public double GainDb { get; set; }
        public bool IsInternetStream { get; set; }
        public bool ReadStreamMetadata { get; set; } = true;
        public string CustomStreamName { get; set; } = string.Empty;
        public bool IsCommercial { get; set; }
        public bool IsJingle { get; set; }

        public string DisplayName => !string.IsNullOrWhiteSpace(FileName) ? FileName : Path.GetFileName(FilePath);
    }
}
