/*
 * Lets an operator review logged commercial plays for a date range and an optional client. It can
 * also export them to Excel or CSV, or produce a plain-text broadcast certificate. On load, the
 * window binds an observable collection to the grid, sets a default seven-day range, fills the
 * client filter and runs a first query. Each query converts database records into display rows and
 * recomputes the summary figures. The export and certificate handlers read the current date
 * pickers and client combo again, so they use whatever is selected now, even if the grid was not
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    /// <summary>
    /// A grid row for one logged play. Its computed properties turn raw milliseconds and status
    /// codes into display text and colours.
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

        public string FormattedExpected
        {
            get
            {
                // The "mm" format shows only the minutes component, so hours are dropped. For
                // example, 3,725,000 ms (1 h 2 min 5 s) shows as "02:05".
                var ts = TimeSpan.FromMilliseconds(DurationMsExpected);
                return ts.ToString(@"mm\:ss");
            }
        }

        public string FormattedPlayed
        {
            get
            {
                var ts = TimeSpan.FromMilliseconds(DurationMsPlayed);
                return ts.ToString(@"mm\:ss");
            }
        }

        public string StatusText
        {
            get
            {
                // Unknown status codes are shown unchanged.
                return Status switch {
                    "Completed" => "Completada",
                    "Interrupted" => "Incompleta",
                    "Skipped" => "Omitida",
                    _ => Status
                };
            }
        }

        public System.Windows.Media.Brush StatusBrush
        {
            get
            {
                // A new brush is created on every read. Any status other than the three known
                // codes gets the fallback colour.
                return Status switch {
                    "Completed" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)), // Esmeralda
                    "Interrupted" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)), // Ámbar
                    "Skipped" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)), // Rojo
                    _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)) // Slate
                };
            }
        }
    }

    public partial class CommercialAuditWindow : Window
    {
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly CommercialAuditReportService _auditService = CommercialAuditReportService.Instance;
        /// <summary>
        /// This one collection is bound to the grid once in OnWindowLoaded and then cleared and
        /// refilled by each query.
        /// </summary>
        private readonly ObservableCollection<AuditDisplayModel> _recordsList = new();

        public CommercialAuditWindow()
        {
            InitializeComponent();
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            DgAuditRecords.ItemsSource = _recordsList;
            // These defaults only apply when the window opens; the query methods fall back to the
            // same range if a picker is empty.
            DpAuditFrom.SelectedDate = DateTime.Today.AddDays(-7);
            DpAuditTo.SelectedDate = DateTime.Today;

            await LoadClientsFilterAsync();
            // The clients are loaded first, so the first query sees the sentinel entry already
            // selected.
            await QueryAuditRecordsAsync();
        }

        private async System.Threading.Tasks.Task LoadClientsFilterAsync()
        {
            try
            {
                var clients = await _db.GetDistinctClientsAsync();
                // The first entry is a sentinel meaning "no client filter". The query and export
                // handlers compare against this exact text, so the two strings must stay
                // identical.
                var filterList = new List<string> { "Todos los Clientes" };
                filterList.AddRange(clients);
                CboAuditClient.ItemsSource = filterList;
                CboAuditClient.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // A failure here leaves the combo empty, and the following query then runs
                // unfiltered because the selection is null.
                TxtAuditStatus.Text = "Error cargando clientes: " + ex.Message;
            }
        }

        private async void OnQueryAuditClick(object sender, RoutedEventArgs e)
        {
            await QueryAuditRecordsAsync();
        }

        private async System.Threading.Tasks.Task QueryAuditRecordsAsync()
        {
            string? client = CboAuditClient.SelectedItem as string;
            // Both the sentinel and a missing or blank selection become null, which means all
            // clients.
            if (client == "Todos los Clientes" || string.IsNullOrWhiteSpace(client))
            {
                client = null;
            }

            // Dates are passed as "yyyy-MM-dd" strings, and the same strings appear in the status
            // message.
            string from = (DpAuditFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).ToString("yyyy-MM-dd");
            string to = (DpAuditTo.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");

            TxtAuditStatus.Text = "Consultando base de datos de auditoría...";
            try
            {
                var records = await _db.GetProofOfPlayRecordsAsync(from, to, client);
                // Rows are cleared only after the fetch succeeds. If the fetch throws, the
                // previous rows and figures stay on screen and only the status text changes.
                _recordsList.Clear();

                double totalMs = 0;
                int completed = 0, anomalous = 0;

                foreach (var r in records)
                {
                    totalMs += r.DurationMsPlayed;
                    // Every status other than "Completed", including unknown ones, counts as
                    // anomalous.
                    if (r.Status == "Completed") completed++;
                    else anomalous++;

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

                // Actualizar KPIs
                TxtTotalPlays.Text = records.Count.ToString("N0");
                var airTime = TimeSpan.FromMilliseconds(totalMs);
                // Hours come from TotalHours cast to int, so totals of a day or more do not wrap.
                // For example, 93,600,000 ms shows as "26:00:00".
                TxtTotalAirTime.Text = $"{(int)airTime.TotalHours:D2}:{airTime.Minutes:D2}:{airTime.Seconds:D2}";
                
                // An empty result reports 100%, not a division by zero. For example, 8 completed
                // out of 10 gives "80.0%".
                double rate = records.Count > 0 ? ((double)completed / records.Count) * 100.0 : 100.0;
                TxtComplianceRate.Text = $"{rate:F1}%";
                TxtCompletedCount.Text = $"{completed} ({anomalous} anómalas)";

                TxtAuditStatus.Text = $"Se encontraron {records.Count} emisiones registradas entre {from} y {to}.";
            }
            catch (Exception ex)
            {
                TxtAuditStatus.Text = "Error consultando emisiones: " + ex.Message;
            }
        }

        private async void OnExportAuditExcelClick(object sender, RoutedEventArgs e)
        {
            string from = (DpAuditFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).ToString("yyyy-MM-dd");
            string to = (DpAuditTo.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            string? client = CboAuditClient.SelectedItem as string;
            // Only the sentinel is mapped to null here. The export service does its own query with
            // these arguments, so the file can differ from the grid if the filters were changed
            // without re-querying.
            if (client == "Todos los Clientes") client = null;

            var dlg = new SaveFileDialog
            {
                Title = "Guardar Reporte de Auditoría Excel",
                Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                FileName = $"Auditoria_Comercial_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };

            if (dlg.ShowDialog(this) == true)
            {
                try
                {
                    // The dialog has already created the target path. Any failure in the service
                    // is reported in a message box, and nothing is retried.
                    await _auditService.ExportProofOfPlayExcelAsync(dlg.FileName, from, to, client);
                    MessageBox.Show(this, "Reporte exportado con éxito a:\n" + dlg.FileName, "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Error exportando reporte: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void OnExportAuditCsvClick(object sender, RoutedEventArgs e)
        {
            string from = (DpAuditFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).ToString("yyyy-MM-dd");
            string to = (DpAuditTo.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            string? client = CboAuditClient.SelectedItem as string;
            if (client == "Todos los Clientes") client = null;

            var dlg = new SaveFileDialog
            {
                Title = "Guardar Reporte de Auditoría CSV",
                Filter = "Archivo CSV (*.csv)|*.csv",
                FileName = $"Auditoria_Comercial_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };

            if (dlg.ShowDialog(this) == true)
            {
                try
                {
                    await _auditService.ExportProofOfPlayCsvAsync(dlg.FileName, from, to, client);
                    MessageBox.Show(this, "Informe CSV exportado con éxito a:\n" + dlg.FileName, "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Error exportando CSV: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Builds a text certificate from a fresh query, writes it to a temporary file, and opens
        /// that file with the default viewer.
        /// </summary>
        private async void OnViewCertificateClick(object sender, RoutedEventArgs e)
        {
            string from = (DpAuditFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).ToString("yyyy-MM-dd");
            string to = (DpAuditTo.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            string? client = CboAuditClient.SelectedItem as string;
            if (client == "Todos los Clientes") client = null;

            List<CommercialProofOfPlay> records;
            try
            {
                records = await _db.GetProofOfPlayRecordsAsync(from, to, client);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error consultando emisiones: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // An empty period gives a message instead of a certificate, so the compliance line
            // below never sees zero records.
            if (records.Count == 0)
            {
                MessageBox.Show(this, "No hay emisiones registradas en el periodo seleccionado para generar un certificado.", "Sin Registros", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("            CERTIFICADO OFICIAL DE TRANSMISIÓN COMERCIAL");
            sb.AppendLine("                      almeRen Studio Radio Playout");
            sb.AppendLine("==========================================================================");
            sb.AppendLine();
            sb.AppendLine($"FECHA DE EXPEDICIÓN: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"PERIODO AUDITADO:    Desde {from} hasta {to}");
            sb.AppendLine($"CLIENTE / ANUNCIANTE: {(string.IsNullOrWhiteSpace(client) ? "TODOS LOS CLIENTES" : client.ToUpper())}");
            sb.AppendLine();
            sb.AppendLine("POR MEDIO DEL PRESENTE DOCUMENTO SE CERTIFICA QUE LA ESTACIÓN HA TRANSMITIDO");
            sb.AppendLine("LAS SIGUIENTES CUÑAS PUBLICITARIAS DENTRO DE SU PROGRAMACIÓN AL AIRE:");
            sb.AppendLine("--------------------------------------------------------------------------");
            sb.AppendLine($"TOTAL IMPACTOS COMERCIALES EMITIDOS: {records.Count:N0} pases");
            // Played durations are summed in milliseconds and then shown as seconds and minutes.
            // For example, 90,000 ms gives 90.0 seconds and 1.5 minutes.
            double totalSec = records.Sum(r => r.DurationMsPlayed) / 1000.0;
            sb.AppendLine($"TIEMPO TOTAL DE AIRE TRANSMITIDO:    {totalSec:F1} segundos ({totalSec / 60.0:F1} minutos)");
            
            int completedCount = records.Count(r => r.Status == "Completed");
            sb.AppendLine($"TASA DE CUMPLIMIENTO EFECTIVO:       {((records.Count > 0) ? (completedCount * 100.0 / records.Count) : 100.0):F1}%");
            sb.AppendLine("--------------------------------------------------------------------------");
            sb.AppendLine();
            sb.AppendLine("DETALLE CRONOLÓGICO DE LAS PRIMERAS PASADAS:");

            // The first 15 records are listed in the order the database returns them. The line
            // below accounts for any remainder.
            foreach (var r in records.Take(15))
            {
                sb.AppendLine($" • {r.PlayedDate} {r.PlayedTime} | {r.ClientName} - {r.CampaignTitle} ({r.DurationMsPlayed / 1000.0:F1}s) [{r.Status}]");
            }

            if (records.Count > 15)
            {
                sb.AppendLine($" ... y {records.Count - 15} emisiones adicionales verificadas en el registro digital.");
            }

            sb.AppendLine();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("Documento generado automáticamente con validez probatoria de fiscalización.");

            // A seconds-precision timestamp in the file name keeps separate certificates apart,
            // unless two are generated within the same second.
            string tempCertPath = Path.Combine(Path.GetTempPath(), $"Certificado_Emision_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            try
            {
                await File.WriteAllTextAsync(tempCertPath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error guardando el certificado: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // Shell execution opens the .txt file in the associated application. If that
                // fails, the same text is shown in a message box, so the certificate is still
                // visible.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = tempCertPath, UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(this, sb.ToString(), "Certificado de Emisión Comercial", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
