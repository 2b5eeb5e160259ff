using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

public class UpdateCheckTests
{
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Serves one manifest at /descargas/version.json on loopback and points the setting at it.</summary>
    private static async Task<UpdateCheckResult> CheckAgainstServedManifest(string json)
    {
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/descargas/");
        listener.Start();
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
        AppStationSettings.SetUpdateManifestUrl($"http://127.0.0.1:{FreePort()}/descargas/version.json");

        var result = await UpdateService.Instance.CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckStatus.ServerUnavailable, result.Status);
        Assert.Null(result.Manifest);
    }
}

public class MusicAuditReportTests
{
    private readonly DatabaseService _db = DatabaseService.Instance;

    private static string SheetXml(string xlsx)
    {
        using var zip = ZipFile.OpenRead(xlsx);
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        return sheet.ReadToEnd();
    }

    [Fact]
    public async Task Ranking_export_lists_a_folder_by_play_count()
    {
        string root = TestEnvironment.NewTempDir();
        foreach (var (name, plays) in new[] { ("Poco", 1), ("Mucho", 3), ("Nunca", 0) })
        {
            string path = Path.Combine(root, name + ".mp3");
            await _db.UpsertTrackAsync(new TrackItem { FilePath = path, FileName = name + ".mp3", Artist = "Ranking", Title = name, DurationMs = 65000 });
            for (int i = 0; i < plays; i++)
                await _db.MarkTrackPlayedAsync(0, path, "Ranking", name, 65000);
        }
        string xlsx = Path.Combine(TestEnvironment.NewTempDir(), "ranking.xlsx");

        await MusicAuditReportService.Instance.ExportSongRankingXlsxAsync(xlsx, "", root, true);

        string xml = SheetXml(xlsx);
        Assert.Contains("<c r=\"A2\" t=\"inlineStr\"><is><t>1</t></is></c><c r=\"B2\" t=\"inlineStr\"><is><t>Ranking</t></is></c><c r=\"C2\" t=\"inlineStr\"><is><t>Mucho</t></is></c><c r=\"D2\" t=\"inlineStr\"><is><t>3</t></is></c>", xml);
        Assert.Contains("<c r=\"C3\" t=\"inlineStr\"><is><t>Poco</t></is></c><c r=\"D3\" t=\"inlineStr\"><is><t>1</t></is></c>", xml);
        Assert.Contains("<c r=\"C4\" t=\"inlineStr\"><is><t>Nunca</t></is></c><c r=\"D4\" t=\"inlineStr\"><is><t>0</t></is></c><c r=\"E4\" t=\"inlineStr\"><is><t></t></is></c><c r=\"F4\" t=\"inlineStr\"><is><t>01:05</t></is></c>", xml);
        Assert.DoesNotContain("<row r=\"5\">", xml);
    }

    [Fact]
    public async Task History_exports_list_the_period_in_air_order_with_totals()
    {
        string artist = "Bitacora " + Guid.NewGuid().ToString("N")[..8];
        await _db.MarkTrackPlayedAsync(0, "/musica/primera.mp3", artist, "Primera; \"en vivo\"", 120000);
        await Task.Delay(20);
        await _db.MarkTrackPlayedAsync(0, "/musica/segunda.mp3", artist, "Segunda", 60000);
        DateTime now = DateTime.UtcNow;
        string dir = TestEnvironment.NewTempDir();
        string csv = Path.Combine(dir, "bitacora.csv"), xlsx = Path.Combine(dir, "planilla.xlsx");

        await MusicAuditReportService.Instance.ExportSongHistoryCsvAsync(csv, now.AddMinutes(-1), now.AddMinutes(1), artist);
        await MusicAuditReportService.Instance.ExportSongHistoryXlsxAsync(xlsx, now.AddMinutes(-1), now.AddMinutes(1), artist);

        var rows = File.ReadAllLines(csv).Where(l => l.Contains($";\"{artist}\";")).ToList();
        Assert.Equal(2, rows.Count);
        Assert.EndsWith($";\"{artist}\";\"Primera; \"\"en vivo\"\"\";02:00;\"Music\";\"/musica/primera.mp3\"", rows[0]);
        Assert.Contains("\"Segunda\";01:00", rows[1]);
        Assert.Contains("Total Emisiones;2", File.ReadAllText(csv));
        Assert.Contains("Tiempo Total al Aire;03:00", File.ReadAllText(csv));
        Assert.Equal(0xEF, File.ReadAllBytes(csv)[0]);

        string xml = SheetXml(xlsx);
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
        var sponsors = SponsorService.Instance.GetSponsors();
        sponsors.Add(new SponsorBannerItem { Title = "Tienda", TargetUrl = "http://tienda.example/oferta" });
        sponsors.Add(new SponsorBannerItem { Title = "Nuevo", TargetUrl = "javascript:alert(1)" });

        SponsorService.Instance.SaveSponsors(sponsors);

        var saved = SponsorService.Instance.GetSponsors();
        Assert.Equal(sponsors.Count, saved.Count);
        Assert.Equal("https://tienda.example/oferta", saved[^2].TargetUrl);
        Assert.Equal("https://station-network.example", saved[^1].TargetUrl);
    }
}
