/*
 * Drives the queue and transport operations of the on-air desk (shuffle, move, remove, auto-stop
 * and track loop) plus the saved stream list, using the playout singletons that PlayoutTestBase
 * prepares. Tracks are queued through Track. After each queue change, RefreshNextTrackAsync
 * recomputes the next-track state and the estimated air times before they are checked.
 * SecondsBetween turns two items' estimated air times into a gap in seconds, which is how the
 * tests confirm that durations add up in queue order.
 */
using System.Globalization;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

/// <summary>
/// The on-air desk's jobs (the main window's queue and transport handlers) through the services
/// they call. They share the playout singletons with PlayoutTests, so they run in its collection.
/// </summary>
[Collection("Playout")]
public class DeskTests : PlayoutTestBase
{
    /// <summary>A queued track; with seconds > 0 its file exists and plays.</summary>
    private PlaylistItem Track(string title, double seconds, double durationSeconds = 0)
    {
        // A positive length writes a real WAV file of that length. Otherwise the path points into
        // a "falta" folder that this helper never creates, so the item has only the duration given
        // by durationSeconds.
        string path = seconds > 0 ? TestAudio.WriteWav(Path.Combine(_dir, title + ".wav"), seconds) : Path.Combine(_dir, "falta", title + ".wav");
        var item = new PlaylistItem { ItemType = PlaylistItemType.Track, TargetPath = path, Artist = "Artista", Title = title, DurationMs = (durationSeconds > 0 ? durationSeconds : seconds) * 1000 };
        _playlist.Queue.Add(item);
        return item;
    }

    private static double SecondsBetween(PlaylistItem from, PlaylistItem to)
    {
        var span = TimeSpan.ParseExact(to.EstimatedAirTime, @"hh\:mm\:ss", CultureInfo.InvariantCulture) - TimeSpan.ParseExact(from.EstimatedAirTime, @"hh\:mm\:ss", CultureInfo.InvariantCulture);
        // Adding a day before the modulo keeps a gap across midnight positive: from 23:59:30 to
        // 00:00:30 gives -86340 + 86400 = 60.
        return (span.TotalSeconds + 86400) % 86400;
    }

    [Fact]
    public async Task ShufflingKeepsTheItemsOnAirAndPlayedInTheirPlaces()
    {
        var played = Track("Ya sonó", 0, 60);
        played.PlayState = ItemPlayState.Played;
        var onAir = Track("Al aire", 5);
        var upcoming = new List<PlaylistItem> { Track("Uno", 0, 60), Track("Dos", 0, 60) };
        var playedLater = Track("También sonó", 0, 60);
        playedLater.PlayState = ItemPlayState.Played;
        upcoming.AddRange(new[] { Track("Tres", 0, 60), Track("Cuatro", 0, 60), Track("Cinco", 0, 60) });
        await _playout.StartPlayoutAsync();
        Assert.Equal(ItemPlayState.OnAir, onAir.PlayState);

        var before = _playlist.Queue.ToList();
        // A random shuffle can return the same order, so it is retried up to 20 times until the
        // queue changes.
        for (int i = 0; i < 20 && _playlist.Queue.SequenceEqual(before); i++) _playlist.ShuffleUpcoming();
        await _playout.RefreshNextTrackAsync();

        var q = _playlist.Queue;
        Assert.False(q.SequenceEqual(before));
        // The played and on-air items keep their indexes 0, 1 and 4. Only the unplayed items move,
        // and the Except check shows they are still the same set.
        Assert.Equal((played, onAir, playedLater), (q[0], q[1], q[4]));
        Assert.Equal(upcoming.OrderBy(i => i.Uid), q.Except(new[] { played, onAir, playedLater }).OrderBy(i => i.Uid));
        var order = q.Where(i => upcoming.Contains(i)).ToList();
        Assert.Equal(ItemPlayState.Next, order[0].PlayState);
        Assert.Equal(order[0].TargetPath, _playout.NextTrack!.FilePath);
        // Consecutive upcoming items start 60 s apart even when the played item at index 4 sits
        // between them, so a played item adds no air time.
        for (int i = 1; i < order.Count; i++) Assert.Equal(60, SecondsBetween(order[i - 1], order[i]));
    }

    [Fact]
    public async Task MovingAnItemUpGivesItTheEarlierAirTime()
    {
        var a = Track("A", 0, 60);
        var b = Track("B", 0, 120);
        var c = Track("C", 0, 30);
        await _playout.RefreshNextTrackAsync();
        // Before the move, C starts after A (60 s) and B (120 s), which is 180 s.
        Assert.Equal(180, SecondsBetween(a, c));

        Assert.True(_playlist.MoveItem(c, -1));
        await _playout.RefreshNextTrackAsync();

        Assert.Equal(new[] { a, c, b }, _playlist.Queue);
        // After the move, C starts 60 s after A, and B starts 60 + 30 = 90 s after A.
        Assert.Equal((60.0, 90.0), (SecondsBetween(a, c), SecondsBetween(a, b)));
        // MoveItem returns false at the ends: the first item cannot move up and the last cannot
        // move down.
        Assert.False(_playlist.MoveItem(a, -1));
        Assert.False(_playlist.MoveItem(b, 1));
    }

    [Fact]
    public async Task RemovingItemsKeepsTheOneOnAirAndBringsTheRestForward()
    {
        var onAir = Track("Al aire", 5);
        var removed = Track("Quitada", 0, 600);
        var last = Track("Última", 0, 60);
        await _playout.StartPlayoutAsync();
        Assert.Equal(600, SecondsBetween(removed, last));

        // The on-air item stays in place, so only one of the two is removed and counted.
        Assert.Equal(1, _playlist.RemoveItems(new[] { onAir, removed }));
        await _playout.RefreshNextTrackAsync();

        Assert.Equal(new[] { onAir, last }, _playlist.Queue);
        Assert.Equal(ItemPlayState.OnAir, onAir.PlayState);
        Assert.Equal(ItemPlayState.Next, last.PlayState);
        var startsIn = TimeSpan.ParseExact(last.EstimatedAirTime, @"hh\:mm\:ss", CultureInfo.InvariantCulture) - DateTime.Now.TimeOfDay;
        // last now follows the 5 s on-air track directly, so it is expected within 2 to 7 s from
        // now instead of 600 s later. The day wrap is applied as in SecondsBetween.
        Assert.InRange((startsIn.TotalSeconds + 86400) % 86400, 2, 7);
    }

    [Fact]
    public async Task AutoStopStopsThePlayoutWhenTheCurrentTrackEndsAndStopLogsTheTrackItCuts()
    {
        var first = Track("Antes del auto-stop", 0.5);
        string title = "Tras el auto-stop " + Guid.NewGuid().ToString("N")[..8];
        var second = Track(title, 2);
        _playout.AutoStopAfterCurrent = true;

        await _playout.StartPlayoutAsync();
        // The 0.5 s first track ends and, with auto-stop on, the playout halts instead of starting
        // the second.
        await Until(() => !_playout.IsPlaying);

        Assert.Null(_playout.CurrentTrack);
        Assert.Equal((ItemPlayState.Played, ItemPlayState.Next), (first.PlayState, second.PlayState));

        await _playout.StartPlayoutAsync();
        // Stopping while the second track is on air still logs it, and it is found by its
        // GUID-tagged title.
        await _playout.StopAsync();
        var history = await DatabaseService.Instance.GetMusicPlayHistoryRangeAsync(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), title, 10);
        Assert.Equal(second.TargetPath, Assert.Single(history).FilePath);
    }

    [Fact]
    public async Task TrackLoopPlaysTheCurrentTrackAgainUntilItIsTurnedOff()
    {
        var looped = Track("En bucle", 0.5);
        var after = Track("Tras el bucle", 0.5);
        _playout.LoopCurrentTrack = true;

        await _playout.StartPlayoutAsync();
        // This waits three times the track's 0.5 s length, so without the loop the track would
        // have ended.
        await Task.Delay(1500);
        Assert.Equal((ItemPlayState.OnAir, ItemPlayState.Next), (looped.PlayState, after.PlayState));
        Assert.Equal(looped.TargetPath, _playout.CurrentTrack!.FilePath);

        // Turning the loop off lets the current pass finish and the queue move on.
        _playout.LoopCurrentTrack = false;
        await Until(() => after.PlayState == ItemPlayState.OnAir);
        Assert.Equal(ItemPlayState.Played, looped.PlayState);
    }

    [Fact]
    public async Task ASavedStreamStationIsListedOnceByItsUrl()
    {
        var db = DatabaseService.Instance;
        string url = $"http://127.0.0.1:8000/{Guid.NewGuid():N}";
        await db.SaveStreamStationAsync(new SavedStreamItem { Name = "Radio Uno", StreamUrl = url, ReadMetadata = false });
        // The same URL is saved again with a new name and ReadMetadata left unset. The station is
        // stored once, and the listed values are the ones from the second save.
        await db.SaveStreamStationAsync(new SavedStreamItem { Name = "Radio Uno FM", StreamUrl = url });

        var station = Assert.Single(await db.GetStreamStationsAsync(), s => s.FilePath == url);
        Assert.Equal(("Radio Uno FM", true, true), (station.Title, station.IsInternetStream, station.ReadStreamMetadata));
    }
}
