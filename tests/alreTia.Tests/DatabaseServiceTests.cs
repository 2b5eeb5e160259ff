/*
 * Exercises DatabaseService.Instance, the shared store, together with the commercial traffic and
 * audit report services that write to it and read from it. Each test makes its rows unique with a
 * fresh temp directory, a new GUID or a GUID-tagged name. That lets it run against whatever the
 * shared database already holds and then filter its own rows back out. The track tests cover
 * upsert, cue-point and waveform storage, hash matching and ranking. The commercial tests first
 * record proof-of-play or store spots, then check the CSV and XLSX files the report service builds
 * from them.
 */
using System.IO.Compression;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class DatabaseServiceTests
{
    /// <summary>
    /// Every test uses the same instance, so rows written by one test stay visible to the others;
    /// that is why every path and name below is made unique.
    /// </summary>
    private readonly DatabaseService _db = DatabaseService.Instance;

    [Fact]
    public async Task UpsertTrackAsync_updates_the_row_of_the_same_path_and_keeps_its_id()
    {
        string path = Path.Combine(TestEnvironment.NewTempDir(), "Artista - Tema.mp3");
        var first = new TrackItem { FilePath = path, FileName = "Artista - Tema.mp3", Artist = "Artista", Title = "Tema", Album = "Disco", DurationMs = 180000 };
        // The upsert writes the new row's id back into the TrackItem, and the cue-point and
        // waveform calls then use that id.
        await _db.UpsertTrackAsync(first);
        await _db.UpdateTrackCuePointsAsync(first.Id, path, new CuePoints { CueInMs = 500, CueOutMs = 179000 }, new byte[] { 1, 2, 3 });

        // A rescan knows only artist, title and duration.
        var again = new TrackItem { FilePath = path, FileName = "Artista - Tema.mp3", Artist = "Artista", Title = "Tema (Remaster)", DurationMs = 181000 };
        // The second upsert matches on the path. It takes the new title and duration but keeps the
        // fields it does not supply, so the album, cue-in and waveform peaks stored earlier must
        // survive: 180000 becomes 181000 while Album stays "Disco".
        await _db.UpsertTrackAsync(again);

        var row = await _db.GetTrackByPathAsync(path);
        Assert.True(first.Id > 0);
        Assert.Equal(first.Id, again.Id);
        Assert.Equal(first.Id, row!.Id);
        Assert.Equal("Tema (Remaster)", row.Title);
        Assert.Equal(181000, row.DurationMs);
        Assert.Equal("Disco", row.Album);
        Assert.Equal(500, row.CueInMs);
        Assert.Equal(new byte[] { 1, 2, 3 }, await _db.GetWaveformPeaksAsync(row.Id, path));
    }

    [Fact]
    public async Task UpsertTrack_by_hash_rejects_a_copy_and_follows_a_moved_file()
    {
        string dir = TestEnvironment.NewTempDir();
        string original = Path.Combine(dir, "a.mp3"), copy = Path.Combine(dir, "copia.mp3"), moved = Path.Combine(dir, "movido.mp3");
        // The original must exist on disk: the copy is refused while it is still there, and after
        // the move only the new path exists.
        File.WriteAllText(original, "x");
        string hash = Guid.NewGuid().ToString("N");

        var indexed = _db.UpsertTrack(new TrackItem { FilePath = original, FileHash = hash, Title = "A" });
        Assert.NotNull(indexed);
        // The same hash at a second path while the first file is still present makes UpsertTrack
        // return null and index nothing.
        Assert.Null(_db.UpsertTrack(new TrackItem { FilePath = copy, FileHash = hash, Title = "A" }));

        File.Move(original, moved);
        // With the old path gone, the same hash re-points the existing row to the new path instead
        // of adding a row, so the id is unchanged and the old path no longer resolves.
        var after = _db.UpsertTrack(new TrackItem { FilePath = moved, FileHash = hash, Title = "A" });
        Assert.Equal(indexed!.Id, after!.Id);
        Assert.Null(await _db.GetTrackByPathAsync(original));
    }

    [Fact]
    public async Task Play_history_range_returns_the_rows_inside_the_utc_bounds_that_match_the_filter()
    {
        string title = "Historia " + Guid.NewGuid().ToString("N");
        // This uses track id 0 and a path that does not exist on disk; the GUID in the title is
        // what the range queries below filter on.
        await _db.MarkTrackPlayedAsync(0, "/no/existe/" + title + ".mp3", "Artista", title, 200000);

        DateTime now = DateTime.UtcNow;
        // The three queries differ in one thing each: a window around now, a window that ended an
        // hour ago, and a filter with one extra character. Only the first may return the row.
        var inside = await _db.GetMusicPlayHistoryRangeAsync(now.AddMinutes(-1), now.AddMinutes(1), title, 3000);
        var before = await _db.GetMusicPlayHistoryRangeAsync(now.AddHours(-2), now.AddHours(-1), title, 3000);
        var otherFilter = await _db.GetMusicPlayHistoryRangeAsync(now.AddMinutes(-1), now.AddMinutes(1), title + "x", 3000);

        var row = Assert.Single(inside);
        Assert.Equal("Music", row.Category);
        Assert.Equal(DateTimeKind.Utc, row.PlayedAtUtc.Kind);
        // The row was written before now was read, so its UTC time must fall between one minute
        // before now and now.
        Assert.InRange(row.PlayedAtUtc, now.AddMinutes(-1), now);
        Assert.Empty(before);
        Assert.Empty(otherFilter);
    }

    [Fact]
    public async Task Ranking_orders_a_folder_by_play_count_with_or_without_subfolders()
    {
        string root = TestEnvironment.NewTempDir();
        string sub = Directory.CreateDirectory(Path.Combine(root, "sub")).FullName;
        // Play counts per file are a 3, b 1, c 2 (in the subfolder) and d 0, so the expected order
        // by count is a, c, b, d.
        var plays = new (string Path, int Plays)[]
        {
            (Path.Combine(root, "a.mp3"), 3), (Path.Combine(root, "b.mp3"), 1), (Path.Combine(sub, "c.mp3"), 2), (Path.Combine(root, "d.mp3"), 0)
        };
        foreach (var (path, count) in plays)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            await _db.UpsertTrackAsync(new TrackItem { FilePath = path, FileName = Path.GetFileName(path), Artist = "R", Title = name, Genre = "Pop" });
            for (int i = 0; i < count; i++)
                await _db.MarkTrackPlayedAsync(0, path, "R", name, 1000);
        }

        // The third argument is the folder and the fourth says whether subfolders count. The
        // second limits the number of rows: 2 keeps the top two, a and c.
        var withSubs = await _db.GetSongRankingStatsAsync("", 0, root, true);
        var withoutSubs = await _db.GetSongRankingStatsAsync("", 0, root, false);
        var top = await _db.GetSongRankingStatsAsync("", 2, root, true);

        Assert.Equal(new[] { "a", "c", "b", "d" }, withSubs.Select(s => s.Title));
        Assert.Equal(new[] { 3, 2, 1, 0 }, withSubs.Select(s => s.PlayCount));
        // d was never played, so it has no last-played time.
        Assert.Null(withSubs[3].LastPlayedUtc);
        Assert.Equal(new[] { "a", "b", "d" }, withoutSubs.Select(s => s.Title));
        Assert.Equal(new[] { "a", "c" }, top.Select(s => s.Title));
        // "ALL" drops the folder restriction, so c from the subfolder appears with its 2 plays
        // even with subfolders off.
        Assert.Contains(await _db.GetSongRankingStatsAsync("", 0, "ALL", false), s => s.FilePath == plays[2].Path && s.PlayCount == 2);
    }

    [Fact]
    public async Task Proof_of_play_recorded_by_traffic_is_exported_to_csv_and_xlsx()
    {
        string client = "Cliente " + Guid.NewGuid().ToString("N")[..8];
        var spot = new CommercialSpot { Id = 7, ClientName = client, CampaignTitle = "Verano", CategoryRubro = "Bebidas", FilePath = "/spots/verano.mp3", DurationMs = 30000 };
        // The same spot airs twice. 29000 of 30000 ms is expected as Completed and 1000 ms as
        // Skipped, and each call returns the new record's id.
        long completed = await CommercialTrafficService.Instance.RecordProofOfPlayAsync(spot, 29000, "Tanda 12:00");
        long skipped = await CommercialTrafficService.Instance.RecordProofOfPlayAsync(spot, 1000, "Tanda 13:00");

        // The report range is given as local calendar dates, one day either side of today.
        string from = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), to = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
        string dir = TestEnvironment.NewTempDir();
        string csv = await CommercialAuditReportService.Instance.ExportProofOfPlayCsvAsync(Path.Combine(dir, "pop.csv"), from, to, client);
        string xlsx = await CommercialAuditReportService.Instance.ExportProofOfPlayXlsxAsync(Path.Combine(dir, "pop.xlsx"), from, to, client);

        // Only lines holding the quoted client name belong to this test; the completed pass is
        // expected first.
        var rows = File.ReadAllLines(csv).Where(l => l.Contains($"\"{client}\"")).ToList();
        Assert.Equal(2, rows.Count);
        Assert.StartsWith($"{completed};", rows[0]);
        // The fields are semicolon-separated: break name, spot length 00:30, time played 00:29,
        // and 29000 / 30000 = 96.7%, then status and source.
        Assert.Contains("\"Tanda 12:00\";00:30;00:29;96.7%;Completed;AutoPlayout", rows[0]);
        Assert.StartsWith($"{skipped};", rows[1]);
        Assert.EndsWith("Skipped;AutoPlayout", rows[1]);
        Assert.Contains("Total Pases Emitidos;2", File.ReadAllText(csv));

        // The .xlsx file is a zip archive; the first worksheet's XML holds the cells as inline
        // strings.
        using var zip = ZipFile.OpenRead(xlsx);
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        string xml = sheet.ReadToEnd();
        Assert.Contains($"<t>{client}</t>", xml);
        // The skipped pass's id is expected in column A of row 3.
        Assert.Contains("<c r=\"A3\" t=\"inlineStr\"><is><t>" + skipped + "</t>", xml);
    }

    [Fact]
    public async Task Media_plan_export_lists_each_spot_with_its_contract_status()
    {
        string client = "Plan " + Guid.NewGuid().ToString("N")[..8];
        DateTime now = DateTime.UtcNow;
        // The contract status comes from the dates: "Vigente" runs from a day ago to tomorrow and
        // is active, while "Vencida" ended two days ago and is expired.
        await _db.UpsertCommercialSpotAsync(new CommercialSpot { ClientName = client, CampaignTitle = "Vigente", DurationMs = 30000, StartDateUtc = now.AddDays(-1), EndDateUtc = now.AddDays(1) });
        await _db.UpsertCommercialSpotAsync(new CommercialSpot { ClientName = client, CampaignTitle = "Vencida", DurationMs = 20000, StartDateUtc = now.AddDays(-9), EndDateUtc = now.AddDays(-2) });

        string csv = await CommercialAuditReportService.Instance.ExportMediaPlanCsvAsync(Path.Combine(TestEnvironment.NewTempDir(), "plan.csv"));

        var rows = File.ReadAllLines(csv).Where(l => l.Contains(client)).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Contains(rows, r => r.Contains("\"Vigente\"") && r.EndsWith(";ACTIVA / AL AIRE"));
        Assert.Contains(rows, r => r.Contains("\"Vencida\"") && r.EndsWith(";VENCIDA / CADUCADA"));
    }
}
