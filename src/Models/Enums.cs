/*
 * Enumerations shared across the models and services. Each member takes an integer value from 0 in
 * the order declared, and a field that is not set holds the first member, so reordering members
 * changes any value stored as a number and also changes the default. The types are distinct, so
 * moving a value from one enum to another needs an explicit cast.
 */
namespace alreTia.Models
{
    public enum PlaylistItemType
    {
        Track,
        FolderRandom,
        FolderSequential,
        FolderShuffle,
        FolderSingleTrack,
        FolderBatch,
        JingleSweeper,
        TimeAnnouncement,
        CommercialBlock,
        CommercialSpot,
        StopMarker,
        PauseSilence,
        InternetStream
    }

    public enum ItemPlayState { Scheduled, Upcoming, Next, OnAir, Played }

    public enum FolderPlaybackMode { SingleTrack, BatchCount, FullFolder }

    public enum ClockItemType { FolderMusic, TimeAnnouncement, CommercialBlock, JingleSweeper }

    /// <summary>
    /// Its members share names and positions with FolderPlaybackMode, so an integer cast maps each
    /// member to the member of the same name.
    /// </summary>
    public enum ClockItemMode { SingleTrack, BatchCount, FullFolder }

    public enum ScheduleBlockType { CommercialSpots, MusicalClock, PlaylistFile }

    public enum FixedPositionType { Rotative, First, Last }

    public enum CommercialBlockBehavior { WaitForSongEnd, FadeOutMasterThenResume, PauseMasterThenResume }

    /// <summary>The free tier is the default (0) value.</summary>
    public enum LicenseTier { Community, ProCommercial, NetworkEnterprise }

    public enum AutoDjPlaybackMode { Sequential, SmartDjMix }

    public enum DeckPlaybackMode { Sequential, Random }

    public enum FolderPriority { Low, Normal, High }

    public enum RadioAudioCategory { Music, Sweeper, Jingle, Separator, StationId, Stream }

    public enum StartupPlayoutMode { LastSession, Blank, SpecificPlaylist, AutoDj }

    public enum AppThemeMode { Dark, Slate, Charcoal, Light, Classic }

    public enum UpdateCheckStatus { UpToDate, UpdateAvailable, ServerUnavailable, Error }

    public enum MetadataPautaRule { FreezeLastSong, SendRealTags, MaskStaticText }

    public enum EncoderState { Disconnected, Connecting, Streaming, Reconnecting }

    public enum StationConnectionStatus { Disconnected, WaitingRemote, Connected }

    public enum WebRtcConnectionStatus { Disconnected, Connecting, Connected }

    public enum WebRtcInterconnectRole { Broadcaster, Subscriber }

    public enum ActiveDeck { DeckA, DeckB }

    public enum AudioRoutingMode { OnAir, Cue }
}
