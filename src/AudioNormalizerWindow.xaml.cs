/*
 * Window that finds audio tracks (from the library database or a chosen folder), measures each
 * one's loudness through the normalizer service, and then applies a gain to every listed track,
 * either by rewriting the files with FFmpeg or by storing a virtual gain in the database. The flow
 * is analyze first, then apply: analysis fills the shared `_items` list that the grid shows, and
 * the apply step walks that same list. Both long steps are gated by the PRO license. They are kept
 * from overlapping by `_isBusy`, and each can be stopped through the current `_cts`. Audio
 * previews are tracked through `_currentPreviewItem` so that only one row shows the stop icon at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using alreTia.Services;

namespace alreTia
{
    public partial class AudioNormalizerWindow : Window
    {
        /// <summary>
        /// Shared service instances: the normalizer does analysis, preview and gain application,
        /// the database supplies the library catalog, and the license decides whether analyze and
        /// apply may run.
        /// </summary>
        private readonly AudioNormalizerService _normalizer = AudioNormalizerService.Instance;
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly LicenseService _license = LicenseService.Instance;

        /// <summary>
        /// Bound to the grid in the constructor, so adding or clearing items here updates the UI
        /// directly; it is only changed on the UI thread.
        /// </summary>
        private readonly ObservableCollection<NormalizerTrackItem> _items = new();
        /// <summary>
        /// Replaced at the start of each analyze or apply run; Cancel and window closing cancel
        /// whichever run is current.
        /// </summary>
        private CancellationTokenSource? _cts;
        private NormalizerTrackItem? _currentPreviewItem = null;
        private bool _isBusy = false;

        /// <summary>
        /// Extension filter for folder scans; the case-insensitive comparer makes ".MP3" match as
        /// well as ".mp3".
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".m4a", ".ogg", ".wma", ".flac"
        };

        public AudioNormalizerWindow()
        {
            InitializeComponent();
            DgTracks.ItemsSource = _items;
            // Closing stops any preview and cancels a running operation, so the work does not keep
            // going after the window is gone.
            this.Closing += OnWindowClosing;
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Ensure preview stops and any running operation is cancelled
            try
            {
                _normalizer.StopPreview();
                if (_cts != null && !_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }
            }
            catch { }
        }

        private void OnScanSourceChanged(object? sender, RoutedEventArgs e)
        {
            // Guards against the handler running before the panel field is assigned while the XAML
            // is still loading.
            if (PanelFolderSelector == null) return;
            PanelFolderSelector.IsEnabled = RbScanFolder.IsChecked == true;
        }

        private void OnBrowseFolderClick(object? sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Seleccionar carpeta con pistas de audio para nivelar volumen"
            };

            // The dialog opens at the current path only if that path still exists; otherwise it
            // uses its default location.
            if (!string.IsNullOrWhiteSpace(TxtFolderPath.Text) && Directory.Exists(TxtFolderPath.Text))
            {
                dialog.InitialDirectory = TxtFolderPath.Text;
            }

            if (dialog.ShowDialog() == true)
            {
                TxtFolderPath.Text = dialog.FolderName;
            }
        }

        private void OnModeChanged(object? sender, RoutedEventArgs e)
        {
            // A backup only makes sense when files are rewritten, so the checkbox is enabled only
            // in physical mode.
            if (ChkCreateBackup == null) return;
            ChkCreateBackup.IsEnabled = RbModePhysical.IsChecked == true;
        }

        private double GetSelectedTargetLoudness()
        {
            // The target level comes from the selected item's string Tag. It is parsed with the
            // invariant culture so that a value like "-14.0" reads the same under any locale.
            if (CmbTargetLoudness.SelectedItem is ComboBoxItem selected && selected.Tag is string tagValue)
            {
                if (double.TryParse(tagValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double loudness))
                {
                    return loudness;
                }
            }
            // Used when nothing is selected or the Tag is missing or cannot be parsed.
            return -14.0;
        }

        private void OnTargetLoudnessChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Recalculation is skipped while a run is active, so items are not changed under the
            // analyze or apply loop.
            if (_items.Count == 0 || _isBusy) return;
            double targetLoudness = GetSelectedTargetLoudness();
            foreach (var item in _items)
            {
                // Tracks with an RMS of -85 dB or lower keep their current target and gain.
                if (item.CurrentRmsDb > -85)
                {
                    // The gain is target minus RMS, lowered if needed so the peak ends at -0.5 dB,
                    // then clamped to ±12 dB. For example, a target of -14 with RMS -20 and peak
                    // -3 gives 6, but -3+6 = 3 is above -0.5, so the gain becomes -0.5-(-3) = 2.5,
                    // which stays within the clamp.
                    double suggestedGain = targetLoudness - item.CurrentRmsDb;
                    if (item.CurrentPeakDb + suggestedGain > -0.5) suggestedGain = -0.5 - item.CurrentPeakDb;
                    suggestedGain = Math.Clamp(suggestedGain, -12.0, 12.0);
                    item.TargetLoudnessDb = targetLoudness;
                    item.SuggestedGainDb = Math.Round(suggestedGain, 1);
                }
            }
        }

        private async void OnAnalyzeClick(object? sender, RoutedEventArgs e)
        {
            // Asegurar que solo usuarios con licencia almeRen Studio PRO puedan analizar
            if (!_license.IsPro)
            {
                var proModal = new AudioNormalizerProModal { Owner = this };
                proModal.ShowDialog();
                return;
            }

            // The busy check comes after the license gate, so non-PRO users always see the modal.
            if (_isBusy) return;

            bool isLibrary = RbScanLibrary.IsChecked == true;
            string folderPath = TxtFolderPath.Text.Trim();

            if (!isLibrary)
            {
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                {
                    MessageBox.Show(this, "Por favor seleccione una carpeta válida en su equipo para analizar.",
                        "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Stops any preview and empties the list and counters before a new run, because
            // results from the previous analysis are replaced rather than merged.
            StopCurrentPreview();
            _items.Clear();
            UpdateMetricsSummary(0, 0, 0);

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            SetBusyState(true, "Recopilando archivos de audio...");

            try
            {
                double targetLoudness = GetSelectedTargetLoudness();
                List<(string Path, long DbId)> candidateFiles = new();

                if (isLibrary)
                {
                    TxtStatus.Text = "Consultando catálogo de canciones en la base de datos...";
                    // Library entries keep their database id. Entries whose file no longer exists
                    // on disk are skipped before analysis.
                    var dbTracks = await _db.GetAllTracksAsync("", "", "", 100000);
                    foreach (var track in dbTracks)
                    {
                        if (File.Exists(track.FilePath))
                        {
                            candidateFiles.Add((track.FilePath, track.Id));
                        }
                    }
                }
                else
                {
                    TxtStatus.Text = "Buscando archivos de audio en la carpeta...";
                    bool includeSubs = ChkIncludeSubfolders.IsChecked == true;
                    // IgnoreInaccessible skips folders that cannot be read instead of throwing.
                    // AttributesToSkip = 0 overrides the default, which would skip hidden and
                    // system files, so those are scanned too.
                    var searchOpt = new EnumerationOptions { RecurseSubdirectories = includeSubs, IgnoreInaccessible = true, AttributesToSkip = 0 };

                    // Folder enumeration runs off the UI thread, since a recursive search can take a
                    // long time. The list is only read after the await, so it is not touched
                    // concurrently.
                    await Task.Run(() =>
                    {
                        var files = Directory.EnumerateFiles(folderPath, "*.*", searchOpt)
                                             .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
                                             .ToList();
                        foreach (var f in files)
                        {
                            // Folder files have no database id, so 0 is passed in its place.
                            candidateFiles.Add((f, 0L));
                        }
                    }, ct);
                }

                int total = candidateFiles.Count;
                // An empty result ends the run early. The finally block still runs and restores
                // the controls with the same status text.
                if (total == 0)
                {
                    MessageBox.Show(this, "No se encontraron pistas de audio compatibles para analizar.",
                        "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Information);
                    SetBusyState(false, "No se encontraron archivos.");
                    return;
                }

                TxtStatus.Text = $"Analizando volumen de {total} canciones...";
                PbProgress.Maximum = total;
                PbProgress.Value = 0;

                int analyzedCount = 0;
                for (int i = 0; i < total; i++)
                {
                    // Cancellation is checked between tracks. The token is also passed into each
                    // analysis, and if that throws OperationCanceledException it lands in the
                    // catch below.
                    if (ct.IsCancellationRequested) break;

                    var candidate = candidateFiles[i];
                    var item = await _normalizer.AnalyzeTrackAsync(candidate.Path, targetLoudness, candidate.DbId, ct);

                    // A null result means the track produced no item. It is left out of the list,
                    // but progress still advances.
                    if (item != null)
                    {
                        analyzedCount++;
                        _items.Add(item);
                    }

                    PbProgress.Value = i + 1;
                    // Integer truncation of the ratio, e.g. track 3 of 7 gives 3/7×100 = 42.86,
                    // shown as 42%.
                    int percent = (int)(((double)(i + 1) / total) * 100);
                    TxtProgressPercent.Text = $"{percent}%";
                    TxtStatus.Text = $"Analizando ({i + 1}/{total}): {Path.GetFileName(candidate.Path)}";

                    // The summary is refreshed on indexes 0, 5, 10… and on the last track, not
                    // after every file.
                    if (i % 5 == 0 || i == total - 1)
                    {
                        UpdateMetricsSummary(_items.Count, analyzedCount, 0);
                    }
                }

                if (ct.IsCancellationRequested)
                {
                    TxtStatus.Text = "Análisis cancelado por el usuario.";
                }
                else
                {
                    TxtStatus.Text = $"Análisis completado: {_items.Count} pistas listas para nivelar.";
                    // The finally block's SetBusyState recomputes this from the item count as
                    // well.
                    BtnApply.IsEnabled = _items.Count > 0;
                }
            }
            catch (OperationCanceledException)
            {
                TxtStatus.Text = "Operación cancelada.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error durante el análisis de audio: " + ex.Message,
                    "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatus.Text = "Error en el análisis.";
            }
            finally
            {
                // Passing the current status text back keeps the final message (completed,
                // cancelled or error) visible after the controls are re-enabled.
                SetBusyState(false, TxtStatus.Text);
            }
        }

        private async void OnApplyLevelingClick(object? sender, RoutedEventArgs e)
        {
            // Asegurar que solo usuarios con licencia almeRen Studio PRO puedan aplicar la nivelación
            if (!_license.IsPro)
            {
                var proModal = new AudioNormalizerProModal { Owner = this };
                proModal.ShowDialog();
                return;
            }

            if (_isBusy) return;
            // With no analyzed items there is nothing to apply, so the click does nothing.
            if (_items.Count == 0) return;

            bool isPhysical = RbModePhysical.IsChecked == true;
            bool createBackup = ChkCreateBackup.IsChecked == true;

            if (isPhysical)
            {
                // Physical mode needs the FFmpeg executable on disk; the check runs before
                // anything is changed.
                string ffmpegPath = _normalizer.GetFfmpegPath();
                if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
                {
                    MessageBox.Show(this, "No se encontró el motor de procesamiento FFmpeg en el sistema.\n" +
                        "Verifique que ffmpeg.exe se encuentre en la carpeta de instalación de almeRen Studio.",
                        "Motor FFmpeg no disponible", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var confirm = MessageBox.Show(this,
                    $"Está a punto de modificar físicamente {_items.Count} archivos en el disco duro.\n\n" +
                    $"• Estándar objetivo: {GetSelectedTargetLoudness():F1} LUFS / dBFS\n" +
                    $"• Limitador True Peak: -0.5 dBFS (Anti-clipping)\n" +
                    $"• Copia de seguridad (.bak): {(createBackup ? "ACTIVADA" : "DESACTIVADA")}\n\n" +
                    "¿Desea continuar con el proceso?",
                    "Confirmar Nivelación Física en Disco",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                // Anything other than Yes, including closing the box, leaves the files untouched.
                if (confirm != MessageBoxResult.Yes) return;
            }

            StopCurrentPreview();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            SetBusyState(true, isPhysical ? "Nivelando archivos en disco duro con FFmpeg..." : "Guardando ganancias virtuales en base de datos...");

            // The count is taken once. The list cannot change during the loop, because analysis is
            // blocked while busy.
            int total = _items.Count;
            PbProgress.Maximum = total;
            PbProgress.Value = 0;

            int processedCount = 0;
            int errorCount = 0;

            try
            {
                for (int i = 0; i < total; i++)
                {
                    if (ct.IsCancellationRequested) break;

                    var item = _items[i];
                    item.Status = "Procesando...";

                    bool success;
                    if (isPhysical)
                    {
                        // Only the physical path receives the token. In virtual mode, cancellation
                        // takes effect only between tracks.
                        success = await _normalizer.ApplyPhysicalGainOnDiskAsync(item, createBackup, ct);
                    }
                    else
                    {
                        success = await _normalizer.ApplyVirtualGainAsync(item);
                    }

                    // A false result counts as an error, but the loop goes on with the next track.
                    if (success) processedCount++;
                    else errorCount++;

                    PbProgress.Value = i + 1;
                    int percent = (int)(((double)(i + 1) / total) * 100);
                    TxtProgressPercent.Text = $"{percent}%";
                    TxtStatus.Text = $"Nivelando ({i + 1}/{total}): {item.Title}";

                    if (i % 5 == 0 || i == total - 1)
                    {
                        // Every listed track counts as analyzed here; only the third figure grows
                        // as tracks succeed.
                        UpdateMetricsSummary(total, total, processedCount);
                    }
                }

                if (ct.IsCancellationRequested)
                {
                    TxtStatus.Text = "Proceso cancelado por el usuario.";
                }
                else
                {
                    TxtStatus.Text = $"Nivelación finalizada: {processedCount} pistas ajustadas correctamente. ({errorCount} errores)";
                    // The summary box appears only for a run that was not cancelled; the errors
                    // line is added only when errorCount is above zero.
                    MessageBox.Show(this,
                        $"Proceso completado con éxito.\n\n" +
                        $"• Pistas niveladas: {processedCount}\n" +
                        $"• Modo aplicado: {(isPhysical ? "Físico en Disco Duro" : "Virtual (Base de Datos almeRen)")}\n" +
                        (errorCount > 0 ? $"• Errores encontrados: {errorCount}\n" : "") +
                        "\nTodas las canciones ahora sonarán con volumen homogéneo durante la emisión.",
                        "Nivelador de Volumen almeRen Studio PRO", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException)
            {
                TxtStatus.Text = "Operación cancelada.";
            }
            catch (Exception ex)
            {
                // The status text is left as the last progress line, and the finally block keeps
                // it.
                MessageBox.Show(this, "Error durante la nivelación de pistas: " + ex.Message,
                    "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusyState(false, TxtStatus.Text);
            }
        }

        private void OnPlayPreviewClick(object? sender, RoutedEventArgs e)
        {
            // The row's item comes from the button's DataContext, so a single handler serves every
            // row in the grid.
            if (sender is Button btn && btn.DataContext is NormalizerTrackItem item)
            {
                // A second click on the row that is already playing acts as a stop toggle.
                if (_currentPreviewItem == item && _normalizer.IsPreviewPlaying())
                {
                    StopCurrentPreview();
                    return;
                }

                // The previous preview is stopped first, which resets its icon, so only one row
                // shows the stop symbol.
                StopCurrentPreview();
                _currentPreviewItem = item;
                _currentPreviewItem.PlayButtonIcon = "⏹";

                // The preview plays with the suggested gain, so the user hears the adjusted level
                // before applying it.
                _normalizer.PlayPreview(item.FilePath, item.SuggestedGainDb);
            }
        }

        private void StopCurrentPreview()
        {
            // The row's icon is reset and the reference cleared, and then the service preview is
            // stopped even when no row was tracked.
            if (_currentPreviewItem != null)
            {
                _currentPreviewItem.PlayButtonIcon = "▶️";
                _currentPreviewItem = null;
            }
            _normalizer.StopPreview();
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Only requests cancellation; the running loop notices it and writes the final
                // status. Any exception from Cancel is ignored.
                _cts?.Cancel();
                // Disabled so the request is not sent twice; SetBusyState turns it back on for the
                // next run.
                BtnCancel.IsEnabled = false;
                TxtStatus.Text = "Deteniendo operación en curso...";
            }
            catch { }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Central switch for the controls during a run. Apply is enabled only when idle and at
        /// least one item is listed.
        /// </summary>
        private void SetBusyState(bool isBusy, string statusText)
        {
            _isBusy = isBusy;
            BtnAnalyze.IsEnabled = !isBusy;
            BtnApply.IsEnabled = !isBusy && _items.Count > 0;
            BtnCancel.IsEnabled = isBusy;
            RbScanLibrary.IsEnabled = !isBusy;
            RbScanFolder.IsEnabled = !isBusy;

            TxtStatus.Text = statusText;
        }

        private void UpdateMetricsSummary(int total, int analyzed, int normalized)
        {
            // Shows the three counters in one line: tracks listed, analyzed and leveled.
            TxtMetricsSummary.Text = $"{total} pistas listadas | {analyzed} analizadas | {normalized} niveladas";
        }
    }
}
