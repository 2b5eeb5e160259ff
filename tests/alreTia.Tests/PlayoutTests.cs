/*
 * Plays short generated WAV files through PlayoutController.Instance in real time and checks queue
 * states, play history, proof-of-play and timing as the queue advances. PlayoutTestBase resets the
 * shared playout, playlist and rotation singletons before each test and stops playout after it.
 * The Playout collection keeps these tests from running at the same time as DeskTests. Most tests
 * queue items, start playout and then poll with Until for a state change, because track ends,
 * mixes and breaks follow the audio engine's own timing.
 */
using System.Diagnostics;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

/// <summary>
/// The on-air queue played through PlayoutController on the stand-in output device (real time,
/// so the audio is short). The playout services are singletons: these tests run one at a time.
/// </summary>
[Collection("Playout")]
public class PlayoutTests : PlayoutTestBase
{
    private PlaylistItem Track(string artist, string title, double seconds, double cueOutMs = 0)
    {
        // The file name carries the artist and title. DurationMs is the file's length, and a
        // non-zero cueOutMs ends the track before that.
        string path = TestAudio.WriteWav(Path.Combine(_dir, $"{artist} - {title}.wav"), seconds);
        var item = new PlaylistItem { ItemType = PlaylistItemType.Track, TargetPath = path, Artist = artist, Title = title, DurationMs = seconds * 1000, CueOutMs = cueOutMs };
        _playlist.Queue.Add(item);
        return item;
    }

    [Fact]
    public async Task TwoTracksPlayInTurnAndTheFirstIsLoggedWhenItEnds()
    {
        string title = "Primero " + Guid.NewGuid().ToString("N")[..8];
        var first = Track("Artista", title, 1.0);
        var second = Track("Artista", "Segundo", 1.0);

        await _playout.StartPlayoutAsync();
        // Right after start, the first item is on air and the second is already prepared as next.
        Assert.Equal(first.TargetPath, _playout.CurrentTrack!.FilePath);
        Assert.Equal(ItemPlayState.OnAir, first.PlayState);
        Assert.Equal(ItemPlayState.Next, second.PlayState);
        Assert.Equal(second.TargetPath, _playout.NextTrack!.FilePath);

        await Until(() => _playout.CurrentTrack?.FilePath == second.TargetPath);
        Assert.Equal(ItemPlayState.Played, first.PlayState);
        Assert.Equal(ItemPlayState.OnAir, second.PlayState);
        // The first track is logged when it ends, and it is found through its GUID-tagged title.
        var history = await DatabaseService.Instance.GetMusicPlayHistoryRangeAsync(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), title, 10);
        Assert.Equal(first.TargetPath, Assert.Single(history).FilePath);

        // Neither loop nor Auto DJ: the playout stops at the end of the queue.
        await Until(() => !_playout.IsPlaying);
        Assert.Null(_playout.CurrentTrack);
        Assert.Equal(ItemPlayState.Played, second.PlayState);
    }

    [Fact]
    public async Task TheEndOfATrackCutAtItsCueOutDoesNotSkipTheNextOne()
    {
        // The fading deck plays past the cue-out to the file's end, and both raise the engine's
        // end event: only the first may move the queue on.
        _rotation.Rules.FadeOutMs = 1500;
        // This is a 400 ms cue-out in a 1 s file with a 1.5 s fade. The first deck keeps sounding
        // past the cue-out, so its file-end event arrives while the second track is already on
        // air.
        var first = Track("Artista", "Corte", 1.0, cueOutMs: 400);
        var second = Track("Artista", "Segundo", 2.0);
        var third = Track("Artista", "Tercero", 1.0);

        await _playout.StartPlayoutAsync();
        await Until(() => second.PlayState == ItemPlayState.OnAir);
        // Waiting 1 s covers the first file's late end event; had that event moved the queue, the
        // third track would be on air now.
        await Task.Delay(1000);
        Assert.Equal(ItemPlayState.OnAir, second.PlayState);
        Assert.Equal(ItemPlayState.Next, third.PlayState);
        Assert.Equal(ItemPlayState.Played, first.PlayState);
    }

    [Fact]
    public async Task AFolderItemResolvesToATrackWhoseArtistsAreNotWithinTheSeparation()
    {
        // The GUID suffixes keep these artists out of any rotation history left by other tests.
        string a = "Sep" + Guid.NewGuid().ToString("N")[..6], b = "Otro" + Guid.NewGuid().ToString("N")[..6], c = "Invitado" + Guid.NewGuid().ToString("N")[..6];
        TestAudio.WriteWav(Path.Combine(_dir, $"{a} - Uno.wav"), 0.2);
        // Here a appears only as a featured artist, and the separation is expected to catch that
        // too.
        TestAudio.WriteWav(Path.Combine(_dir, $"{c} feat. {a} - Dos.wav"), 0.2);
        string allowed = TestAudio.WriteWav(Path.Combine(_dir, $"{b} - Tres.wav"), 0.2);
        // Records a play by artist a from another folder, so both files naming a fall inside the
        // artist separation and only b's file is allowed.
        _rotation.RecordTrackPlayed(new TrackItem { FilePath = "/otra/carpeta/cero.wav", Artist = a, Title = "Cero" });

        // Eight tries are made and every one must return b's file.
        for (int i = 0; i < 8; i++)
        {
            var folder = new PlaylistItem { ItemType = PlaylistItemType.FolderSingleTrack, TargetPath = _dir };
            var track = await _playlist.GetTrackFromPlaylistItemAsync(folder);
            Assert.Equal(allowed, track!.FilePath);
            // Resolving the item also stores the chosen track on it and copies that track's
            // artist.
            Assert.Same(track, folder.PreparedNextTrack);
            Assert.Equal(b, folder.Artist);
        }
    }

    [Fact]
    public async Task APlaylistFileRoundTripsTheQueueAndAppendsToIt()
    {
        var track = Track("Artista", "Tema", 0.5);
        track.NextMs = 300;
        // The track is saved as on air and is expected to load back as Next.
        track.PlayState = ItemPlayState.OnAir;
        var prepared = new TrackItem { FilePath = track.TargetPath, Artist = "Artista", Title = "Tema", DurationMs = 500 };
        // The folder item carries an already prepared track, which the saved file must keep.
        _playlist.Queue.Add(new PlaylistItem { ItemType = PlaylistItemType.FolderBatch, TargetPath = _dir, FolderMode = FolderPlaybackMode.BatchCount, BatchCount = 3, PreparedNextTrack = prepared });
        _playlist.Queue.Add(new PlaylistItem { ItemType = PlaylistItemType.PauseSilence, DurationMs = 8000 });
        _playlist.Queue.Add(new PlaylistItem { ItemType = PlaylistItemType.InternetStream, TargetPath = "http://127.0.0.1:1/radio", Title = "Radio", CustomBadge = "STREAM", CustomStreamName = "Mi Radio", ReadStreamMetadata = false });
        string path = Path.Combine(_dir, "Pauta de prueba.ebosslist");

        _playlist.SavePlaylist(path);
        _playlist.Queue.Clear();
        // Loading replaces the queue and takes the playlist name from the file name without its
        // extension.
        await _playlist.LoadPlaylistFromFileAsync(path);

        var q = _playlist.Queue;
        Assert.Equal("Pauta de prueba", _playlist.CurrentPlaylistName);
        Assert.Equal(new[] { PlaylistItemType.Track, PlaylistItemType.FolderBatch, PlaylistItemType.PauseSilence, PlaylistItemType.InternetStream }, q.Select(i => i.ItemType));
        Assert.Equal((track.TargetPath, "Artista", "Tema", 500.0, 300.0), (q[0].TargetPath, q[0].Artist, q[0].Title, q[0].DurationMs, q[0].NextMs));
        Assert.Equal(ItemPlayState.Next, q[0].PlayState);
        Assert.Equal((3, FolderPlaybackMode.BatchCount, track.TargetPath), (q[1].BatchCount, q[1].FolderMode, q[1].PreparedNextTrack.FilePath));
        Assert.Equal(8000, q[2].DurationMs);
        Assert.Equal(("STREAM", "Mi Radio", false), (q[3].CustomBadge, q[3].CustomStreamName, q[3].ReadStreamMetadata));

        // With false, the file's four items are appended to the four already loaded, giving 8, and
        // the name stays the same.
        await _playlist.LoadPlaylistFromFileAsync(path, false);
        Assert.Equal(8, q.Count);
        Assert.Equal("Pauta de prueba", _playlist.CurrentPlaylistName);
    }

    [Fact]
    public async Task AMusicalClockBlockGoesInAtTheTopOfTheLiveQueue()
    {
        TestAudio.WriteWav(Path.Combine(_dir, "Reloj - Uno.wav"), 0.2);
        var queued = Track("Artista", "Ya en cola", 0.2);
        var clock = MusicalClockService.Instance;
        // With ReplaceCurrentPlaylist false, the clock's items go in front of the existing queue
        // instead of replacing it.
        var block = new CommercialBlock
        {
            Name = "Reloj",
            BlockType = ScheduleBlockType.MusicalClock,
            ReplaceCurrentPlaylist = false,
            MusicalClockDefinitionJson = clock.SerializeClockDefinition(new List<MusicalClockItem>
            {
                new MusicalClockItem { ItemType = "Folder", FolderPath = _dir, FolderName = "Rock", FolderMode = FolderPlaybackMode.BatchCount, BatchCount = 2 },
                new MusicalClockItem { ItemType = "TimeAnnouncement" }
            })
        };

        await clock.ApplyBlockToLiveQueueAsync(block);

        var q = _playlist.Queue;
        // The folder entry becomes a FolderBatch and the time announcement becomes its own item;
        // the track queued earlier ends up last.
        Assert.Equal(new[] { PlaylistItemType.FolderBatch, PlaylistItemType.TimeAnnouncement, PlaylistItemType.Track }, q.Select(i => i.ItemType));
        Assert.Equal((_dir, 2), (q[0].TargetPath, q[0].BatchCount));
        // The folder item is already resolved to a file from that folder.
        Assert.StartsWith(_dir, q[0].PreparedNextTrack.FilePath);
        Assert.Same(queued, q[2]);
        Assert.False(string.IsNullOrEmpty(q[1].EstimatedAirTime));
    }

    [Fact]
    public async Task ATimeAnnouncementIsSpokenOrSkippedAndTheNextTrackFollows()
    {
        // Where System.Speech speaks (Windows) the announcement airs first; elsewhere it throws and
        // the item is passed over. Either way it ends played and the track after it goes on air.
        var time = new PlaylistItem { ItemType = PlaylistItemType.TimeAnnouncement, TargetPath = "[HORA]" };
        _playlist.Queue.Add(time);
        var track = Track("Artista", "Tras la hora", 1.0);

        await _playout.StartPlayoutAsync();
        // Right after start, the announcement is either on air with the time voice playing or
        // already passed over as Played.
        if (time.PlayState == ItemPlayState.OnAir) Assert.True(BassAudioEngine.Instance.IsTimeVoicePlaying());
        else Assert.Equal(ItemPlayState.Played, time.PlayState);

        // The limit is raised to 20 s because a spoken announcement has to finish first.
        await Until(() => track.PlayState == ItemPlayState.OnAir, 20000);
        Assert.Equal(ItemPlayState.Played, time.PlayState);
        Assert.Equal(track.TargetPath, _playout.CurrentTrack!.FilePath);
    }

    [Fact]
    public async Task WithLoopOnTheQueueAirsItsFirstItemAgainAtItsEnd()
    {
        // Loop off, the playout stops at the end (TwoTracksPlayInTurnAndTheFirstIsLoggedWhenItEnds).
        _rotation.Rules.LoopPlaylist = true;
        var first = Track("Artista", "Bucle uno", 0.5);
        var second = Track("Artista", "Bucle dos", 0.5);

        await _playout.StartPlayoutAsync();
        await Until(() => second.PlayState == ItemPlayState.OnAir);
        // The queue wraps: after the second track, the first goes on air again and playout keeps
        // running.
        await Until(() => first.PlayState == ItemPlayState.OnAir);

        Assert.True(_playout.IsPlaying);
        // With the wrap, the second item is prepared as next again.
        Assert.Equal(ItemPlayState.Next, second.PlayState);
    }

    [Fact]
    public async Task WithDeleteOnPlayAPlayedTrackLeavesTheQueue()
    {
        _rotation.Rules.DeleteOnPlay = true;
        var first = Track("Artista", "Se borra", 0.3);
        var second = Track("Artista", "Se queda", 1.0);

        await _playout.StartPlayoutAsync();
        await Until(() => second.PlayState == ItemPlayState.OnAir);

        // The played first track is removed by the time the second is on air.
        Assert.Equal(new[] { second }, _playlist.Queue);
    }

    [Fact]
    public async Task WithAutoDjOnAWatchedFolderTrackGoesOnAirWhenTheQueueRunsOut()
    {
        string folder = TestEnvironment.NewTempDir();
        // The unique name lets Until recognize the refill track from the watched folder.
        string refill = TestAudio.WriteWav(Path.Combine(folder, "AutoDj " + Guid.NewGuid().ToString("N")[..8] + " - Relleno.wav"), 1.0);
        // The watched folder lives in the shared database, so the finally block removes it to stop
        // later tests from refilling from it.
        await DatabaseService.Instance.AddWatchedFolderAsync(folder, "Random", 1);
        _rotation.Rules.AutoDjEnabled = true;
        Track("Artista", "Última de la lista", 0.3);
        try
        {
            await _playout.StartPlayoutAsync();
            await Until(() => _playout.CurrentTrack?.FilePath == refill);
            // The refill is appended to the queue and flagged as auto-DJ generated.
            Assert.True(_playlist.Queue.Last().IsAutoDjGenerated);
        }
        finally
        {
            await DatabaseService.Instance.RemoveWatchedFolderAsync(folder);
        }
    }

    [Fact]
    public async Task AStopMarkerStopsThePlayoutAfterTheItemBeforeIt()
    {
        var first = Track("Artista", "Antes del stop", 1.0);
        var stop = new PlaylistItem { ItemType = PlaylistItemType.StopMarker };
        _playlist.Queue.Add(stop);
        var after = Track("Artista", "Después del stop", 1.0);

        await _playout.StartPlayoutAsync();
        // The stop marker is consumed after the first track ends: both are Played, the next track
        // waits as Next and nothing is on air.
        await Until(() => !_playout.IsPlaying);

        Assert.Equal(new[] { ItemPlayState.Played, ItemPlayState.Played, ItemPlayState.Next }, new[] { first.PlayState, stop.PlayState, after.PlayState });
        Assert.Null(_playout.CurrentTrack);

        // Starting again continues from the track after the marker.
        await _playout.StartPlayoutAsync();
        Assert.Equal(after.TargetPath, _playout.CurrentTrack!.FilePath);
    }

    [Fact]
    public async Task AFiredBreakFadesTheSongOutPlaysItsSpotsAndRecordsTheirProofOfPlay()
    {
        // The spot plays to its end: the silence detector would mix this short one a third early.
        _rotation.Rules.SilenceDetectorEnabled = false;
        var db = DatabaseService.Instance;
        string client = "Cliente " + Guid.NewGuid().ToString("N")[..8];
        string spotFile = TestAudio.WriteWav(Path.Combine(_dir, "cuña.wav"), 1.0);
        // UpsertCommercialSpotAsync and UpsertCommercialBlockAsync return the stored items, whose
        // ids link the block to its single spot.
        var spot = await db.UpsertCommercialSpotAsync(new CommercialSpot { ClientName = client, CampaignTitle = "Oferta", FilePath = spotFile, DurationMs = 1000 });
        var block = await db.UpsertCommercialBlockAsync(new CommercialBlock { Name = "Tanda " + client, Behavior = CommercialBlockBehavior.FadeOutMasterThenResume, FadeOutMs = 1200 });
        await db.SaveBlockAssignmentsAsync(block.Id, new List<CommercialBlockAssignment> { new CommercialBlockAssignment { SpotId = spot.Id } });
        var song = Track("Artista", "Canción larga", 5.0);
        var after = Track("Artista", "Tras la tanda", 1.0);

        await _playout.StartPlayoutAsync();
        // The break fires while the 5 s song plays: the song ends up Played and the spot is on air
        // as soon as the call returns.
        await _playout.TriggerCommercialBlockAsync(block);

        Assert.Equal(spotFile, _playout.CurrentTrack!.FilePath);
        Assert.True(_playout.CurrentTrack.IsCommercial);
        Assert.Equal(ItemPlayState.Played, song.PlayState);
        // After the 1 s spot, the queue goes on with the next item, not the song.
        await Until(() => after.PlayState == ItemPlayState.OnAir);

        // Proof-of-play records are queried by local calendar date.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        var proof = Assert.Single(await db.GetProofOfPlayRecordsAsync(today, today, client));
        Assert.Equal(("Completed", block.Name), (proof.Status, proof.BlockName));
        // The spot lasts 1000 ms, and the recorded time played must fall between 900 and 1500 ms.
        Assert.InRange(proof.DurationMsPlayed, 900, 1500);
    }

    // AutoMix as shipped: silence detector and Smart DJ mix on, no crossfade.

    [Fact]
    public async Task ATrackWithoutCuesMixesIntoTheNextTheLeadBeforeItsLastSound()
    {
        // 1 s of tone then 4 s of silence: the last sound counts to 1120 ms (with its 120 ms
        // tail), so the next track starts 350 ms before, at 770 ms.
        _playlist.Queue.Add(new PlaylistItem { ItemType = PlaylistItemType.Track, TargetPath = TestAudio.WriteWav(Path.Combine(_dir, "Con silencio.wav"), 1.0, tailSilenceSeconds: 4.0) });
        var next = Track("Artista", "Tras el silencio", 1.0);

        await _playout.StartPlayoutAsync();
        // Timing starts once the first track is on air, so the 770 ms mix point should fall inside
        // 700 to 2000 ms, well before the 5 s file would end.
        var clock = Stopwatch.StartNew();
        await Until(() => next.PlayState == ItemPlayState.OnAir);
        Assert.InRange(clock.ElapsedMilliseconds, 700, 2000);
    }

    [Theory]
    [InlineData(125, 0.96)]
    [InlineData(140, 1.0)]
    public async Task BeatSyncStartsTheNextTrackAtTheOutgoingTempoWithinTheTolerance(double bpm, double rate)
    {
        PlaylistItem Clicks(double perMinute)
        {
            // Writes 4 s of audio with a 20 ms 1 kHz burst at the start of every beat; at 120 per
            // minute that is one burst every 0.5 s.
            string path = TestAudio.Write(Path.Combine(_dir, $"Clics {perMinute}.wav"), 4, t => t % (60 / perMinute) < 0.02 ? Math.Sin(2 * Math.PI * 1000 * t) : 0);
            var item = new PlaylistItem { ItemType = PlaylistItemType.Track, TargetPath = path };
            _playlist.Queue.Add(item);
            return item;
        }
        // The mix lasts 3 s; the tempo is measured before it slides back.
        (_rotation.Rules.FadeOutMs, _rotation.Rules.AutoDjBpmTolerancePercent) = (3000, 5);
        // The outgoing track is at 120 beats per minute. At 125 the gap is 5/120, about 4.2%,
        // which is within the 5% tolerance, so the incoming track should play at 120/125 = 0.96.
        // At 140 the gap is about 16.7%, so the track keeps its own speed, 1.0.
        Clicks(120);
        var second = Clicks(bpm);
        var clock = Stopwatch.StartNew();
        var positions = new System.Collections.Concurrent.ConcurrentQueue<(double At, double Ms)>();
        Action<ActiveDeck, double, double> note = (_, posMs, _) => positions.Enqueue((clock.Elapsed.TotalMilliseconds, posMs));

        // Prepares the next track before playout starts.
        await _playout.RefreshNextTrackAsync();
        await _playout.StartPlayoutAsync();
        await Until(() => second.PlayState == ItemPlayState.OnAir);
        // The handler is attached only after the second track goes on air, and it stays attached
        // for 2 s.
        BassAudioEngine.Instance.OnPlaybackProgress += note;
        await Task.Delay(2000);
        BassAudioEngine.Instance.OnPlaybackProgress -= note;
        var p = positions.ToArray();
        // The playback rate is the file position advanced per millisecond of wall time between the
        // first and last progress reports, and it must be within 0.015 of the expected rate.
        Assert.InRange((p[^1].Ms - p[0].Ms) / (p[^1].At - p[0].At), rate - 0.015, rate + 0.015);
    }
}

/// <summary>
/// The playout singletons the on-air tests share: each test starts stopped, with an empty queue,
/// no loop, Auto DJ, delete-on-play or fade, the silence detector on, and ends stopped with
/// auto-stop and track loop off.
/// </summary>
public abstract class PlayoutTestBase : IAsyncLifetime
{
    /// <summary>
    /// These are the same instances for every test, which is why InitializeAsync resets their
    /// state.
    /// </summary>
    protected readonly PlaylistManagerService _playlist = PlaylistManagerService.Instance;
    protected readonly PlayoutController _playout = PlayoutController.Instance;
    protected readonly RotationEngineService _rotation = RotationEngineService.Instance;
    /// <summary>
    /// Each test instance gets a fresh temp directory for its generated audio.
    /// </summary>
    protected readonly string _dir = TestEnvironment.NewTempDir();

    public async Task InitializeAsync()
    {
        // Stopping first ensures no item from an earlier test is on air when the queue is cleared.
        await _playout.StopAsync();
        _playlist.Queue.Clear();
        _rotation.Rules.LoopPlaylist = false;
        _rotation.Rules.AutoDjEnabled = false;
        _rotation.Rules.DeleteOnPlay = false;
        _rotation.Rules.FadeOutMs = 0;
        _rotation.Rules.SilenceDetectorEnabled = true;
    }

    public async Task DisposeAsync()
    {
        // Auto-stop and track loop are reset here; the other rules are reset at the start of the
        // next test.
        _playout.AutoStopAfterCurrent = false;
        _playout.LoopCurrentTrack = false;
        await _playout.StopAsync();
    }

    protected static async Task Until(Func<bool> condition, int timeoutMs = 6000)
    {
        // Polls every 50 ms. The wait counts only the delays, so the real limit runs a little past
        // timeoutMs. A final check makes a timeout fail with "timed out".
        for (int waited = 0; !condition() && waited < timeoutMs; waited += 50) await Task.Delay(50);
        Assert.True(condition(), "timed out");
    }
}
