/*
 * Covers several tool-window services. UpdateCheckTests serves one JSON body from an HttpListener
 * on a free loopback port and checks how CheckForUpdatesAsync classifies newer, equal, malformed
 * and unreachable manifests. MusicAuditReportTests records two plays and reads back both the CSV
 * export and the first worksheet of the XLSX export. SponsorEditorTests saves sponsor links and
 * checks how they are rewritten. ToolWindowPlayoutTests drive the auto DJ, auxiliary player,
 * auditions and duplicate finder through the shared playout singletons, unsubscribing and clearing
 * the queue where they change them.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class UpdateCheckTests
{
    /// <summary>Serves one manifest at /descargas/version.json on loopback and points the setting at it.</summary>
    private static async Task<UpdateCheckResult> CheckAgainstServedManifest(string json)
    {
        int port = TestEnvironment.FreePort();
        using var listener = new HttpListener();
        // The prefix covers /descargas/, so the request for version.json reaches this listener.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/descargas/");
        listener.Start();
        // The listener answers exactly one request, and awaiting serve afterwards turns a listener
        // failure into a test failure.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            byte[] body = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        AppStationSettings.SetUpdateManifestUrl($"http://127.0.0.1:{port}/descargas/version.json");
        var result = await UpdateService.Instance.CheckForUpdatesAsync();
        await serve;
        return result;
    }

    [Fact]
    public async Task A_newer_published_version_is_offered_with_its_manifest()
    {
        var current = UpdateService.Instance.CurrentVersion;
        // The manifest offers one major version above the running one, for example 2.0.0 when
        // running 1.x.
        var result = await CheckAgainstServedManifest($"{{\"version\":\"{current.Major + 1}.0.0\",\"downloadUrl\":\"http://127.0.0.1/descargas/setup.exe\",\"releaseNotes\":\"Mejoras\"}}");

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal($"{current.Major + 1}.0.0", result.Manifest!.Version);
        Assert.Equal("http://127.0.0.1/descargas/setup.exe", result.Manifest.DownloadUrl);
        Assert.Equal(current, result.CurrentVersion);
    }

    [Fact]
    public async Task The_running_version_is_up_to_date()
    {
        var current = UpdateService.Instance.CurrentVersion;
        // The running version is sent under a capitalized Version key, and the expected UpToDate
        // status depends on that key being read.
        var result = await CheckAgainstServedManifest($"{{\"Version\":\"{current}\"}}");

        Assert.Equal(UpdateCheckStatus.UpToDate, result.Status);
    }

    [Fact]
    public async Task A_page_that_is_not_a_manifest_is_an_error_with_its_message()
    {
        var result = await CheckAgainstServedManifest("<html>Mantenimiento</html>");

        Assert.Equal(UpdateCheckStatus.Error, result.Status);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public async Task An_unreachable_server_reports_server_unavailable()
    {
        // Nothing listens on this newly found port during the test, so the request cannot connect.
        AppStationSettings.SetUpdateManifestUrl($"http://127.0.0.1:{TestEnvironment.FreePort()}/descargas/version.json");

        var result = await UpdateService.Instance.CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckStatus.ServerUnavailable, result.Status);
        Assert.Null(result.Manifest);
    }
}

public class MusicAuditReportTests
{
    private readonly DatabaseService _db = DatabaseService.Instance;

    /// <summary>
    /// An .xlsx file is a zip archive, so the first worksheet's XML is read straight from its
    /// entry.
    /// </summary>
    private static string SheetXml(string xlsx)
    {
        using var zip = ZipFile.OpenRead(xlsx);
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        return sheet.ReadToEnd();
    }

    [Fact]
    public async Task History_exports_list_the_period_in_air_order_with_totals()
    {
        // A random artist name keeps these plays apart from others in the shared history.
        string artist = "Bitacora " + Guid.NewGuid().ToString("N")[..8];
        // The title contains the separator and quotes, to test escaping. 120000 ms and 60000 ms
        // render as 02:00 and 01:00, totalling 03:00.
        await _db.MarkTrackPlayedAsync(0, "/musica/primera.mp3", artist, "Primera; \"en vivo\"", 120000);
        // The short delay gives the second play a later timestamp, which fixes the air order.
        await Task.Delay(20);
        await _db.MarkTrackPlayedAsync(0, "/musica/segunda.mp3", artist, "Segunda", 60000);
        // The export window runs from one minute before to one minute after this UTC instant,
        // enclosing both plays.
        DateTime now = DateTime.UtcNow;
        string dir = TestEnvironment.NewTempDir();
        string csv = Path.Combine(dir, "bitacora.csv"), xlsx = Path.Combine(dir, "planilla.xlsx");

        await MusicAuditReportService.Instance.ExportSongHistoryCsvAsync(csv, now.AddMinutes(-1), now.AddMinutes(1), artist);
        await MusicAuditReportService.Instance.ExportSongHistoryXlsxAsync(xlsx, now.AddMinutes(-1), now.AddMinutes(1), artist);

        // Only rows containing the quoted artist between separators are kept, which skips the
        // header and totals lines.
        var rows = File.ReadAllLines(csv).Where(l => l.Contains($";\"{artist}\";")).ToList();
        Assert.Equal(2, rows.Count);
        // Fields are separated by semicolons, and quoted text doubles its embedded quotes, so the
        // semicolon inside the title does not split the field.
        Assert.EndsWith($";\"{artist}\";\"Primera; \"\"en vivo\"\"\";02:00;\"Music\";\"/musica/primera.mp3\"", rows[0]);
        Assert.Contains("\"Segunda\";01:00", rows[1]);
        Assert.Contains("Total Emisiones;2", File.ReadAllText(csv));
        Assert.Contains("Tiempo Total al Aire;03:00", File.ReadAllText(csv));
        Assert.Equal(0xEF, File.ReadAllBytes(csv)[0]);

        string xml = SheetXml(xlsx);
        // In the sheet, titles are inline strings in column D from row 2 onward, with quotes
        // escaped as XML entities.
        Assert.Contains("<c r=\"D2\" t=\"inlineStr\"><is><t>Primera; &quot;en vivo&quot;</t></is></c>", xml);
        Assert.Contains("<c r=\"D3\" t=\"inlineStr\"><is><t>Segunda</t></is></c>", xml);
    }
}

public class SponsorEditorTests
{
    // The sponsor file itself is not checked: SponsorBannerItem exposes WPF brushes, so its JSON
    // (de)serialisation needs WPF, which the test host does not load.
    [Fact]
    public void Saved_sponsors_get_https_links_and_unsafe_links_are_replaced()
    {
        // The new sponsors are appended to whatever is already saved, so the last two entries are
        // this test's.
        var sponsors = SponsorService.Instance.GetSponsors();
        sponsors.Add(new SponsorBannerItem { Title = "Tienda", TargetUrl = "http://tienda.example/oferta" });
        sponsors.Add(new SponsorBannerItem { Title = "Nuevo", TargetUrl = "javascript:alert(1)" });

        SponsorService.Instance.SaveSponsors(sponsors);

        var saved = SponsorService.Instance.GetSponsors();
        Assert.Equal(sponsors.Count, saved.Count);
        // The http link is expected back with https.
        Assert.Equal("https://tienda.example/oferta", saved[^2].TargetUrl);
        // The javascript: link is expected to be replaced by the service's fixed fallback link.
        Assert.Equal("https://station-network.example", saved[^1].TargetUrl);
    }
}

/// <summary>Auto DJ setup, auxiliary player and duplicate finder: they share the playout singletons.</summary>
[Collection("Playout")]
public class ToolWindowPlayoutTests
{
    private readonly DatabaseService _db = DatabaseService.Instance;
    private readonly BassAudioEngine _engine = BassAudioEngine.Instance;

    [Fact]
    public async Task The_auto_dj_separates_watched_files_by_their_tags_and_its_fallback_rotates_them()
    {
        string dir = TestEnvironment.NewTempDir();
        // Random suffixes keep these artists apart from earlier plays in the shared history.
        string ana = "Ana " + Guid.NewGuid().ToString("N")[..8], beto = "Beto " + Guid.NewGuid().ToString("N")[..8];
        string Tagged(string name, string artist)
        {
            string path = TestAudio.WriteWav(Path.Combine(dir, name + " - Tema.wav"), 0.2);
            using var file = TagLib.File.Create(path);
            file.Tag.Performers = new[] { artist };
            file.Tag.Title = name;
            file.Save();
            return path;
        }
        // The files are created in the order Dos, Tres, Uno, and only Tres belongs to Beto.
        string dos = Tagged("Dos", ana), tres = Tagged("Tres", beto), uno = Tagged("Uno", ana);
        var queue = PlaylistManagerService.Instance.Queue;
        // The queue starts empty, so all six queued positions belong to this test.
        queue.Clear();
        // Marks Ana as just heard, using a file outside the watched folder.
        RotationEngineService.Instance.RecordTrackPlayed(new TrackItem { FilePath = "/otra/carpeta/cero.wav", Artist = ana, Title = "Cero" });

        // Registers the folder with Random and 1. The check below expects its stored name to be
        // the folder's last path segment.
        await _db.AddWatchedFolderAsync(dir, "Random", 1);
        Assert.Contains(await _db.GetAllWatchedFoldersAsync(), f => f.FolderPath == dir && f.FolderName == Path.GetFileName(dir));
        // Ana was heard, so only Beto's track may go; then all are heard or queued and the
        // fallback takes the file queued least recently.
        for (int i = 0; i < 6; i++) Assert.True(await RotationEngineService.Instance.GenerateAndInjectAutoDjTrackAsync());
        // Six injections cover the list twice: Tres first, because Ana was heard, then Dos and Uno
        // by the fallback, and the cycle repeats.
        Assert.Equal(new[] { tres, dos, uno, tres, dos, uno }, queue.Select(i => i.TargetPath));
        // Removing the folder and clearing the queue leaves neither behind for later tests.
        await _db.RemoveWatchedFolderAsync(dir);
        Assert.DoesNotContain(await _db.GetAllWatchedFoldersAsync(), f => f.FolderPath == dir);
        queue.Clear();
    }

    [Fact]
    public async Task The_aux_player_plays_pauses_seeks_and_reports_the_end_of_its_track()
    {
        string file = TestAudio.WriteWav(Path.Combine(TestEnvironment.NewTempDir(), "aux.wav"), 1.0);
        var finished = new TaskCompletionSource();
        double reportedTotal = 0;
        // TrySetResult keeps a repeated end event from throwing.
        Action onEnd = () => finished.TrySetResult();
        Action<double, double> onProgress = (_, total) => reportedTotal = total;
        _engine.OnAuxPlayerTrackFinished += onEnd;
        _engine.OnAuxPlayerProgress += onProgress;
        try
        {
            // The WAV file is one second long, which is where the 1000 ms totals below come from.
            Assert.True(_engine.PlayAuxTrack(file));
            Assert.True(_engine.IsAuxPlayerPlaying);
            _engine.PauseAuxTrack();
            Assert.True(_engine.IsAuxPlayerPaused);
            double pausedAt = _engine.GetAuxPlayerPosition().CurrentMs;
            await Task.Delay(200);
            // The position must not move while the track is paused.
            Assert.Equal(pausedAt, _engine.GetAuxPlayerPosition().CurrentMs);
            // Seeking to 0.6 lands at about 600 ms of the 1000 ms track, hence the 590 to 800
            // window checked after resuming.
            _engine.SeekAuxTrack(0.6);
            _engine.ResumeAuxTrack();
            Assert.InRange(_engine.GetAuxPlayerPosition().CurrentMs, 590, 800);
            Assert.Equal(1000, _engine.GetAuxPlayerPosition().TotalMs, 1);

            // About 400 ms remain, and the 3 s timeout keeps a missing end event from hanging the
            // test.
            Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(3000)));
            Assert.Equal(1000, reportedTotal, 1);
        }
        finally
        {
            // The handlers are removed and playback is stopped even when an assertion fails,
            // because the engine is shared.
            _engine.OnAuxPlayerTrackFinished -= onEnd;
            _engine.OnAuxPlayerProgress -= onProgress;
            _engine.StopAuxTrack();
        }
        Assert.False(_engine.IsAuxPlayerPlaying || _engine.IsAuxPlayerPaused);
    }

    [Fact]
    public void An_idle_aux_row_renumbered_announces_its_new_number()
    {
        var row = new AuxiliaryPlaylistItem { Order = 3 };
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Changing Order on an idle row must also raise PropertyChanged for StatusIcon, whose text
        // is the order in two digits, so 2 becomes "02".
        row.Order = 2;

        Assert.Equal("02", row.StatusIcon);
        Assert.Contains(nameof(AuxiliaryPlaylistItem.StatusIcon), changed);
    }

    [Fact]
    public async Task An_audition_plays_until_it_is_stopped()
    {
        string file = TestAudio.WriteWav(Path.Combine(TestEnvironment.NewTempDir(), "escucha.wav"), 2.0);

        // Plays a two-second file, and the checks run after 300 ms, well within it.
        _engine.PlayAudition(file, 0.0, 0.0);
        await Task.Delay(300);

        Assert.True(_engine.IsAuditioning);
        // The position at about 300 ms must lie strictly inside the 2000 ms file.
        Assert.InRange(_engine.GetAuditionPositionMs(), 1, 1999);
        _engine.StopAudition();
        Assert.False(_engine.IsAuditioning);
    }

    [Fact]
    public async Task Deleting_the_marked_duplicates_removes_their_files_and_library_rows_only()
    {
        string dir = TestEnvironment.NewTempDir();
        string original = TestAudio.WriteWav(Path.Combine(dir, "Grupo - Repetida.wav"), 1);
        string copy = Path.Combine(dir, "Grupo - Repetida (copia).wav");
        // A byte-identical copy, registered below with the same tags and duration as the original.
        File.Copy(original, copy);
        foreach (var path in new[] { original, copy })
            await _db.UpsertTrackAsync(new TrackItem { FilePath = path, FileName = Path.GetFileName(path), Artist = "Grupo", Title = "Repetida", DurationMs = 1000 });
        // The scan is expected to mark exactly one file of the pair for deletion and keep the
        // other.
        var found = await DuplicateDetectorService.Instance.ScanFolderForDuplicatesAsync(dir, true, true, true, true, null, CancellationToken.None);
        var marked = found.Where(d => d.IsSelectedForDeletion).ToList();
        string kept = found.Single(d => !d.IsSelectedForDeletion).FilePath;
        // The size is read before deletion because freed must equal it.
        long size = new FileInfo(marked.Single().FilePath).Length;

        var (deleted, freed, errors) = await DuplicateDetectorService.Instance.DeleteSelectedTracksAsync(marked);

        // One file is deleted, and the freed bytes equal its size.
        Assert.Equal((1, size), (deleted, freed));
        Assert.Empty(errors);
        Assert.False(File.Exists(marked[0].FilePath));
        // The deleted file's library row is gone, while the kept file and its row remain.
        Assert.Null(await _db.GetTrackByPathAsync(marked[0].FilePath));
        Assert.True(File.Exists(kept));
        Assert.NotNull(await _db.GetTrackByPathAsync(kept));
    }
}
