/*
 * Tests the data services on files each test writes itself: ZaraRadio list and event files are
 * parsed and then turned into playlist items or scheduled commercial blocks, a commercial break is
 * resolved into play order, and library folders are scanned for duplicates or indexed. Each test
 * makes its own temporary folder and WAV files and works through the shared service singletons and
 * the database. Because of that, blocks and lists get a random suffix in their names, so Single
 * finds only the one made by this run. The folder-watcher tests wait on the background worker,
 * either by polling the database or with reset events.
 */
using System.Text;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class ZaraRadioImportTests
{
    /// <summary>
    /// Writes a ZaraRadio.evt with one record: days Sunday..Saturday, target path, date-time,
    /// extra flags, then the control bytes.
    /// </summary>
    private static string WriteEventFile(string dir, byte[] days, string target, string dateTime, byte[]? control = null)
    {
        // The record is built as follows: the five-byte EVT10 tag and the seven day bytes come
        // first. Then target, date-time and "x" follow, each as a four-byte length in the
        // machine's byte order and its Latin-1 bytes. The control bytes, if any, come last.
        var evt = new MemoryStream();
        evt.Write("EVT10"u8);
        evt.Write(days);
        foreach (var s in new[] { target, dateTime, "x" })
        {
            var b = Encoding.Latin1.GetBytes(s);
            evt.Write(BitConverter.GetBytes(b.Length));
            evt.Write(b);
        }
        if (control != null) evt.Write(control);
        string evtPath = Path.Combine(dir, "ZaraRadio.evt");
        File.WriteAllBytes(evtPath, evt.ToArray());
        return evtPath;
    }

    [Fact]
    public async Task ListFileBecomesPlaylistItemsWithMarkersAndDurations()
    {
        string dir = TestEnvironment.NewTempDir();
        string song = TestAudio.WriteWav(Path.Combine(dir, "Artista - Tema.wav"), 0.5);
        string lst = Path.Combine(dir, "pauta.lst");
        // The list starts with a line holding 3, then a duration in milliseconds and a tab before
        // the song path, then the .time, folder-plus-.dir and .stop lines, all ending in CRLF.
        File.WriteAllText(lst, $"3\r\n227641\t{song}\r\n.time\r\n{dir}.dir\r\n.stop\r\n", Encoding.Latin1);

        var zara = await ZaraRadioMigrationService.Instance.ParseZaraPlaylistFileAsync(lst);
        var items = ZaraRadioMigrationService.Instance.ConvertToAlmerenPlaylistItems(zara);

        Assert.Equal(new[] { PlaylistItemType.Track, PlaylistItemType.TimeAnnouncement, PlaylistItemType.FolderRandom, PlaylistItemType.StopMarker },
            items.Select(i => i.ItemType));
        // 227641 comes from the list line, not from the file, which is only half a second long.
        Assert.Equal(227641, items[0].DurationMs);
        // The .dir suffix is taken off and leaves the folder path; Exists is true because that
        // folder was just made.
        Assert.Equal(dir, items[2].TargetPath);
        Assert.True(zara[2].Exists);
    }

    [Fact]
    public async Task EventFileIsImportedAsScheduledBlocksWithTheirSpots()
    {
        string dir = TestEnvironment.NewTempDir();
        string spot = TestAudio.WriteWav(Path.Combine(dir, "cuña-zara.wav"), 0.5);
        // The block name is taken from the list file name, so the random suffix keeps it unique in
        // the shared database.
        string lst = Path.Combine(dir, "tanda-zara-" + Guid.NewGuid().ToString("N")[..6] + ".lst");
        File.WriteAllText(lst, $"{spot}\r\n.time\r\n", Encoding.Latin1);

        // Control bytes: Immediate at +4, wait seconds at +5.
        var control = new byte[14];
        control[4] = 1;
        // 30 fills offsets 5 to 8 in the machine's byte order; the other control bytes stay zero.
        BitConverter.GetBytes(30).CopyTo(control, 5);
        // Days run Sunday..Saturday, so only Monday to Friday are set.
        string evtPath = WriteEventFile(dir, new byte[] { 0, 1, 1, 1, 1, 1, 0 }, lst, "06-07-2020 06:35:00", control);

        var events = await ZaraRadioMigrationService.Instance.ParseZaraEventsFileAsync(evtPath);
        var ev = Assert.Single(events);
        // Only the time part of the date-time string is kept.
        Assert.Equal("06:35:00", ev.TimeString);
        // The five set weekdays give 31, binary 11111; Sunday and Saturday add nothing.
        Assert.Equal(31, ev.DaysMask);
        Assert.True(ev.Immediate);
        Assert.Equal(30, ev.WaitSeconds);

        // The import returns how many blocks it made: one, for the one event.
        Assert.Equal(1, await ZaraRadioMigrationService.Instance.ImportEventsToCommercialBlocksAsync(events));
        var block = (await DatabaseService.Instance.GetAllCommercialBlocksAsync()).Single(b => b.Name == Path.GetFileNameWithoutExtension(lst));
        Assert.Equal(ScheduleBlockType.CommercialSpots, block.BlockType);
        Assert.Equal(CommercialBlockBehavior.PauseMasterThenResume, block.Behavior);
        Assert.Equal("06:35:00", block.TriggerTime);
        var assignments = await DatabaseService.Instance.GetBlockAssignmentsAsync(block.Id);
        // Assignments follow the list lines in order: the spot file first, then the .time line as
        // a TimeAnnouncement item.
        Assert.Equal(spot, assignments[0].Spot!.FilePath);
        Assert.Equal("TimeAnnouncement", assignments[1].ItemType);
    }

    [Fact]
    public async Task ListEntriesUnderTheOldNetworkPrefixBecomeSpotsOnImport()
    {
        // The list path in the event and the entries inside the list are written under this
        // network prefix; passing both prefixes remaps them onto the temporary folder.
        const string oldPrefix = @"\\SERVIDOR\Zara\";
        string dir = TestEnvironment.NewTempDir(), newPrefix = dir + Path.DirectorySeparatorChar;
        string spot = TestAudio.WriteWav(Path.Combine(dir, "cuña-red.wav"), 0.5);
        string lstName = "tanda-red-" + Guid.NewGuid().ToString("N")[..6] + ".lst";
        File.WriteAllText(Path.Combine(dir, lstName), $"{oldPrefix}cuña-red.wav\r\n", Encoding.Latin1);
        string evtPath = WriteEventFile(dir, new byte[] { 1, 1, 1, 1, 1, 1, 1 }, oldPrefix + lstName, "06-07-2020 07:00:00");

        var events = await ZaraRadioMigrationService.Instance.ParseZaraEventsFileAsync(evtPath, oldPrefix, newPrefix);
        // FileExists holds only because the event's list path was remapped to the temporary
        // folder.
        Assert.True(Assert.Single(events).FileExists);

        Assert.Equal(1, await ZaraRadioMigrationService.Instance.ImportEventsToCommercialBlocksAsync(events, oldPrefix, newPrefix));
        var block = (await DatabaseService.Instance.GetAllCommercialBlocksAsync()).Single(b => b.Name == Path.GetFileNameWithoutExtension(lstName));
        Assert.Equal(spot, Assert.Single(await DatabaseService.Instance.GetBlockAssignmentsAsync(block.Id)).Spot!.FilePath);
    }
}

public class CommercialBreakTests
{
    /// <summary>
    /// Each spot lasts 20 s, and its dates run from a day before to a day after the moment the test
    /// runs.
    /// </summary>
    private static async Task<CommercialBlockAssignment> Assign(string dir, string name, string rubro, FixedPositionType position, int order, int priority = 0)
    {
        var spot = await DatabaseService.Instance.UpsertCommercialSpotAsync(new CommercialSpot
        {
            ClientName = name,
            CampaignTitle = name,
            CategoryRubro = rubro,
            Priority = priority,
            DurationMs = 20000,
            FilePath = TestAudio.WriteWav(Path.Combine(dir, name + ".wav"), 0.1),
            StartDateUtc = DateTime.UtcNow.AddDays(-1),
            EndDateUtc = DateTime.UtcNow.AddDays(1)
        });
        return new CommercialBlockAssignment { SpotId = spot.Id, FixedPosition = position, OrderIndex = order };
    }

    [Fact]
    public async Task BreakOpensAndClosesWithFixedSpotsAndSeparatesCategories()
    {
        string dir = TestEnvironment.NewTempDir();
        var block = await DatabaseService.Instance.UpsertCommercialBlockAsync(new CommercialBlock { Name = "Tanda " + Guid.NewGuid().ToString("N") });
        // By OrderIndex alone the order would be cierre, comidaA, apertura, comidaB, autos, then
        // the time announcement.
        var assignments = new List<CommercialBlockAssignment>
        {
            await Assign(dir, "cierre", "bancos", FixedPositionType.Last, 1),
            await Assign(dir, "comidaA", "comida", FixedPositionType.Rotative, 2),
            await Assign(dir, "apertura", "comida", FixedPositionType.First, 3),
            await Assign(dir, "comidaB", "comida", FixedPositionType.Rotative, 4),
            await Assign(dir, "autos", "autos", FixedPositionType.Rotative, 5),
            new CommercialBlockAssignment { ItemType = "TimeAnnouncement", OrderIndex = 6 }
        };
        await DatabaseService.Instance.SaveBlockAssignmentsAsync(block.Id, assignments);

        var spots = await CommercialTrafficService.Instance.ResolveBlockSpotsAsync(block.Id);

        // apertura comes first and cierre last whatever their OrderIndex. apertura is itself
        // comida, so autos follows it, and the time announcement stands between comidaA and
        // comidaB, so no two comida spots touch.
        Assert.Equal(new[] { "apertura", "autos", "comidaA", "[TIME_ANNOUNCEMENT]", "comidaB", "cierre" },
            spots.Select(s => s.FilePath == "[TIME_ANNOUNCEMENT]" ? s.FilePath : s.ClientName));

        // The limit is set only on the object, not saved, and passed to the overload that takes
        // the block. 20 s + 20 s = 40 fits under 50, but a third spot would make 60, so only two
        // are kept and even the Last spot is dropped.
        block.MaxDurationSeconds = 50;
        Assert.Equal(new[] { "apertura", "autos" }, (await CommercialTrafficService.Instance.ResolveBlockSpotsAsync(block)).Select(s => s.ClientName));
    }
}

public class LibraryFolderTests
{
    [Fact]
    public async Task DuplicateScanKeepsOneCopyAndMarksTheOthers()
    {
        string dir = TestEnvironment.NewTempDir();
        // The 3 s original and its copy in a subfolder hold the same bytes under different names;
        // the third file differs in length and tone.
        string original = TestAudio.WriteWav(Path.Combine(dir, "Banda - Canción.wav"), 3);
        Directory.CreateDirectory(Path.Combine(dir, "copias"));
        File.Copy(original, Path.Combine(dir, "copias", "Banda - Canción (Official Video).wav"));
        TestAudio.WriteWav(Path.Combine(dir, "Otra Banda - Otro Tema.wav"), 2, frequency: 660);

        var found = await DuplicateDetectorService.Instance.ScanFolderForDuplicatesAsync(dir, true, true, true, true, null, CancellationToken.None);

        // Only the original and its copy are listed; the unrelated song is not.
        Assert.Equal(2, found.Count);
        Assert.Single(found, d => d.IsBestQuality && !d.IsSelectedForDeletion);
        Assert.Single(found, d => d.IsSelectedForDeletion);
        Assert.DoesNotContain(found, d => d.FileName.StartsWith("Otra"));
    }

    [Fact]
    public async Task WatchedFolderIsIndexedIntoTheLibraryWithNamesFromTheFile()
    {
        string dir = TestEnvironment.NewTempDir();
        string file = TestAudio.WriteWav(Path.Combine(dir, "01 - Los Indexados - Primer Tema.wav"), 1);
        using var watcher = new FolderWatcherService();

        // The track can be stored after this call returns, so it is polled for: up to 100 tries
        // 100 ms apart, about ten seconds in all.
        await watcher.IndexFolderManualAsync(dir);

        TrackItem? track = null;
        for (int i = 0; i < 100 && track == null; i++)
        {
            await Task.Delay(100);
            track = await DatabaseService.Instance.GetTrackByPathAsync(file);
        }
        Assert.NotNull(track);
        // Artist and title come from the file name, with the leading 01 left out.
        Assert.Equal("Los Indexados", track!.Artist);
        Assert.Equal("Primer Tema", track.Title);
        // The WAV is 1 s long; 10 ms either way is allowed.
        Assert.InRange(track.DurationMs, 990, 1010);
        Assert.False(string.IsNullOrEmpty(track.FileHash));
    }

    [Fact]
    public void DisposingWhileAFileIsIndexedEndsTheWorkerQuietly()
    {
        string file = TestAudio.WriteWav(Path.Combine(TestEnvironment.NewTempDir(), "Banda - Al Cerrar.wav"), 1, frequency: 523);
        var watcher = new FolderWatcherService();
        using var indexing = new ManualResetEventSlim();
        using var disposed = new ManualResetEventSlim();
        Thread? worker = null;
        // The handler records the worker thread and holds it inside the indexing of the file until
        // Dispose has returned, for 5 s at most.
        watcher.OnTrackIndexed += _ => { worker = Thread.CurrentThread; indexing.Set(); disposed.Wait(5000); };

        watcher.QueueFile(file);
        Assert.True(indexing.Wait(10000));
        // Dispose runs while the worker is still inside the handler.
        watcher.Dispose();
        disposed.Set();

        // The worker leaves its loop after the file; the process goes on.
        Assert.True(worker!.Join(5000));
    }
}
