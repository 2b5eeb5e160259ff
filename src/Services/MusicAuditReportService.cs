/*
 * Builds three broadcast reports from the play history in DatabaseService: a plain-text
 * certificate for one song, a play-count ranking workbook, and a chronological as-run log as a
 * workbook or a semicolon CSV. Every method reads through the shared _db and formats durations
 * with CommercialAuditReportService.FormatMs. Stored UTC times are converted to local time only
 * when they are printed. The two period exports share GetHistoryAsync, which reverses the database
 * order so rows run oldest first. Nothing is cached between calls, so each export reads the
 * database afresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Music broadcast reports from the play history: a song's broadcast certificate, the
    /// play-count ranking and the as-run log for copyright societies. The files are written with
    /// CommercialAuditReportService's CSV and XLSX helpers.
    /// </summary>
    public class MusicAuditReportService
    {
        // Singleton
        private static readonly Lazy<MusicAuditReportService> _instance = new Lazy<MusicAuditReportService>(() => new MusicAuditReportService());
        /// <summary>
        /// Lazy builds the only instance on first access, and its default mode lets just one thread
        /// run the factory; the private constructor stops other code from making a second one.
        /// </summary>
        public static MusicAuditReportService Instance => _instance.Value;

        /// <summary>
        /// Taken once when the singleton is built, so every report queries this same
        /// DatabaseService.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;

        private MusicAuditReportService() { }

        /// <summary>
        /// Escribe el certificado de emisión de una canción (todas sus emisiones registradas) en
        /// la carpeta temporal y lo abre con el visor asociado.
        /// </summary>
        public async Task<string> GenerateAndOpenSongCertificateAsync(string artist, string title)
        {
            // The MinValue..MaxValue range covers every recorded play and the title goes in as the
            // filter text; the Where then keeps only rows whose artist and title both equal the
            // requested ones, ignoring case. For example, asking for artist "A" and title "X"
            // drops a row with artist "B" and title "X".
            var plays = (await _db.GetMusicPlayHistoryRangeAsync(DateTime.MinValue, DateTime.MaxValue, title, 0))
                .Where(h => h.Artist.Equals(artist, StringComparison.OrdinalIgnoreCase) && h.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
                .OrderBy(h => h.PlayedAtUtc)
                .ToList();
            var branding = _db.GetStationBranding();

            var sb = new StringBuilder();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("             CERTIFICADO OFICIAL DE EMISIÓN MUSICAL");
            sb.AppendLine("==========================================================================");
            sb.AppendLine();
            sb.AppendLine($"ESTACIÓN:            {branding.StationName} ({branding.Frequency})");
            sb.AppendLine($"FECHA DE EXPEDICIÓN: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"OBRA MUSICAL:        {title}");
            sb.AppendLine($"INTÉRPRETE:          {artist}");
            sb.AppendLine("--------------------------------------------------------------------------");
            // N0 adds group separators to the count. With no matching plays the certificate is
            // still written, with a total of 0 and an empty detail list.
            sb.AppendLine($"TOTAL DE EMISIONES REGISTRADAS: {plays.Count:N0}");
            sb.AppendLine($"TIEMPO TOTAL AL AIRE:           {CommercialAuditReportService.FormatMs(plays.Sum(p => p.DurationMs))}");
            sb.AppendLine("--------------------------------------------------------------------------");
            sb.AppendLine();
            sb.AppendLine("DETALLE CRONOLÓGICO DE EMISIONES:");
            foreach (var p in plays)
            {
                // Lines come in ascending air order from the OrderBy above, each with the local
                // air time, the length of that play and the file that was played.
                sb.AppendLine($" • {p.PlayedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm:ss} | {CommercialAuditReportService.FormatMs(p.DurationMs)} | {p.FilePath}");
            }
            sb.AppendLine();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("Documento generado automáticamente a partir de la bitácora de emisión.");

            // The name carries the local time to the second, so certificates made in different
            // seconds never share a file.
            var path = Path.Combine(Path.GetTempPath(), $"Certificado_Emision_Musical_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
            // UseShellExecute hands the .txt to the system's associated viewer. Any launch failure
            // is swallowed, so the caller still gets the path of the written file.
            try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
            catch { }
            return path;
        }

        /// <summary>
        /// Ranking de emisión (canciones de la biblioteca por número de emisiones) en Excel.
        /// </summary>
        public async Task ExportSongRankingXlsxAsync(string filePath, string searchText, string folder, bool includeSubfolders)
        {
            // Rows keep the order that GetSongRankingStatsAsync returns, and the position is only
            // a running index from 1, not a value from the database.
            var items = await _db.GetSongRankingStatsAsync(searchText, 0, folder, includeSubfolders);

            var rows = new List<List<string>>
            {
                new List<string> { "Posición", "Intérprete", "Título", "Emisiones", "Última Emisión", "Duración", "Archivo" }
            };
            int position = 1;
            foreach (var s in items)
            {
                rows.Add(new List<string>
                {
                    (position++).ToString(),
                    s.Artist,
                    s.Title,
                    s.PlayCount.ToString(),
                    s.LastPlayedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                    CommercialAuditReportService.FormatMs(s.DurationMs),
                    s.FilePath
                });
            }

            CommercialAuditReportService.CreateSimpleXlsx(filePath, "Ranking de Emisión", rows);
        }

        /// <summary>
        /// Planilla de derechos de autor: la bitácora del periodo en orden cronológico, en Excel.
        /// </summary>
        public async Task ExportSongHistoryXlsxAsync(string filePath, DateTime fromUtc, DateTime toUtc, string filter)
        {
            var rows = new List<List<string>>
            {
                new List<string> { "Fecha", "Hora", "Intérprete", "Título", "Duración", "Categoría", "Archivo" }
            };
            foreach (var h in await GetHistoryAsync(fromUtc, toUtc, filter))
            {
                // Date and time are split into two local-time columns, while the period bounds
                // stay UTC for the query.
                var local = h.PlayedAtUtc.ToLocalTime();
                rows.Add(new List<string> { local.ToString("yyyy-MM-dd"), local.ToString("HH:mm:ss"), h.Artist, h.Title, CommercialAuditReportService.FormatMs(h.DurationMs), h.Category, h.FilePath });
            }

            CommercialAuditReportService.CreateSimpleXlsx(filePath, "Planilla Derechos de Autor", rows);
        }

        /// <summary>
        /// Bitácora as-run del periodo en CSV separado por punto y coma (UTF-8 con BOM).
        /// </summary>
        public async Task ExportSongHistoryCsvAsync(string filePath, DateTime fromUtc, DateTime toUtc, string filter)
        {
            var history = await GetHistoryAsync(fromUtc, toUtc, filter);
            var branding = _db.GetStationBranding();

            var sb = new StringBuilder();
            sb.AppendLine("BITACORA DE EMISION MUSICAL (AS-RUN LOG)");
            // Text fields are quoted and passed through EscapeCsv, so a semicolon or quote inside
            // a name cannot split the column. Dates, durations and the frequency are written bare.
            sb.AppendLine($"Estacion;\"{CommercialAuditReportService.EscapeCsv(branding.StationName)}\";{branding.Frequency}");
            sb.AppendLine($"Periodo;{fromUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss};al;{toUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
            // A blank or whitespace-only filter is labelled as the whole history.
            sb.AppendLine($"Filtro;{(string.IsNullOrWhiteSpace(filter) ? "TODAS LAS EMISIONES" : filter)}");
            sb.AppendLine($"Fecha de Generacion;{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine("Fecha;Hora;Intérprete;Título;Duración;Categoría;Archivo");
            foreach (var h in history)
            {
                var local = h.PlayedAtUtc.ToLocalTime();
                sb.AppendLine($"{local:yyyy-MM-dd};{local:HH:mm:ss};\"{CommercialAuditReportService.EscapeCsv(h.Artist)}\";\"{CommercialAuditReportService.EscapeCsv(h.Title)}\";{CommercialAuditReportService.FormatMs(h.DurationMs)};\"{CommercialAuditReportService.EscapeCsv(h.Category)}\";\"{CommercialAuditReportService.EscapeCsv(h.FilePath)}\"");
            }
            sb.AppendLine();
            // The totals follow the table after an empty line. For an empty period the count is 0
            // and FormatMs receives 0.
            sb.AppendLine($"Total Emisiones;{history.Count}");
            sb.AppendLine($"Tiempo Total al Aire;{CommercialAuditReportService.FormatMs(history.Sum(h => h.DurationMs))}");

            // UTF8Encoding(true) writes the byte-order mark, which lets spreadsheet programs
            // detect UTF-8 and show the accented headers correctly.
            await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Both period exports use this method, and their from, to and filter arguments reach the
        /// database unchanged, so the XLSX and the CSV for one period hold the same rows.
        /// </summary>
        private async Task<List<SongPlayHistoryRecord>> GetHistoryAsync(DateTime fromUtc, DateTime toUtc, string filter)
        {
            // The database returns the newest first; the reports run in air order.
            var list = await _db.GetMusicPlayHistoryRangeAsync(fromUtc, toUtc, filter, 0);
            // List.Reverse works in place on the returned list, turning newest-first into
            // oldest-first without a copy.
            list.Reverse();
            return list;
        }
    }
}
