/*
 * Exercises scheduling against the playout singletons inherited from PlayoutTestBase, which
 * supplies _dir, _playlist and _rotation. One test stores a musical clock block for the current
 * minute. It lets the traffic service report that block and the clock service execute it, then
 * reads the queue. The other test saves folder rules to the database and checks that the rotation
 * engine and playlist manager pick tracks by those rules rather than by the global ones.
 */
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

/// <summary>
/// Scheduled blocks found by the clock and fired into the on-air queue, and the folder rules the
/// rotation picks by. They share the playout singletons with PlayoutTests, so they run in turn.
/// </summary>
[Collection("Playout")]
public class SchedulingTests : PlayoutTestBase
{
    private readonly DatabaseService _db = DatabaseService.Instance;

    [Fact]
    public async Task AScheduledMusicalClockReplacesTheQueueInTheClocksOrder()
    {
        // Read once, so the trigger time and the expected commercial block name share the same
        // hour and minute.
        var now = DateTime.Now;
        string jingle = TestAudio.WriteWav(Path.Combine(_dir, "Emisora - Identificación.wav"), 0.2);
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "Baladas")).FullName;
        TestAudio.WriteWav(Path.Combine(folder, "Cantante - Balada.wav"), 0.2);
        // This item is queued before the block fires, and the assertions expect it gone because
        // the clock replaces the whole queue.
        _playlist.Queue.Add(new PlaylistItem { ItemType = PlaylistItemType.Track, TargetPath = jingle, Title = "Ya en cola" });
        var clock = MusicalClockService.Instance;
        var block = await _db.UpsertCommercialBlockAsync(new CommercialBlock
        {
            Name = "Pauta " + Guid.NewGuid().ToString("N")[..8],
            BlockType = ScheduleBlockType.MusicalClock,
            TriggerTime = now.ToString("HH:mm"),
            MusicalClockDefinitionJson = clock.SerializeClockDefinition(new List<MusicalClockItem>
            {
                new MusicalClockItem { ItemType = "Jingle", FolderPath = jingle },
                new MusicalClockItem { ItemType = "Folder", FolderPath = folder, FolderMode = FolderPlaybackMode.FullFolder, IsShuffle = false },
                new MusicalClockItem { ItemType = "CommercialBlock", CommercialBlockName = "Tanda de las " + now.Hour }
            })
        });

        // Single on the block's Id shows that the stored block is due at now, and it fails if the
        // block is reported twice.
        await clock.ExecuteScheduledBlockAsync((await CommercialTrafficService.Instance.CheckScheduledBlocksAsync(now)).Single(b => b.Id == block.Id));

        var q = _playlist.Queue;
        // Each clock entry maps in order: the Jingle becomes JingleSweeper, the non-shuffled
        // FullFolder becomes FolderSequential, and the CommercialBlock keeps its type.
        Assert.Equal(new[] { PlaylistItemType.JingleSweeper, PlaylistItemType.FolderSequential, PlaylistItemType.CommercialBlock }, q.Select(i => i.ItemType));
        Assert.Equal((jingle, folder, "Tanda de las " + now.Hour), (q[0].TargetPath, q[1].TargetPath, q[2].Title));
        // After a clock fires, the playlist's current name is the block's name.
        Assert.Equal(block.Name, _playlist.CurrentPlaylistName);
    }

    [Fact]
    public async Task AFolderRuleSeparatesByItsOwnMinutesAndPlaysInItsOwnMode()
    {
        string heard = "Oído" + Guid.NewGuid().ToString("N")[..6], fresh = "Nuevo" + Guid.NewGuid().ToString("N")[..6];
        TestAudio.WriteWav(Path.Combine(_dir, $"{heard} - Otra.wav"), 0.2);
        string allowed = TestAudio.WriteWav(Path.Combine(_dir, $"{fresh} - Tema.wav"), 0.2);
        // The heard artist is recorded from a path outside _dir, so only artist separation can
        // keep the Oído file out.
        _rotation.RecordTrackPlayed(new TrackItem { FilePath = "/otra/carpeta/uno.wav", Artist = heard, Title = "Uno" });
        await _db.SaveFolderSeparationRuleAsync(new FolderSeparationRule { FolderPath = _dir, OverrideGlobalRules = true, TrackSeparationMinutes = 60, ArtistSeparationMinutes = 30 });
        var rules = _rotation.Rules;
        (int trackMinutes, int artistMinutes) = (rules.TrackSeparationMinutes, rules.ArtistSeparationMinutes);
        // With the global minutes set to zero, any exclusion seen below must come from the folder
        // rule's own 60 and 30 minutes. The finally block restores the global minutes for other
        // tests sharing the singleton.
        rules.TrackSeparationMinutes = rules.ArtistSeparationMinutes = 0;
        try
        {
            // All eight peeks must return the fresh file, never the heard artist's one.
            for (int i = 0; i < 8; i++)
                Assert.Equal(allowed, (await _rotation.PeekNextTrackFromFolderAsync(_dir, true))!.FilePath);
        }
        finally
        {
            (rules.TrackSeparationMinutes, rules.ArtistSeparationMinutes) = (trackMinutes, artistMinutes);
        }

        // Sequential, without subfolders, even where the queued folder item plays at random.
        string seq = TestEnvironment.NewTempDir();
        string a = TestAudio.WriteWav(Path.Combine(seq, "a.wav"), 0.2), b = TestAudio.WriteWav(Path.Combine(seq, "b.wav"), 0.2);
        Directory.CreateDirectory(Path.Combine(seq, "sub"));
        TestAudio.WriteWav(Path.Combine(seq, "sub", "c.wav"), 0.2);
        // This rule sets sequential playback and excludes subfolders, so sub/c.wav must never be
        // picked.
        await _db.SaveFolderSeparationRuleAsync(new FolderSeparationRule { FolderPath = seq, PlaybackMode = DeckPlaybackMode.Sequential, IncludeSubfolders = false });
        var picks = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            // The item is declared FolderRandom, yet the folder rule's sequential mode is expected
            // to win.
            var folderItem = new PlaylistItem { ItemType = PlaylistItemType.FolderRandom, TargetPath = seq };
            var track = await _playlist.GetTrackFromPlaylistItemAsync(folderItem);
            picks.Add(track!.FilePath);
            // Committing each pick moves the sequence on, so with only a and b the third pick
            // wraps back to a.
            _rotation.CommitTrackPlayed(seq, track.FilePath, isRandom: true);
        }
        Assert.Equal(new[] { a, b, a }, picks);
    }
}
