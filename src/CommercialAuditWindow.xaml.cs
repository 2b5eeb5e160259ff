using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using alreTia.Models;
using alreTia.Services;
using Microsoft.Win32;

namespace alreTia
{
    /// <summary>
    /// Flattened row for the audit grid: it copies the raw record fields and adds text and colour
    /// values the grid can bind to directly.
    /// </summary>
    public class AuditDisplayModel
    {
        public long Id { get; set; }
        public string PlayedDate { get; set; } = string.Empty;
        public string PlayedTime { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string CampaignTitle { get; set; } = string.Empty;
        public string CategoryRubro { get; set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public double DurationMsExpected { get; set; }
        public double DurationMsPlayed { get; set; }
        public string Status { get; set; } = string.Empty;
        public string OperatorUser { get; set; } = string.Empty;

        /// <summary>
        /// Uses the minutes and seconds parts of the TimeSpan, so 30,500 ms shows "00:30" and
        /// 3,700,000 ms (1 h 1 min 40 s) shows "01:40".
        /// </summary>
        public string FormattedExpected => System.TimeSpan.FromMilliseconds(DurationMsExpected).ToString(@"mm\:ss");
        public string FormattedPlayed => System.TimeSpan.FromMilliseconds(DurationMsPlayed).ToString(@"mm\:ss");
        
        /// <summary>
        /// Maps the stored English status to the Spanish label shown in the grid, and shows any
        /// other value unchanged.
        /// </summary>
        public string StatusText => Status switch
        {
            "Completed" => "Completada",
            "Interrupted" => "Incompleta",
            "Skipped" => "Omitida",
            _ => Status
        };

        /// <summary>
        /// Each read builds a new brush, following the same status cases as StatusText, with a grey
        /// brush for any status not listed.
        /// </summary>
        public Brush StatusBrush => Status switch
        {
            "Completed" => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
            "Interrupted" => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            "Skipped" => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
            _ => new SolidColorBrush(Color.FromRgb(100, 116, 139))
        };
    }

    public partial class CommercialAuditWindow : Window
    {
        /// <summary>
        /// Both services are shared singleton instances, not created by this window.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly CommercialAuditReportService _auditService = CommercialAuditReportService.Instance;
        /// <summary>
        /// Bound once as the grid's ItemsSource, then cleared and refilled on each query, so the
        /// grid updates through collection change events.
        /// </summary>
        private readonly ObservableCollection<AuditDisplayModel> _recordsList = new();

        public CommercialAuditWindow()
        {
            InitializeComponent();
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            DgAuditRecords.ItemsSource = _recordsList;
            // The default range is the last seven days up to today, which matches the fallback
            // used when a date picker is left empty.
            DpAuditFrom.SelectedDate = System.DateTime.Today.AddDays(-7);
            DpAuditTo.SelectedDate = System.DateTime.Today;
            
            await LoadClientsFilterAsync();
            await QueryAuditRecordsAsync();
        }

        private async Task LoadClientsFilterAsync()
        {
            try
            {
                var clients = await _db.GetDistinctClientsAsync();
                // This sentinel entry is compared by its exact text in the query, export and
                // certificate handlers, so changing it here means changing it there too.
                var filterOptions = new List<string> { "Todos los Clientes" };
                filterOptions.AddRange(clients);
                
                CboAuditClient.ItemsSource = filterOptions;
                // Selecting index 0 picks the "all clients" entry by default.
                CboAuditClient.SelectedIndex = 0;
            }
            catch (System.Exception ex)
            {
                TxtAuditStatus.Text = "Error cargando clientes: " + ex.Message;
            }
        }

        private async void OnQueryAuditClick(object sender, RoutedEventArgs e)
        {
            await QueryAuditRecordsAsync();
        }

        private async Task QueryAuditRecordsAsync()
        {
            // Dates go to the database as "yyyy-MM-dd" strings, and an empty picker falls back to
            // the default seven-day range.
            var from = DpAuditFrom.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            var to = DpAuditTo.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.ToString("yyyy-MM-dd");
            var client = CboAuditClient.SelectedItem as string;
            // A blank selection is also treated as no client filter.
            if (client == "Todos los Clientes" || string.IsNullOrWhiteSpace(client))
                client = null;

            TxtAuditStatus.Text = "Consultando base de datos de auditoría...";

            try
            {
                var records = await _db.GetProofOfPlayRecordsAsync(from, to, client);
                // The list is cleared only after the fetch succeeds, so a failed query leaves the
                // previous rows on screen.
                _recordsList.Clear();

                double totalMs = 0;
                int completedCount = 0;
                int interruptedCount = 0;

                foreach (var r in records)
                {
                    totalMs += r.DurationMsPlayed;
                    // Every status other than "Completed", including "Skipped", is counted as
                    // anomalous.
                    if (r.Status == "Completed") completedCount++; else interruptedCount++;

                    _recordsList.Add(new AuditDisplayModel
                    {
                        Id = r.Id,
                        PlayedDate = r.PlayedDate,
                        PlayedTime = r.PlayedTime,
                        ClientName = r.ClientName,
                        CampaignTitle = r.CampaignTitle,
                        CategoryRubro = r.CategoryRubro,
                        BlockName = r.BlockName,
                        DurationMsExpected = r.DurationMsExpected,
                        DurationMsPlayed = r.DurationMsPlayed,
                        Status = r.Status,
                        OperatorUser = r.OperatorUser
                    });
                }

                TxtTotalPlays.Text = records.Count.ToString("N0");
                var totalAir = System.TimeSpan.FromMilliseconds(totalMs);
                // Whole hours come from TotalHours so totals over a day keep counting, e.g.
                // 93,600,000 ms (26 h) shows "26:00:00", and 5,430,000 ms shows "01:30:30".
                TxtTotalAirTime.Text = $"{(int)totalAir.TotalHours:D2}:{totalAir.Minutes:D2}:{totalAir.Seconds:D2}";
                
                // Completed plays as a percentage of all plays, e.g. 45 of 50 gives 90.0%; an
                // empty result reports 100%.
                double complianceRate = records.Count > 0 ? (double)completedCount / records.Count * 100.0 : 100.0;
                TxtComplianceRate.Text = $"{complianceRate:F1}%";
                TxtCompletedCount.Text = $"{completedCount} ({interruptedCount} anómalas)";

                TxtAuditStatus.Text = $"Se encontraron {records.Count} emisiones registradas entre {from} y {to}.";
            }
            catch (System.Exception ex)
            {
                TxtAuditStatus.Text = "Error consultando emisiones: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the filters as in the query, asks for a target .xlsx path, and leaves writing the
        /// file to the audit report service.
        /// </summary>
        private async void OnExportAuditExcelClick(object sender, RoutedEventArgs e)
        {
            var from = DpAuditFrom.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            var to = DpAuditTo.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.ToString("yyyy-MM-dd");
            var client = CboAuditClient.SelectedItem as string;
            if (client == "Todos los Clientes") client = null;

            var dlg = new SaveFileDialog
            {
                Title = "Guardar Reporte de Auditoría Excel",
                Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                FileName = $"Auditoria_Comercial_{System.DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };
            // ShowDialog returns true only when the user confirms a path, so cancelling exports
            // nothing.
            if (dlg.ShowDialog(this) == true)
            {
                try
                {
                    await _auditService.ExportProofOfPlayExcelAsync(dlg.FileName, from, to, client);
                    MessageBox.Show(this, "Reporte exportado con éxito a:\n" + dlg.FileName, "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(this, "Error exportando reporte: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Same flow as the spreadsheet export, writing CSV through the audit report service.
        /// </summary>
        private async void OnExportAuditCsvClick(object sender, RoutedEventArgs e)
        {
            var from = DpAuditFrom.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            var to = DpAuditTo.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.ToString("yyyy-MM-dd");
            var client = CboAuditClient.SelectedItem as string;
            if (client == "Todos los Clientes") client = null;

            var dlg = new SaveFileDialog
            {
                Title = "Guardar Reporte de Auditoría CSV",
                Filter = "Archivo CSV (*.csv)|*.csv",
                FileName = $"Auditoria_Comercial_{System.DateTime.Now:yyyyMMdd_HHmm}.csv"
            };
            if (dlg.ShowDialog(this) == true)
            {
                try
                {
                    await _auditService.ExportProofOfPlayCsvAsync(dlg.FileName, from, to, client);
                    MessageBox.Show(this, "Informe CSV exportado con éxito a:\n" + dlg.FileName, "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(this, "Error exportando CSV: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Fetches the records again rather than using the grid rows, so the certificate follows
        /// the current filter controls even if Consultar was not pressed after changing them.
        /// </summary>
        private async void OnViewCertificateClick(object sender, RoutedEventArgs e)
        {
            var from = DpAuditFrom.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            var to = DpAuditTo.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.ToString("yyyy-MM-dd");
            var client = CboAuditClient.SelectedItem as string;
            if (client == "Todos los Clientes") client = null;

            List<CommercialProofOfPlay> records;
            // A failed fetch shows an error and stops before any text is built.
            try { records = await _db.GetProofOfPlayRecordsAsync(from, to, client); }
            catch (System.Exception ex) { MessageBox.Show(this, "Error consultando emisiones: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // An empty period produces no certificate, only an information message.
            if (records.Count == 0)
            {
                MessageBox.Show(this, "No hay emisiones registradas en el periodo seleccionado para generar un certificado.", "Sin Registros", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Generar certificado de texto formateado oficial
            var sb = new StringBuilder();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("            CERTIFICADO OFICIAL DE TRANSMISIÓN COMERCIAL");
            sb.AppendLine("                      almeRen Studio Radio Playout");
            sb.AppendLine("==========================================================================");
            sb.AppendLine();
            sb.AppendLine($"FECHA DE EXPEDICIÓN: {System.DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"PERIODO AUDITADO:    Desde {from} hasta {to}");
            sb.AppendLine($"CLIENTE / ANUNCIANTE: {(string.IsNullOrWhiteSpace(client) ? "TODOS LOS CLIENTES" : client.ToUpper())}");
            sb.AppendLine();
            sb.AppendLine("POR MEDIO DEL PRESENTE DOCUMENTO SE CERTIFICA QUE LA ESTACIÓN HA TRANSMITIDO");
            sb.AppendLine("LAS SIGUIENTES CUÑAS PUBLICITARIAS DENTRO DE SU PROGRAMACIÓN AL AIRE:");
            sb.AppendLine("--------------------------------------------------------------------------");
            sb.AppendLine($"TOTAL IMPACTOS COMERCIALES EMITIDOS: {records.Count:N0} pases");
            
            // Played milliseconds are summed and converted, e.g. 1,800,000 ms prints "1800.0
            // segundos (30.0 minutos)".
            double totalSecs = records.Sum(r => r.DurationMsPlayed) / 1000.0;
            sb.AppendLine($"TIEMPO TOTAL DE AIRE TRANSMITIDO:    {totalSecs:F1} segundos ({totalSecs / 60.0:F1} minutos)");
            // Uses the same completed-over-total rule as the on-screen compliance rate.
            sb.AppendLine($"TASA DE CUMPLIMIENTO EFECTIVO:       {(records.Count > 0 ? records.Count(r => r.Status == "Completed") * 100.0 / records.Count : 100):F1}%");
            sb.AppendLine("--------------------------------------------------------------------------");
            sb.AppendLine();
            sb.AppendLine("DETALLE CRONOLÓGICO DE LAS PRIMERAS PASADAS:");
            // Only the first 15 records, in the order the database returns them, are listed in
            // detail.
            foreach (var r in records.Take(15))
            {
                sb.AppendLine($" • {r.PlayedDate} {r.PlayedTime} | {r.ClientName} - {r.CampaignTitle} ({r.DurationMsPlayed / 1000.0:F1}s) [{r.Status}]");
            }
            // A count line stands in for the records beyond the first 15.
            if (records.Count > 15) sb.AppendLine($" ... y {records.Count - 15} emisiones adicionales verificadas en el registro digital.");
            
            sb.AppendLine();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("Documento generado automáticamente con validez probatoria de fiscalización.");

            // The temp file name has a timestamp down to the second, so certificates made in
            // different seconds do not overwrite each other.
            var tempCertPath = Path.Combine(Path.GetTempPath(), $"Certificado_Emision_{System.DateTime.Now:yyyyMMdd_HHmmss}.txt");
            try { await File.WriteAllTextAsync(tempCertPath, sb.ToString(), System.Text.Encoding.UTF8); }
            catch (System.Exception ex) { MessageBox.Show(this, "Error guardando el certificado: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            
            // Opens the text file with the shell's default program for .txt, and if that fails the
            // certificate text is shown in a message box instead.
            try { Process.Start(new ProcessStartInfo { FileName = tempCertPath, UseShellExecute = true }); }
            catch { MessageBox.Show(this, sb.ToString(), "Certificado de Emisión Comercial", MessageBoxButton.OK, MessageBoxImage.Information); }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
