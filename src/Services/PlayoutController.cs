using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Plays the on-air queue on the engine's two decks: each track starts on the idle deck while
    /// the other fades out, when the current one ends or, with AutoMix, at its mix point. One item
    /// changes at a time (_gate); engine events arrive on timer and library threads and the queue
    /// is changed through PlaylistManagerService.RunOnUi.
    /// </summary>
    public class PlayoutController
    {
        private static readonly Lazy<PlayoutController> _instance = new Lazy<PlayoutController>(() => new PlayoutController());
        public static PlayoutController Instance => _instance.Value;

        private readonly BassAudioEngine _engine = BassAudioEngine.Instance;
        private readonly PlaylistManagerService _playlist = PlaylistManagerService.Instance;
        private readonly RotationEngineService _rotation = RotationEngineService.Instance;
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly object _sync = new object();
        // Spots of the breaks fired here, by item Uid, with the break name for the proof of play.
        private readonly Dictionary<string, (CommercialSpot Spot, string BlockName)> _spots = new Dictionary<string, (CommercialSpot, string)>();

        private PlaylistItem? _currentItem;
        private PlaylistItem? _nextItem;
        // Counts what went on air; an end that arrives for an older session is ignored, and
        // _endClaimed lets only the first end of the current one through.
        private int _session;
        private bool _endClaimed = true;
        private DateTime _startedUtc;
        private string _identity = string.Empty;
        // The last session whose track AutoMix mixed into the next item: beat sync applies to that start.
        private int _mixSession = -1;
        // Worked out off the audio thread: the last sound of the track on air (silence detector) and
        // the BPM of the files on air and next (beat sync).
        private Task<double>? _soundEnd;
        private Dictionary<string, Task<double>> _bpm = new Dictionary<string, Task<double>>();

        public TrackItem? CurrentTrack { get; private set; }
        public TrackItem? NextTrack { get; private set; }
        public bool IsPlaying { get; private set; }
        public double CurrentTrackRemainingMs { get; private set; }

        /// <summary>Playout stops whenever the current item ends (BtnAutoStop).</summary>
        public bool AutoStopAfterCurrent { get; set; }

        /// <summary>The current track starts again whenever it ends (BtnTrackLoop).</summary>
        public bool LoopCurrentTrack { get; set; }

        public event Action<TrackItem?, TrackItem?>? OnAirStateChanged;
        public event Action<string>? StationIdentityChanged;

        private RotationRules Rules => _rotation.Rules;
        private bool SmartMix => Rules.AutoDjMode == AutoDjPlaybackMode.SmartDjMix;
        private int FadeOutMs => Rules.CrossfadeEnabled ? (Rules.FadeOutMs > 0 ? Rules.FadeOutMs : Rules.DefaultCrossfadeMs) : 0;

        private PlayoutController()
        {
            _engine.OnTrackFinished += OnEngineTrackFinished;
            _engine.OnPlaybackProgress += OnEngineProgress;
        }

        public async Task StartPlayoutAsync()
        {
            if (IsPlaying) return;
            await AdvanceAsync(-1, 0, natural: false);
        }

        /// <summary>
        /// Plays the next item now; the current one, if any, fades out.
        /// </summary>
        public Task TryPlayNextAsync() => AdvanceAsync(-1, FadeOutMs, natural: false);

        /// <summary>
        /// Puts a track on air now. A queue item that resolves to this track goes on air with it;
        /// the caller has logged the track it replaces.
        /// </summary>
        public async Task PlayTrackDirectAsync(TrackItem track)
        {
            await _gate.WaitAsync();
            try
            {
                var items = _playlist.Snapshot();
                bool Matches(PlaylistItem i) => i.PreparedNextTrack == track || i.CurrentTrack == track
                    || (!PlaylistManagerService.IsFolder(i) && string.Equals(i.TargetPath, track.FilePath, StringComparison.OrdinalIgnoreCase));
                var item = items.FirstOrDefault(i => i.PlayState == ItemPlayState.OnAir && Matches(i)) ?? items.FirstOrDefault(i => i.PlayState != ItemPlayState.Played && Matches(i));
                await PlayAsync(item, track, FadeOutMs);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task RefreshNextTrackAsync()
        {
            await _gate.WaitAsync();
            try
            {
                await RefreshNextCoreAsync();
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Stops the decks; the item on air counts as played and goes to the play history.
        /// </summary>
        public async Task StopAsync()
        {
            await _gate.WaitAsync();
            try
            {
                await LogPlayedAsync(_currentItem, CurrentTrack);
                _engine.Stop();
                if (_currentItem != null) _currentItem.PlayState = ItemPlayState.Played;
                await StopCoreAsync(0);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Fires a break now: its spots go next in the queue. Waiting for the song's end, the
        /// current item finishes first; otherwise it fades out (FadeOutMs) or is cut (pause).
        /// </summary>
        public async Task TriggerCommercialBlockAsync(CommercialBlock block)
        {
            var spots = await CommercialTrafficService.Instance.ResolveBlockSpotsAsync(block);
            if (spots.Count == 0) return;
            CommercialTrafficService.Instance.TriggerBlock(block, spots);

            await _gate.WaitAsync();
            try
            {
                var items = InsertSpots(block, spots, _currentItem);
                _playlist.SetCustomNextItem(items[0]);
                await RefreshNextCoreAsync();
            }
            finally
            {
                _gate.Release();
            }

            if (IsPlaying && block.Behavior == CommercialBlockBehavior.WaitForSongEnd) return;
            int fadeMs = block.Behavior == CommercialBlockBehavior.PauseMasterThenResume ? 0 : block.FadeOutMs > 0 ? block.FadeOutMs : FadeOutMs;
            await AdvanceAsync(-1, fadeMs, natural: false);
        }

        private void OnEngineTrackFinished(TrackItem track)
        {
            int session;
            lock (_sync)
            {
                if (track != CurrentTrack || _endClaimed) return;
                _endClaimed = true;
                session = _session;
            }
            _ = Task.Run(() => AdvanceAsync(session, FadeOutMs, natural: true));
        }

        private void OnEngineProgress(ActiveDeck deck, double posMs, double lenMs)
        {
            var track = CurrentTrack;
            if (track == null || string.IsNullOrEmpty(track.FilePath) || deck != _engine.CurrentOnAirDeck) return;
            double endMs = track.CueOutMs > 0 && track.CueOutMs < lenMs ? track.CueOutMs : lenMs;
            CurrentTrackRemainingMs = Math.Max(0, endMs - posMs);

            // AutoMix starts the next item at the track's Next cue, or a crossfade before its end
            // (Auto DJ tracks with Smart DJ quick mix: after the set seconds). Jingles may be
            // protected from mixing.
            if (endMs <= 0 || !Rules.AutoMixEnabled || (Rules.ProtectJingles && track.IsJingle)) return;
            int crossfadeMs = Rules.CrossfadeEnabled ? Rules.DefaultCrossfadeMs : 0;
            // Without a Next cue the silence detector mixes the lead (and the crossfade) before the
            // track's last sound.
            double lastSoundMs = Rules.SilenceDetectorEnabled && _soundEnd is { IsCompletedSuccessfully: true } soundEnd ? Math.Min(endMs, soundEnd.Result) : 0;
            double quickMs = SmartMix && Rules.AutoDjQuickMixEnabled && _currentItem?.IsAutoDjGenerated == true ? Rules.AutoDjQuickMixDurationSec * 1000.0 : 0;
            bool quick = quickMs > 0 && quickMs < endMs - crossfadeMs;
            double mixMs = quick ? quickMs : track.NextMs > 0 ? track.NextMs : lastSoundMs > 0 ? lastSoundMs - Rules.SilenceLeadMs - crossfadeMs : crossfadeMs > 0 ? endMs - crossfadeMs : 0;
            if (mixMs <= 0 || posMs < mixMs || LoopCurrentTrack || AutoStopAfterCurrent || _nextItem?.ItemType == PlaylistItemType.StopMarker) return;
            // Smart DJ mix waits while the outgoing track has voice; its end still ends it.
            if (SmartMix && Rules.AutoDjVocalClashAvoidance && _engine.HasActiveVocalEnergy(deck)) return;

            int session;
            lock (_sync)
            {
                if (track != CurrentTrack || _endClaimed) return;
                _endClaimed = true;
                session = _mixSession = _session;
            }
            // From the Next cue, or the lead before its last sound, the outgoing track fades over what
            // is left of it.
            int fadeMs = quick ? Math.Max(FadeOutMs, 1200) : track.NextMs > 0 || lastSoundMs > 0 ? (int)Math.Max(FadeOutMs, endMs - posMs) : FadeOutMs;
            _ = Task.Run(() => AdvanceAsync(session, fadeMs, natural: true));
        }

        /// <summary>
        /// Ends the current item (session -1: whatever is on air) and puts the next on air.
        /// </summary>
        private async Task AdvanceAsync(int session, int fadeOutMs, bool natural)
        {
            await _gate.WaitAsync();
            try
            {
                if (session >= 0 && session != _session) return;
                var item = _currentItem;
                var track = CurrentTrack;
                await LogPlayedAsync(item, track);

                if (natural && LoopCurrentTrack && track != null && await PlayAsync(item, track, fadeOutMs)) return;
                if (natural && AutoStopAfterCurrent)
                {
                    if (item != null) item.PlayState = ItemPlayState.Played;
                    await StopCoreAsync(fadeOutMs);
                    return;
                }
                if (item != null && PlaylistManagerService.IsFolder(item) && item.BatchPlayed < TracksDue(item))
                {
                    var more = await _playlist.GetTrackFromPlaylistItemAsync(item);
                    if (more != null && PlaylistManagerService.IsTrackPlayable(more) && await PlayAsync(item, more, fadeOutMs)) return;
                }
                if (item != null) item.PlayState = ItemPlayState.Played;
                await PlayNextItemAsync(item, fadeOutMs);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task PlayNextItemAsync(PlaylistItem? finished, int fadeOutMs)
        {
            bool looped = false, autoDj = false;
            while (true)
            {
                var next = _playlist.UpcomingItems().FirstOrDefault();
                if (next == null)
                {
                    // End of the queue: loop it, else let Auto DJ add a track, else stop.
                    if (Rules.LoopPlaylist && !looped && _playlist.Snapshot().Count > 0)
                    {
                        looped = true;
                        _playlist.ResetForLoop();
                        continue;
                    }
                    if (Rules.AutoDjEnabled && !autoDj)
                    {
                        autoDj = true;
                        if (await _rotation.GenerateAndInjectAutoDjTrackAsync()) continue;
                    }
                    await StopCoreAsync(fadeOutMs);
                    return;
                }

                switch (next.ItemType)
                {
                    case PlaylistItemType.StopMarker:
                        next.PlayState = ItemPlayState.Played;
                        await StopCoreAsync(fadeOutMs);
                        return;
                    case PlaylistItemType.CommercialBlock:
                        next.PlayState = ItemPlayState.Played;
                        await ExpandBlockAsync(next);
                        continue;
                    case PlaylistItemType.PauseSilence:
                        double pauseMs = next.DurationMs > 0 ? next.DurationMs : 5000;
                        await PlayTimedAsync(next, fadeOutMs, () => DateTime.UtcNow - _startedUtc >= TimeSpan.FromMilliseconds(pauseMs));
                        return;
                    case PlaylistItemType.TimeAnnouncement:
                        if (TimeVoiceService.Instance.PlayTimeAnnouncement(DateTime.Now))
                        {
                            await PlayTimedAsync(next, fadeOutMs, () => !_engine.IsTimeVoicePlaying());
                            return;
                        }
                        next.PlayState = ItemPlayState.Played;
                        continue;
                }

                // Delete-on-play: a plain track replaces the item before it at the top of the
                // queue, unless folders are queued.
                if (Rules.DeleteOnPlay && next.ItemType == PlaylistItemType.Track && !_playlist.HasFoldersInQueue())
                {
                    _playlist.RunOnUi(() =>
                    {
                        if (finished != null && finished != next) _playlist.Queue.Remove(finished);
                        int idx = _playlist.Queue.IndexOf(next);
                        if (idx > 0) _playlist.Queue.Move(idx, 0);
                    });
                }

                var track = await _playlist.GetTrackFromPlaylistItemAsync(next);
                if (track != null && PlaylistManagerService.IsTrackPlayable(track) && await PlayAsync(next, track, fadeOutMs)) return;
                next.PlayState = ItemPlayState.Played;
            }
        }

        private async Task<bool> PlayAsync(PlaylistItem? item, TrackItem track, int fadeOutMs)
        {
            var oldDeck = _engine.CurrentOnAirDeck;
            var deck = oldDeck == ActiveDeck.DeckA ? ActiveDeck.DeckB : ActiveDeck.DeckA;
            var startedUtc = DateTime.UtcNow;
            // Beat sync: mixed into from the track on air, a track whose BPM is within the tolerance
            // starts at the outgoing tempo and slides back to its own over 4 s once the mix is over.
            double outBpm = Bpm(CurrentTrack), inBpm = Bpm(track);
            double speed = _mixSession == _session && SmartMix && Rules.AutoDjBeatSyncEnabled && outBpm > 0 && inBpm > 0
                && Math.Abs(outBpm / inBpm - 1) * 100 <= Rules.AutoDjBpmTolerancePercent ? outBpm / inBpm : 1.0;
            if (!_engine.LoadAndPlayDeck(deck, track, 0, Rules.CrossfadeEnabled ? Rules.FadeInMs : 0, speed, 4000, fadeOutMs)) return false;
            _soundEnd = Rules.SilenceDetectorEnabled && track.NextMs <= 0 ? Task.Run(() => WaveformPeakService.Instance.AutoDetectSilenceThresholds(track.FilePath, Rules.SilenceThresholdDb).outMs) : null;
            _engine.FadeOutAndStopDeck(oldDeck, fadeOutMs, SmartMix && Rules.AutoDjBassCutoffEnabled);
            await SetOnAirAsync(item, track, startedUtc);
            return true;
        }

        private double Bpm(TrackItem? track) => track != null && _bpm.TryGetValue(track.FilePath, out var bpm) && bpm.IsCompletedSuccessfully ? bpm.Result : 0;

        /// <summary>
        /// A pause or a time announcement: on air (as a track without a file) until done() says
        /// it is over.
        /// </summary>
        private async Task PlayTimedAsync(PlaylistItem item, int fadeOutMs, Func<bool> done)
        {
            _engine.FadeOutAndStopDeck(_engine.CurrentOnAirDeck, fadeOutMs);
            int session = await SetOnAirAsync(item, new TrackItem { Artist = item.Artist, Title = item.MainDisplayTitle, DurationMs = item.DurationMs, IsJingle = true });
            _ = Task.Run(async () =>
            {
                while (session == _session && !done()) await Task.Delay(100);
                await AdvanceAsync(session, FadeOutMs, natural: true);
            });
        }

        /// <summary>
        /// startedUtc: when the deck began to play (the on-air time of a spot's proof of play counts
        /// from there); now when not given.
        /// </summary>
        private async Task<int> SetOnAirAsync(PlaylistItem? item, TrackItem track, DateTime? startedUtc = null)
        {
            int session;
            lock (_sync)
            {
                session = ++_session;
                _endClaimed = false;
                _currentItem = item;
                CurrentTrack = track;
                CurrentTrackRemainingMs = track.DurationMs;
                _startedUtc = startedUtc ?? DateTime.UtcNow;
                IsPlaying = true;
            }
            if (item != null)
            {
                item.PlayState = ItemPlayState.OnAir;
                if (PlaylistManagerService.IsFolder(item))
                {
                    item.CurrentTrack = track;
                    item.PreparedNextTrack = null;
                    item.BatchPlayed++;
                }
            }

            string identity = item?.IsAutoDjGenerated == true ? "Auto DJ" : _playlist.CurrentPlaylistName;
            if (identity != _identity)
            {
                _identity = identity;
                StationIdentityChanged?.Invoke(identity);
            }
            await RefreshNextCoreAsync();
            OnAirStateChanged?.Invoke(track, NextTrack);
            return session;
        }

        private async Task StopCoreAsync(int fadeOutMs)
        {
            _engine.FadeOutAndStopDeck(_engine.CurrentOnAirDeck, fadeOutMs);
            lock (_sync)
            {
                _session++;
                _endClaimed = true;
                _currentItem = null;
                CurrentTrack = null;
                CurrentTrackRemainingMs = 0;
                IsPlaying = false;
            }
            await RefreshNextCoreAsync();
            OnAirStateChanged?.Invoke(null, NextTrack);
        }

        /// <summary>
        /// Marks on-air, next and upcoming rows, resolves the next item's track (a folder's pick)
        /// and recalculates the air times.
        /// </summary>
        private async Task RefreshNextCoreAsync()
        {
            var onAir = _currentItem;
            _playlist.RunOnUi(() => _playlist.MarkCurrentAndNext(onAir == null ? -1 : _playlist.Queue.IndexOf(onAir)));
            var next = _nextItem = _playlist.UpcomingItems().FirstOrDefault();
            TrackItem? nextTrack = null;
            if (next != null && next.ItemType != PlaylistItemType.StopMarker)
            {
                nextTrack = await _playlist.GetTrackFromPlaylistItemAsync(next)
                    ?? new TrackItem { Artist = next.Artist, Title = next.MainDisplayTitle, DurationMs = next.DurationMs };
            }
            NextTrack = nextTrack;
            // Beat sync: the BPM of the tracks on air and next, each worked out once, as the next is prepared.
            if (SmartMix && Rules.AutoDjBeatSyncEnabled)
                _bpm = new[] { CurrentTrack, nextTrack }.OfType<TrackItem>().Select(t => t.FilePath).Distinct()
                    .ToDictionary(p => p, p => _bpm.TryGetValue(p, out var bpm) ? bpm : Task.Run(() => BassAudioEngine.DetectBpmWithBassFx(p)));
            _playlist.RunOnUi(() => _playlist.RecalculateAirTimes(CurrentTrackRemainingMs));
            _playlist.NotifyQueueModified();
        }

        /// <summary>
        /// Play history of what just went off air: music goes to the rotation engine and the
        /// database log, spots to the proof of play with the time they were on air.
        /// </summary>
        private async Task LogPlayedAsync(PlaylistItem? item, TrackItem? track)
        {
            if (track == null) return;
            if (item?.ItemType == PlaylistItemType.CommercialSpot)
            {
                var (spot, blockName) = _spots.Remove(item.Uid, out var fired) ? fired
                    : (new CommercialSpot { Id = item.CommercialSpotId, ClientName = item.Artist, CampaignTitle = item.Title, CategoryRubro = item.CommercialRubro, FilePath = item.TargetPath, DurationMs = item.DurationMs }, "Tanda");
                await CommercialTrafficService.Instance.RecordProofOfPlayAsync(spot, (DateTime.UtcNow - _startedUtc).TotalMilliseconds, blockName);
                return;
            }
            if (item != null && item.ItemType != PlaylistItemType.Track && !PlaylistManagerService.IsFolder(item)) return;

            if (item != null && PlaylistManagerService.IsFolder(item))
                _rotation.CommitTrackPlayed(item.TargetPath, track.FilePath, item.ItemType != PlaylistItemType.FolderSequential);
            _rotation.RecordTrackPlayed(track);
            await _db.MarkTrackPlayedAsync(track.Id, track.FilePath, track.Artist, track.Title, track.DurationMs);
        }

        private static int TracksDue(PlaylistItem folderItem)
        {
            if (folderItem.FolderMode == FolderPlaybackMode.FullFolder) return RotationEngineService.GetAudioFiles(folderItem.TargetPath).Count;
            if (folderItem.FolderMode == FolderPlaybackMode.BatchCount || folderItem.ItemType == PlaylistItemType.FolderBatch) return Math.Max(1, folderItem.BatchCount);
            return 1;
        }

        /// <summary>
        /// A queued break item: its block (by id, else by name) is resolved and its spots go in
        /// after it.
        /// </summary>
        private async Task ExpandBlockAsync(PlaylistItem blockItem)
        {
            var block = blockItem.CommercialBlockId > 0
                ? await _db.GetCommercialBlockByIdAsync(blockItem.CommercialBlockId)
                : (await _db.GetAllCommercialBlocksAsync()).FirstOrDefault(b => string.Equals(b.Name, blockItem.Title, StringComparison.OrdinalIgnoreCase));
            if (block == null) return;
            var spots = await CommercialTrafficService.Instance.ResolveBlockSpotsAsync(block);
            if (spots.Count > 0) InsertSpots(block, spots, blockItem);
        }

        /// <summary>
        /// Queues the spots after the given item (at the top without one). Sentinel spots become a
        /// time announcement or a sweeper.
        /// </summary>
        private List<PlaylistItem> InsertSpots(CommercialBlock block, List<CommercialSpot> spots, PlaylistItem? after)
        {
            var items = spots.Select(spot =>
            {
                if (spot.FilePath == "[TIME_ANNOUNCEMENT]")
                    return new PlaylistItem { ItemType = PlaylistItemType.TimeAnnouncement, Title = "Locución de Hora Exacta", Artist = "Cabina", TargetPath = "[HORA]" };
                var item = new PlaylistItem
                {
                    ItemType = spot.FilePath == "[JINGLE_SWEEPER]" ? PlaylistItemType.JingleSweeper : PlaylistItemType.CommercialSpot,
                    Title = spot.CampaignTitle,
                    Artist = spot.ClientName,
                    TargetPath = spot.FilePath,
                    DurationMs = spot.DurationMs,
                    CommercialBlockId = block.Id,
                    CommercialSpotId = spot.Id,
                    CommercialRubro = spot.CategoryRubro
                };
                if (item.ItemType == PlaylistItemType.CommercialSpot) _spots[item.Uid] = (spot, block.Name);
                return item;
            }).ToList();

            _playlist.RunOnUi(() =>
            {
                int at = after == null ? 0 : _playlist.Queue.IndexOf(after) + 1;
                for (int i = 0; i < items.Count; i++) _playlist.Queue.Insert(at + i, items[i]);
            });
            return items;
        }
    }
}
