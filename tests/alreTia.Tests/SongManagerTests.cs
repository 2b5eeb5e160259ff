using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class SongManagerTests
{
    private readonly DatabaseService _db = DatabaseService.Instance;

    // The song manager's path through the library: find a track, save edited tags, remove it.
    [Fact]
    public async Task Song_manager_finds_edits_and_removes_a_library_track()
    {
        string tag = "Gestor" + Guid.NewGuid().ToString("N")[..8];
        string path = Path.Combine(TestEnvironment.NewTempDir(), tag + ".mp3");
        await _db.UpsertTrackAsync(new TrackItem { FilePath = path, FileName = tag + ".mp3", Artist = tag, Title = "Tema", DurationMs = 200000 });

        var found = Assert.Single(await _db.SearchTracksAsync(tag, 1000));
        found.Title = "Tema Editado";
        found.Album = "Disco";
        found.Genre = "Salsa";
        found.Year = 1998;
        await _db.UpsertTrackAsync(found);

        var edited = Assert.Single(await _db.SearchTracksAsync("tema editado", 1000), t => t.Artist == tag);
        Assert.Equal((found.Id, "Disco", "Salsa", 1998, 200000.0), (edited.Id, edited.Album, edited.Genre, edited.Year, edited.DurationMs));

        await _db.DeleteTrackByIdAsync(edited.Id);
        Assert.Empty(await _db.SearchTracksAsync(tag, 1000));
        Assert.Null(await _db.GetTrackByPathAsync(path));
    }
}
