/*
 * Holds rotation and playback settings with their defaults: track and artist separation windows in
 * minutes, artist-splitting keywords, crossfade and fade lengths, silence detection, Auto DJ
 * mixing options and playlist looping. It contains no logic and validates nothing, so any range is
 * accepted here.
 */
namespace alreTia.Models
{
    public class RotationRules
    {
        public int TrackSeparationMinutes { get; set; } = 60;
        public int ArtistSeparationMinutes { get; set; } = 30;
        public bool UseOnlyPrimaryArtist { get; set; } = false;
        /// <summary>
        /// A newline-separated list of separator tokens, one per line, such as the comma, the
        /// slash, "feat." and "vs.".
        /// </summary>
        public string MultiArtistKeywords { get; set; } = ",\n/\n;\nft.\nfeat.\nfeaturing\npart.\n&\nx\nvs.";
        public bool ReadTagsFirst { get; set; } = true;
        public bool EnableContingencyFallback { get; set; } = true;
        public bool RespectPriorities { get; set; } = true;
        public bool CrossfadeEnabled { get; set; } = true;
        /// <summary>
        /// DefaultCrossfadeMs, FadeOutMs and FadeInMs have no initializer, so they start at 0 even
        /// though the crossfade and automix flags default to true.
        /// </summary>
        public int DefaultCrossfadeMs { get; set; }
        public bool ProtectJingles { get; set; } = true;
        public bool SilenceDetectorEnabled { get; set; } = true;
        public double SilenceThresholdDb { get; set; } = -38.0;
        public int SilenceLeadMs { get; set; } = 350;
        public bool AutoDjEnabled { get; set; } = true;
        public AutoDjPlaybackMode AutoDjMode { get; set; } = AutoDjPlaybackMode.SmartDjMix;
        public double AutoDjBpmTolerancePercent { get; set; } = 5.0;
        public bool AutoDjHarmonicMixing { get; set; } = true;
        public bool AutoDjBeatSyncEnabled { get; set; } = true;
        public bool AutoDjBassCutoffEnabled { get; set; } = true;
        public bool AutoMixEnabled { get; set; } = true;
        public int FadeOutMs { get; set; }
        public int FadeInMs { get; set; }
        public int AutoDjMixPercent { get; set; } = 80;
        public int AutoDjQuickMixDurationSec { get; set; } = 120;
        public bool AutoDjQuickMixEnabled { get; set; }
        public bool AutoDjVocalClashAvoidance { get; set; } = true;
        public bool LoopPlaylist { get; set; } = true;
        public bool DeleteOnPlay { get; set; }
    }
}
