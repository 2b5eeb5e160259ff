using System;

namespace alreTia.Models
{
    /// <summary>
    /// Rotation rule of one folder, used when a track is picked from it.
    /// </summary>
    public class FolderSeparationRule
    {
        public long Id { get; set; }
        public string FolderPath { get; set; } = string.Empty;
        public bool IncludeSubfolders { get; set; } = true;
        public FolderPriority Priority { get; set; } = FolderPriority.Normal;
        public DeckPlaybackMode PlaybackMode { get; set; } = DeckPlaybackMode.Random;
        public bool OverrideGlobalRules { get; set; }
        public int TrackSeparationMinutes { get; set; } = 60;
        public int ArtistSeparationMinutes { get; set; } = 30;
    }

    public class WatchedFolderInfo
    {
        public string FolderPath { get; set; } = string.Empty;
        public string FolderName { get; set; } = string.Empty;
    }

    /// <summary>
    /// A song's play count in the music audit ranking.
    /// </summary>
    public class SongPlayStatItem
    {
        public long TrackId { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public double DurationMs { get; set; }
        public int PlayCount { get; set; }
        public DateTime? LastPlayedUtc { get; set; }
    }

    /// <summary>
    /// One row of the play history (as-run log).
    /// </summary>
    public class SongPlayHistoryRecord
    {
        public long Id { get; set; }
        public long TrackId { get; set; }
        public DateTime PlayedAtUtc { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public double DurationMs { get; set; }
        public string CoverPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cue points of a track in milliseconds, as found by the automatic cue analysis.
    /// </summary>
    public class CuePoints
    {
        public double CueInMs { get; set; }
        public double IntroMs { get; set; }
        public double NextMs { get; set; }
        public double CueOutMs { get; set; }
    }

    /// <summary>
    /// Library size and play history totals of the music audit.
    /// </summary>
    public class MusicAuditTotals
    {
        public int Tracks { get; set; }
        public int Plays { get; set; }
        public double Hours { get; set; }
    }

    /// <summary>
    /// One streaming server endpoint of the multi-encoder.
    /// </summary>
    public class StreamingEncoderItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public bool IsEnabled { get; set; } = true;
        public EncoderState State { get; set; } = EncoderState.Disconnected;
        public string ServerHost { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int ServerPort { get; set; } = 8000;
        public string MountPoint { get; set; } = "/live.ogg";
        public string Username { get; set; } = "source";
        // Ogg Vorbis quality, -0.1 to 1.0 (0.4 ≈ 128 kbps)
        public float Quality { get; set; } = 0.4f;
        public string Genre { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsPublic { get; set; }
    }
}
