/*
 * Builds proof-of-play and media-plan reports from rows fetched through the shared DatabaseService
 * and writes each as a semicolon-separated CSV or a single-sheet XLSX. The CSV methods build text
 * in a StringBuilder and write it as UTF-8 with a byte-order mark. The XLSX methods collect a
 * header row plus one string list per record and pass them to CreateSimpleXlsx, which writes the
 * zip package by hand. Both formats use FormatMs and FormatDaysMask to shape cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO.Compression;
using alreTia.Models;

namespace alreTia.Services
{
    public class CommercialAuditReportService
    {
        // Singleton
        private static readonly Lazy<CommercialAuditReportService> _instance = new Lazy<CommercialAuditReportService>(() => new CommercialAuditReportService());
        /// <summary>
        /// Lazy in its default mode runs the factory once, on first read, even with concurrent
        /// callers; the private constructor keeps this the only instance.
        /// </summary>
        public static CommercialAuditReportService Instance => _instance.Value;

        private readonly DatabaseService _db = DatabaseService.Instance;

        private CommercialAuditReportService() { }

        /// <summary>
        /// Genera un informe CSV de certificación profesional (Proof-of-Play) con milisegundos exactos para Vigilancia/AGC.
        /// </summary>
        public async Task<string> ExportProofOfPlayCsvAsync(string filePath, string fromDate, string toDate, string? clientFilter = null)
        {
            // The date range and optional client filter are passed through unchanged; how they
            // match is decided by the database layer.
            var records = await _db.GetProofOfPlayRecordsAsync(fromDate, toDate, clientFilter);

            var sb = new StringBuilder();

            // BOM + Encabezados de Certificación para Auditoría
            sb.AppendLine($"CERTIFICADO DE EMISION COMERCIAL (PROOF OF PLAY)");
            sb.AppendLine($"Periodo Auditado;{fromDate};al;{toDate}");
            // A null, empty or whitespace-only filter prints as all clients.
            sb.AppendLine($"Filtro Cliente;{(string.IsNullOrWhiteSpace(clientFilter) ? "TODOS LOS CLIENTES" : clientFilter)}");
            sb.AppendLine($"Fecha de Generacion;{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine("ID;Fecha;Hora Inicio (Exacta);Cliente;Campaña / Producto;Rubro;Bloque / Tanda;Dur. Prevista;Dur. Emitida;Cumplimiento (%);Estado;Operador");

            foreach (var r in records)
            {
                string durExpFmt = FormatMs(r.DurationMsExpected);
                string durPlayFmt = FormatMs(r.DurationMsPlayed);
                // F1 keeps one decimal in the current culture's format, so a value of 95 prints as
                // 95.0%.
                string compliance = $"{r.CompliancePercentage:F1}%";

                // Free-text fields are wrapped in double quotes with inner quotes doubled, so a
                // semicolon or quote inside a name does not split the row; Id, date, time, status
                // and operator are written as they are.
                sb.AppendLine($"{r.Id};{r.PlayedDate};{r.PlayedTime};\"{EscapeCsv(r.ClientName)}\";\"{EscapeCsv(r.CampaignTitle)}\";\"{EscapeCsv(r.CategoryRubro)}\";\"{EscapeCsv(r.BlockName)}\";{durExpFmt};{durPlayFmt};{compliance};{r.Status};{r.OperatorUser}");
            }

            sb.AppendLine();
            sb.AppendLine("RESUMEN DE AUDITORIA");
            // records.Count is the list size, while the lines below use LINQ Count with a
            // predicate to tally the status strings that RecordProofOfPlayAsync stores.
            sb.AppendLine($"Total Pases Emitidos;{records.Count}");
            sb.AppendLine($"Completados al 100%;{records.Count(r => r.Status == "Completed")}");
            sb.AppendLine($"Interrumpidos;{records.Count(r => r.Status == "Interrupted")}");
            sb.AppendLine($"Omitidos / Error;{records.Count(r => r.Status == "Skipped")}");

            // UTF8Encoding(true) writes the byte-order mark named in the heading comment, so
            // accented headers decode as UTF-8; an existing file is overwritten.
            await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(true));
            return filePath;
        }

        /// <summary>
        /// Genera un certificado de emisión profesional en formato Excel (.xlsx) real minimalista.
        /// </summary>
        public Task<string> ExportProofOfPlayExcelAsync(string filePath, string fromDate, string toDate, string? clientFilter = null)
        {
            // Forwards unchanged to the XLSX export, so both names produce the same file and
            // return its path.
            return ExportProofOfPlayXlsxAsync(filePath, fromDate, toDate, clientFilter);
        }

        /// <summary>
        /// Genera un certificado de emisión profesional en formato Excel (.xlsx) real minimalista.
        /// </summary>
        public async Task<string> ExportProofOfPlayXlsxAsync(string filePath, string fromDate, string toDate, string? clientFilter = null)
        {
            var records = await _db.GetProofOfPlayRecordsAsync(fromDate, toDate, clientFilter);

            // The header becomes spreadsheet row 1; unlike the CSV, there is no title block or
            // summary section.
            var rows = new List<List<string>>
            {
                new List<string> { "ID", "Fecha", "Hora Inicio", "Cliente", "Campaña / Producto", "Rubro", "Bloque / Tanda", "Dur. Prevista", "Dur. Emitida", "Cumplimiento (%)", "Estado", "Operador" }
            };

            foreach (var r in records)
            {
                // Id and durations stay strings because CreateSimpleXlsx writes every cell as
                // inline text.
                rows.Add(new List<string>
                {
                    r.Id.ToString(),
                    r.PlayedDate,
                    r.PlayedTime,
                    r.ClientName,
                    r.CampaignTitle,
                    r.CategoryRubro,
                    r.BlockName,
                    FormatMs(r.DurationMsExpected),
                    FormatMs(r.DurationMsPlayed),
                    $"{r.CompliancePercentage:F1}%",
                    r.Status,
                    r.OperatorUser
                });
            }

            CreateSimpleXlsx(filePath, "Certificado de Emisión", rows);
            return filePath;
        }

        /// <summary>
        /// Genera el Plan de Medios y Cronograma de Pautas en CSV.
        /// </summary>
        public async Task<string> ExportMediaPlanCsvAsync(string filePath)
        {
            // Spots are not filtered by date, so expired and future contracts also appear,
            // labelled by status.
            var spots = await _db.GetAllCommercialSpotsAsync();
            await _db.GetAllCommercialBlocksAsync();

            var sb = new StringBuilder();
            sb.AppendLine($"PLAN DE MEDIOS Y CRONOGRAMA DE PAUTAS COMERCIALES");
            sb.AppendLine($"Fecha de Emisión;{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine("ID;Cliente;Campaña / Producto;Rubro;Duración;Inicio Contrato (UTC);Vencimiento (UTC);Días Activos;Prioridad;Estado Vigencia");

            // Read once so every row is judged against the same instant, compared with the spots'
            // UTC contract dates.
            DateTime now = DateTime.UtcNow;
            foreach (var s in spots)
            {
                string activeDays = FormatDaysMask(s.DaysMask);
                // Checks run in order: before the start date the spot is scheduled even if paused,
                // after the end date it is expired, and only inside the window does IsActive
                // choose between on air and paused.
                string status = now < s.StartDateUtc ? "PROGRAMADA" : (now > s.EndDateUtc ? "VENCIDA / CADUCADA" : (s.IsActive ? "ACTIVA / AL AIRE" : "PAUSADA"));

                sb.AppendLine($"{s.Id};\"{EscapeCsv(s.ClientName)}\";\"{EscapeCsv(s.CampaignTitle)}\";\"{EscapeCsv(s.CategoryRubro)}\";{s.FormattedDuration};{s.StartDateUtc:yyyy-MM-dd HH:mm};{s.EndDateUtc:yyyy-MM-dd HH:mm};\"{activeDays}\";{s.Priority};{status}");
            }

            await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(true));
            return filePath;
        }

        /// <summary>
        /// Genera el Plan de Medios en formato Excel (.xlsx) minimalista real.
        /// </summary>
        public async Task<string> ExportMediaPlanXlsxAsync(string filePath)
        {
            var spots = await _db.GetAllCommercialSpotsAsync();

            var rows = new List<List<string>>
            {
                new List<string> { "ID", "Cliente", "Campaña / Producto", "Rubro", "Duración", "Inicio Contrato (UTC)", "Vencimiento (UTC)", "Días Activos", "Prioridad", "Estado Vigencia" }
            };

            DateTime now = DateTime.UtcNow;
            foreach (var s in spots)
            {
                string activeDays = FormatDaysMask(s.DaysMask);
                string status = now < s.StartDateUtc ? "PROGRAMADA" : (now > s.EndDateUtc ? "VENCIDA / CADUCADA" : (s.IsActive ? "ACTIVA / AL AIRE" : "PAUSADA"));

                rows.Add(new List<string>
                {
                    s.Id.ToString(),
                    s.ClientName,
                    s.CampaignTitle,
                    s.CategoryRubro,
                    s.FormattedDuration,
                    s.StartDateUtc.ToString("yyyy-MM-dd HH:mm"),
                    s.EndDateUtc.ToString("yyyy-MM-dd HH:mm"),
                    activeDays,
                    s.Priority.ToString(),
                    status
                });
            }

            CreateSimpleXlsx(filePath, "Plan de Medios", rows);
            return filePath;
        }

        // =====================================================================
        // MÉTODOS DE UTILIDAD
        // =====================================================================

        internal static void CreateSimpleXlsx(string filePath, string sheetName, List<List<string>> rows)
        {
            // ZipFile.Open in Create mode fails when the file already exists, so an earlier file
            // at the path is removed first.
            if (File.Exists(filePath))
                File.Delete(filePath);

            // Five parts are written: content types, the root link to the workbook, the workbook's
            // link to sheet1, the workbook listing one sheet, and the sheet data; the rId1 ids and
            // part paths must stay in step.
            using (var zip = ZipFile.Open(filePath, ZipArchiveMode.Create))
            {
                // Each writer is disposed before the next entry is created, because a zip archive
                // in Create mode allows one open entry stream at a time.
                using (var writer = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open(), Encoding.UTF8))
                {
                    writer.Write(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">
  <Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/>
  <Default Extension=""xml"" ContentType=""application/xml""/>
  <Override PartName=""/xl/workbook.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml""/>
  <Override PartName=""/xl/worksheets/sheet1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml""/>
</Types>");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("_rels/.rels").Open(), Encoding.UTF8))
                {
                    writer.Write(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
  <Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""xl/workbook.xml""/>
</Relationships>");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("xl/_rels/workbook.xml.rels").Open(), Encoding.UTF8))
                {
                    writer.Write(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
  <Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"" Target=""worksheets/sheet1.xml""/>
</Relationships>");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("xl/workbook.xml").Open(), Encoding.UTF8))
                {
                    // A blank sheet name falls back to Hoja1, and the name is escaped because it
                    // sits inside an XML attribute.
                    string safeSheet = string.IsNullOrWhiteSpace(sheetName) ? "Hoja1" : sheetName;
                    writer.Write($@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<workbook xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships"">
  <sheets>
    <sheet name=""{EscapeXml(safeSheet)}"" sheetId=""1"" r:id=""rId1""/>
  </sheets>
</workbook>");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open(), Encoding.UTF8))
                {
                    StringBuilder xml = new StringBuilder();
                    xml.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
                    xml.AppendLine(@"<worksheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"">");
                    xml.AppendLine("  <sheetData>");

                    // List index 0, the header, becomes sheet row 1.
                    for (int r = 0; r < rows.Count; r++)
                    {
                        int rowNum = r + 1;
                        xml.Append($"    <row r=\"{rowNum}\">");
                        var rowData = rows[r];
                        for (int c = 0; c < rowData.Count; c++)
                        {
                            string colLetter = GetColumnLetter(c + 1);
                            string cellRef = $"{colLetter}{rowNum}";
                            string text = rowData[c] ?? string.Empty;
                            // Every cell is an inline string, so no shared-strings part is needed
                            // and numbers and dates stay text; the third cell of list index 1 is
                            // C2.
                            xml.Append($"<c r=\"{cellRef}\" t=\"inlineStr\"><is><t>{EscapeXml(text)}</t></is></c>");
                        }
                        xml.AppendLine("</row>");
                    }

                    xml.AppendLine("  </sheetData>");
                    xml.AppendLine("</worksheet>");
                    writer.Write(xml.ToString());
                }
            }
        }

        /// <summary>
        /// Turns a 1-based column number into letters in base 26 with no zero digit: 26 gives
        /// modulo 25 and (26-25)/26 = 0, so Z; 27 gives modulo 0 (A), then (27-0)/26 = 1 (A), so
        /// AA. Zero or less gives an empty string.
        /// </summary>
        private static string GetColumnLetter(int colNumber)
        {
            string colLetter = string.Empty;
            while (colNumber > 0)
            {
                int modulo = (colNumber - 1) % 26;
                colLetter = (char)('A' + modulo) + colLetter;
                colNumber = (colNumber - modulo) / 26;
            }
            return colLetter;
        }

        /// <summary>
        /// Non-positive values print 00:00. Under an hour the pattern is mm:ss, so 90500 ms becomes
        /// 01:30 with the half second dropped; with an hour component, 3725000 ms gives 01:02:05.
        /// </summary>
        internal static string FormatMs(double ms)
        {
            if (ms <= 0) return "00:00";
            var ts = TimeSpan.FromMilliseconds(ms);
            if (ts.Hours > 0) return ts.ToString(@"hh\:mm\:ss");
            return ts.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Bit 1 is Lun through bit 64 Dom. 0x7F (all seven bits), 0x1F (first five) and 0x60 (32
        /// and 64) get named labels; other masks list the set days, so 5 (1 + 4) gives 'Lun, Mié'
        /// and 0 gives an empty string.
        /// </summary>
        internal static string FormatDaysMask(int mask)
        {
            if (mask == 0x7F) return "L-M-X-J-V-S-D (Todos)";
            if (mask == 0x1F) return "L-M-X-J-V (Laborables)";
            if (mask == 0x60) return "S-D (Fines de Semana)";

            var d = new List<string>();
            if ((mask & 1) != 0) d.Add("Lun");
            if ((mask & 2) != 0) d.Add("Mar");
            if ((mask & 4) != 0) d.Add("Mié");
            if ((mask & 8) != 0) d.Add("Jue");
            if ((mask & 16) != 0) d.Add("Vie");
            if ((mask & 32) != 0) d.Add("Sáb");
            if ((mask & 64) != 0) d.Add("Dom");
            return string.Join(", ", d);
        }

        /// <summary>
        /// Doubles each double quote, as CSV needs inside a quoted field, so 'Say "hi"' becomes
        /// 'Say ""hi""'; callers add the enclosing quotes.
        /// </summary>
        internal static string EscapeCsv(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Replaces the five XML special characters so record text cannot break the sheet or
        /// workbook markup.
        /// </summary>
        private static string EscapeXml(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // The ampersand is replaced first. Doing it later would turn the entities just
            // produced, such as "&lt;", into "&amp;lt;".
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
    }
}
