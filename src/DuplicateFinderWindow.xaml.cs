/*
 * Lets the user find duplicate tracks, either in the library database or in a chosen folder, then
 * preview them, mark copies and delete the marked ones through a shared detector service. Scan
 * results go into one flat observable collection, which the grid shows through its default
 * collection view grouped by GroupTitle. Every change to the marks is followed by a view refresh
 * and UpdateSummaryBadge, which recounts the items and decides whether deletion is allowed. A
 * running scan owns the CancellationTokenSource in _scanCts until its finally block. Preview state
 * is tracked in _currentlyPlayingItem, and StopAuditionPlayback clears it before a new preview, a
 * scan, deleting that item, or closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using alreTia.Services;

namespace alreTia
{
    public partial class DuplicateFinderWindow : Window
    {
        /// <summary>
        /// Both services are taken once from their Instance members when the window is created, so
        /// this window does not create or dispose them.
        /// </summary>
        private readonly DuplicateDetectorService _detector = DuplicateDetectorService.Instance;
        private readonly BassAudioEngine _audioEngine = BassAudioEngine.Instance;

        /// <summary>
        /// Flat list of every duplicate copy; grouping exists only in the view, and the selection
        /// logic groups by GroupKey rather than by the displayed GroupTitle.
        /// </summary>
        private readonly ObservableCollection<DuplicateTrackItem> _duplicateItems = new ObservableCollection<DuplicateTrackItem>();
        private ICollectionView _groupedView;
        /// <summary>
        /// Non-null only while a scan is awaited; the scan's finally block disposes it and sets it
        /// to null, so a later cancel or close does nothing through the null-conditional call.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// The single item whose IsPlaying flag is set, or null when no preview is running.
        /// </summary>
        private DuplicateTrackItem _currentlyPlayingItem;

        public DuplicateFinderWindow()
        {
            InitializeComponent();
            // Must run after InitializeComponent because it assigns DgDuplicates.ItemsSource.
            SetupCollectionView();
        }

        private void SetupCollectionView()
        {
            // The default view is the one WPF uses for this collection, so the grouping set here
            // applies to the grid bound to it.
            _groupedView = CollectionViewSource.GetDefaultView(_duplicateItems);
            if (_groupedView != null)
            {
                // Agrupar las canciones repetidas por GroupTitle
                _groupedView.GroupDescriptions.Clear();
                _groupedView.GroupDescriptions.Add(new PropertyGroupDescription("GroupTitle"));
                DgDuplicates.ItemsSource = _groupedView;
            }
        }

        private void OnScanSourceChanged(object sender, RoutedEventArgs e)
        {
            // Radio button events can fire while InitializeComponent is still building the tree,
            // before PanelFolderSelector is assigned, so a null panel is skipped.
            if (PanelFolderSelector == null) return;
            // IsChecked is a nullable bool, so only an explicit true enables the folder controls.
            PanelFolderSelector.IsEnabled = RbScanFolder.IsChecked == true;
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Seleccionar carpeta de música para buscar duplicados"
            };

            // Reopens the dialog at the typed path only if that folder still exists; otherwise the
            // dialog uses its default location.
            if (!string.IsNullOrWhiteSpace(TxtFolderPath.Text) && Directory.Exists(TxtFolderPath.Text))
            {
                dialog.InitialDirectory = TxtFolderPath.Text;
            }

            // ShowDialog returns bool?, so a cancelled dialog leaves the text box unchanged.
            if (dialog.ShowDialog() == true)
            {
                TxtFolderPath.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Async void handler: it validates input, resets the UI, awaits one of the two detector
        /// scans, then loads the results; every exception is caught inside, so none reaches the
        /// dispatcher.
        /// </summary>
        private async void OnStartScanClick(object sender, RoutedEventArgs e)
        {
            bool scanLibrary = RbScanLibrary.IsChecked == true;
            string folderPath = TxtFolderPath.Text.Trim();

            // The folder path is checked only for a folder scan; a library scan ignores the text
            // box.
            if (!scanLibrary && (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)))
            {
                MessageBox.Show(this, "Por favor seleccione una carpeta válida en su equipo para escanear.", "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool matchArtist = ChkMatchArtistTitle.IsChecked == true;
            bool matchFileName = ChkMatchFileNameDuration.IsChecked == true;
            bool matchFileSize = ChkMatchFileSize.IsChecked == true;

            // At least one criterion must be on; the three flags go to the detector unchanged.
            if (!matchArtist && !matchFileName && !matchFileSize)
            {
                MessageBox.Show(this, "Debe seleccionar al menos un criterio de detección de duplicados.", "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Detener audición en curso
            StopAuditionPlayback();

            // Limpiar la lista visual
            _duplicateItems.Clear();

            // Preparar UI de escaneo
            _scanCts = new CancellationTokenSource();
            // Disabling Start prevents a second scan from replacing _scanCts while the first is
            // still awaited.
            BtnStartScan.IsEnabled = false;
            BtnCancelScan.IsEnabled = true;
            BtnDeleteSelected.IsEnabled = false;
            PbProgress.IsIndeterminate = false;
            PbProgress.Value = 0;
            TxtStatus.Text = "Iniciando análisis de pistas duplicadas...";
            TxtDuplicatesSummaryBadge.Text = "Escaneando...";

            // Progress<T> created on the UI thread posts its callback back to that thread, so it
            // can set controls directly; for example, TotalFiles 250 with ProcessedFiles 100 shows
            // the bar at 40%, while TotalFiles 0 switches it to indeterminate.
            var progress = new Progress<DuplicateScanProgress>(p =>
            {
                if (p.TotalFiles > 0)
                {
                    PbProgress.IsIndeterminate = false;
                    PbProgress.Maximum = p.TotalFiles;
                    PbProgress.Value = p.ProcessedFiles;
                }
                else
                {
                    PbProgress.IsIndeterminate = true;
                }

                // An empty status text keeps the previous message instead of blanking it.
                if (!string.IsNullOrEmpty(p.StatusText))
                {
                    TxtStatus.Text = p.StatusText;
                }
            });

            try
            {
                List<DuplicateTrackItem> results;

                if (scanLibrary)
                {
                    // Cancellation through the token surfaces as OperationCanceledException and is
                    // handled by the catch below.
                    results = await _detector.ScanDatabaseForDuplicatesAsync(matchArtist, matchFileName, matchFileSize, progress, _scanCts.Token);
                }
                else
                {
                    bool subfolders = ChkIncludeSubfolders.IsChecked == true;
                    results = await _detector.ScanFolderForDuplicatesAsync(folderPath, subfolders, matchArtist, matchFileName, matchFileSize, progress, _scanCts.Token);
                }

                // Cargar resultados en la lista
                foreach (var item in results)
                {
                    _duplicateItems.Add(item);
                }

                // Refresh regroups the view after the bulk add.
                _groupedView?.Refresh();
                UpdateSummaryBadge();

                // The finished bar is forced to 100 of 100 so that it shows as full whatever file
                // total was reported.
                PbProgress.IsIndeterminate = false;
                PbProgress.Value = 100;
                PbProgress.Maximum = 100;
                // Counts distinct GroupKey values; for example, 7 returned files under 3 keys
                // report 7 copies spread over 3 songs.
                int groupsCount = results.Select(x => x.GroupKey).Distinct().Count();
                TxtStatus.Text = results.Count > 0 
                    ? $"Análisis finalizado: Se detectaron {results.Count} archivos repetidos repartidos en {groupsCount} canciones."
                    : "Análisis finalizado: No se encontraron canciones repetidas con los criterios seleccionados.";

                // The extra dialog appears only when nothing was found; found results are reported
                // in the status line alone.
                if (results.Count == 0)
                {
                    MessageBox.Show(this, "¡Excelente noticia! No se detectaron canciones repetidas con los criterios aplicados.", "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException)
            {
                // Items are added only after the await returns, so a cancelled scan leaves the
                // list empty.
                TxtStatus.Text = "Búsqueda cancelada por el usuario.";
                PbProgress.IsIndeterminate = false;
                PbProgress.Value = 0;
            }
            catch (Exception ex)
            {
                // Any other failure is shown both in the status line and in a dialog, and the list
                // stays empty.
                TxtStatus.Text = "Error durante el escaneo: " + ex.Message;
                MessageBox.Show(this, "Ocurrió un error al analizar las pistas:\n\n" + ex.Message, "Error de Escaneo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, cancel and error alike; Delete is enabled only if some returned
                // item already carries a deletion mark.
                BtnStartScan.IsEnabled = true;
                BtnCancelScan.IsEnabled = false;
                BtnDeleteSelected.IsEnabled = _duplicateItems.Any(x => x.IsSelectedForDeletion);
                // Disposing and then clearing the field makes the later cancel and close paths
                // skip it.
                _scanCts?.Dispose();
                _scanCts = null;
            }
        }

        private void OnCancelScanClick(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the UI is restored by the scan handler's finally block
            // once the awaited task ends.
            _scanCts?.Cancel();
            BtnCancelScan.IsEnabled = false;
            TxtStatus.Text = "Cancelando escaneo...";
        }

        private void UpdateSummaryBadge()
        {
            // Recomputes everything from the items' current flags; for example, two marked files
            // of 3,145,728 and 5,242,880 bytes give 8,388,608 bytes, which shows as 8.0 MB.
            int totalDuplicates = _duplicateItems.Count;
            int selectedCount = _duplicateItems.Count(x => x.IsSelectedForDeletion);
            double selectedMb = _duplicateItems.Where(x => x.IsSelectedForDeletion).Sum(x => x.FileSizeBytes) / (1024.0 * 1024.0);
            int uniqueGroups = _duplicateItems.Select(x => x.GroupKey).Distinct().Count();

            // An empty list always disables Delete; otherwise Delete needs at least one marked
            // item.
            if (totalDuplicates == 0)
            {
                TxtDuplicatesSummaryBadge.Text = "0 canciones duplicadas encontradas";
                BtnDeleteSelected.IsEnabled = false;
            }
            else
            {
                TxtDuplicatesSummaryBadge.Text = $"{totalDuplicates} duplicados ({uniqueGroups} canciones) | {selectedCount} marcados ({selectedMb:F1} MB a liberar)";
                BtnDeleteSelected.IsEnabled = selectedCount > 0;
            }
        }

        private void OnItemSelectionChanged(object sender, RoutedEventArgs e)
        {
            // The selection checkboxes route here, so the badge and the Delete button follow every
            // single mark.
            UpdateSummaryBadge();
        }

        /// <summary>
        /// For each GroupKey, keeps the copy with the highest bitrate, breaking ties by the larger
        /// file, and marks the rest; for example, 320 kbps at 8 MB, 320 kbps at 10 MB and 192 kbps
        /// keep the 10 MB file.
        /// </summary>
        private void OnAutoSelectDuplicatesClick(object sender, RoutedEventArgs e)
        {
            if (_duplicateItems.Count == 0) return;

            // Agrupar los duplicados y ordenarlos por calidad y tamaño de archivo
            var grouped = _duplicateItems.GroupBy(x => x.GroupKey);

            foreach (var group in grouped)
            {
                // OrderByDescending is a stable sort, so copies equal on both keys keep their
                // collection order and the earliest one wins.
                var sorted = group.OrderByDescending(x => x.Bitrate)
                                  .ThenByDescending(x => x.FileSizeBytes)
                                  .ToList();

                for (int i = 0; i < sorted.Count; i++)
                {
                    if (i == 0)
                    {
                        // La más alta calidad / mejor técnica se queda
                        sorted[i].IsBestQuality = true;
                        sorted[i].IsSelectedForDeletion = false;
                    }
                    else
                    {
                        // Las inferiores se seleccionan para borrar
                        sorted[i].IsBestQuality = false;
                        sorted[i].IsSelectedForDeletion = true;
                    }
                }
            }

            // Refresh rebuilds the grouped view so the grid re-reads the changed flags.
            _groupedView?.Refresh();
            UpdateSummaryBadge();
        }

        /// <summary>
        /// Keeps the first copy of each group in collection order, as the detector returned them,
        /// with no quality ranking, and leaves IsBestQuality untouched.
        /// </summary>
        private void OnSelectAllCopiesClick(object sender, RoutedEventArgs e)
        {
            if (_duplicateItems.Count == 0) return;

            var grouped = _duplicateItems.GroupBy(x => x.GroupKey);
            foreach (var group in grouped)
            {
                var itemsInGroup = group.ToList();
                for (int i = 0; i < itemsInGroup.Count; i++)
                {
                    itemsInGroup[i].IsSelectedForDeletion = i > 0; // Seleccionar todas excepto la primera
                }
            }

            _groupedView?.Refresh();
            UpdateSummaryBadge();
        }

        private void OnDeselectAllClick(object sender, RoutedEventArgs e)
        {
            // Clears only the deletion marks; best-quality flags stay as they were.
            foreach (var item in _duplicateItems)
            {
                item.IsSelectedForDeletion = false;
            }
            _groupedView?.Refresh();
            UpdateSummaryBadge();
        }

        private void OnPlayPreviewClick(object sender, RoutedEventArgs e)
        {
            // The play button sits in a row template, so its DataContext is that row's item; any
            // other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not DuplicateTrackItem item) return;
            TogglePlayTrack(item);
        }

        private void OnItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts on the grid's SelectedItem, so a double-click while nothing is selected does
            // nothing.
            if (DgDuplicates.SelectedItem is DuplicateTrackItem item)
            {
                TogglePlayTrack(item);
            }
        }

        /// <summary>
        /// Clicking the playing item stops it; any other item first stops the current preview, so
        /// at most one item is marked as playing.
        /// </summary>
        private void TogglePlayTrack(DuplicateTrackItem item)
        {
            if (item.IsPlaying)
            {
                StopAuditionPlayback();
                return;
            }

            // Detener cualquier pista previa
            StopAuditionPlayback();

            // The existence check comes after the stop, so clicking a missing file still ends the
            // current preview.
            if (!File.Exists(item.FilePath))
            {
                MessageBox.Show(this, "El archivo no existe en el disco:\n" + item.FilePath, "Archivo no encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Iniciar reproducción completa sin límites de tiempo
                _audioEngine.PlayAudition(item.FilePath, 0.0, 0.0);
                
                // The flag and the field are set only after PlayAudition returns without throwing;
                // on an error neither is set.
                item.IsPlaying = true;
                _currentlyPlayingItem = item;

                TxtNowPlaying.Text = $"▶️ Escuchando: {item.Artist} - {item.Title} ({item.FormattedDuration}) [{item.FormattedBitrate}] | {item.FileName}";
            }
            catch (Exception ex)
            {
                TxtNowPlaying.Text = "Error al reproducir: " + ex.Message;
            }
        }

        private void OnStopPlaybackClick(object sender, RoutedEventArgs e)
        {
            StopAuditionPlayback();
        }

        private void StopAuditionPlayback()
        {
            // The engine is stopped only if it reports an audition, but the item flag is cleared
            // independently, so a track that already ended is still reset.
            if (_audioEngine.IsAuditioning)
            {
                _audioEngine.StopAudition();
            }

            if (_currentlyPlayingItem != null)
            {
                _currentlyPlayingItem.IsPlaying = false;
                _currentlyPlayingItem = null;
            }

            if (TxtNowPlaying != null)
            {
                TxtNowPlaying.Text = "Preescucha inactiva. Haga clic en '▶️' en cualquier canción para escucharla antes de decidir.";
            }
        }

        private void OnOpenFolderClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not DuplicateTrackItem item) return;
            OpenInExplorer(item.FilePath);
        }

        private void OnContextMenuPlayClick(object sender, RoutedEventArgs e)
        {
            if (DgDuplicates.SelectedItem is DuplicateTrackItem item)
            {
                TogglePlayTrack(item);
            }
        }

        private void OnContextMenuOpenFolderClick(object sender, RoutedEventArgs e)
        {
            if (DgDuplicates.SelectedItem is DuplicateTrackItem item)
            {
                OpenInExplorer(item.FilePath);
            }
        }

        private void OnContextMenuKeepVersionClick(object sender, RoutedEventArgs e)
        {
            // Makes the selected copy the only kept one in its GroupKey and marks every other copy
            // there; other groups are untouched.
            if (DgDuplicates.SelectedItem is not DuplicateTrackItem selectedItem) return;

            // Desmarcar esta como borrable, marcarla como la mejor calidad y marcar las demás del grupo para borrar
            selectedItem.IsSelectedForDeletion = false;
            selectedItem.IsBestQuality = true;

            // ReferenceEquals excludes exactly the selected instance, even if another item would
            // compare equal to it.
            var othersInGroup = _duplicateItems.Where(x => x.GroupKey == selectedItem.GroupKey && !ReferenceEquals(x, selectedItem));
            foreach (var other in othersInGroup)
            {
                other.IsBestQuality = false;
                other.IsSelectedForDeletion = true;
            }

            _groupedView?.Refresh();
            UpdateSummaryBadge();
        }

        private void OnContextMenuMarkDeleteClick(object sender, RoutedEventArgs e)
        {
            // Marks only this copy without adjusting the rest of its group, so a group can end up
            // with every copy marked.
            if (DgDuplicates.SelectedItem is DuplicateTrackItem selectedItem)
            {
                selectedItem.IsSelectedForDeletion = true;
                selectedItem.IsBestQuality = false;
                _groupedView?.Refresh();
                UpdateSummaryBadge();
            }
        }

        /// <summary>
        /// Opens Explorer with the file highlighted, quoting the path so spaces survive; a missing
        /// file falls back to its folder, and if that is missing too nothing happens. Launch errors
        /// are swallowed.
        /// </summary>
        private static void OpenInExplorer(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;

            try
            {
                if (File.Exists(filePath))
                {
                    Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                }
                else
                {
                    string? dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        Process.Start("explorer.exe", $"\"{dir}\"");
                    }
                }
            }
            catch
            {
                // Silenciar errores del explorador
            }
        }

        /// <summary>
        /// Confirms, stops the preview if its file is affected, awaits the detector's deletion with
        /// status updates, then prunes the list so that only real duplicate groups remain.
        /// </summary>
        private async void OnDeleteSelectedClick(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot, so the removals below do not change the set being deleted.
            var itemsToDelete = _duplicateItems.Where(x => x.IsSelectedForDeletion).ToList();
            if (itemsToDelete.Count == 0)
            {
                MessageBox.Show(this, "No ha seleccionado ninguna canción para borrar.\n\nMarque las casillas en la columna 'Borrar' de las copias que desee eliminar.", "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            double totalMbSelected = itemsToDelete.Sum(x => x.FileSizeBytes) / (1024.0 * 1024.0);
            var confirm = MessageBox.Show(this, 
                $"¿Está seguro de que desea eliminar permanentemente {itemsToDelete.Count} canciones duplicadas de su disco duro y de la fonoteca de almeRen?\n\n" +
                $"💾 Espacio que se liberará en su disco: {totalMbSelected:F2} MB\n\n" +
                $"⚠️ ADVERTENCIA: Los archivos seleccionados serán borrados físicamente del equipo y esta acción NO se puede deshacer.",
                "Confirmar Eliminación Permanente",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            // Asegurarse de detener cualquier pista prevista si es una de las que se van a borrar
            if (_currentlyPlayingItem != null && itemsToDelete.Contains(_currentlyPlayingItem))
            {
                // Stops the preview only when its item is among those being deleted; other
                // previews keep playing.
                StopAuditionPlayback();
            }

            BtnDeleteSelected.IsEnabled = false;
            // Start and Delete stay disabled while the deletion is awaited and are re-enabled
            // after the list is pruned.
            BtnStartScan.IsEnabled = false;
            TxtStatus.Text = $"Eliminando {itemsToDelete.Count} canciones duplicadas del almacenamiento...";

            var progress = new Progress<string>(msg => TxtStatus.Text = msg);

            var (deletedCount, deletedBytes, errors) = await _detector.DeleteSelectedTracksAsync(itemsToDelete, progress);

            // Quitar de la lista visual las canciones seleccionadas para borrar
            foreach (var deletedItem in itemsToDelete)
            {
                // Every marked item is removed, including any the detector reported among its
                // errors.
                _duplicateItems.Remove(deletedItem);
            }

            // Si algún grupo se quedó con un solo elemento, se elimina de la vista de duplicados
            // porque ya no representa un duplicado real
            foreach (var soloGroupItem in _duplicateItems.GroupBy(x => x.GroupKey)
                                                         .Where(g => g.Count() <= 1)
                                                         .SelectMany(g => g)
                                                         .ToList())
            {
                // A group left with one copy is no longer a duplicate; for example, three copies
                // with two deleted leave one, which is dropped. ToList materialises the groups
                // first, because removing items while GroupBy still enumerates the collection
                // would throw.
                _duplicateItems.Remove(soloGroupItem);
            }

            _groupedView?.Refresh();
            UpdateSummaryBadge();
            BtnStartScan.IsEnabled = true;
            BtnDeleteSelected.IsEnabled = _duplicateItems.Any(x => x.IsSelectedForDeletion);

            // The freed size comes from the detector's deletedBytes, not from the estimate shown
            // in the confirmation.
            double deletedMb = deletedBytes / (1024.0 * 1024.0);
            TxtStatus.Text = $"Eliminación completada: {deletedCount} archivos borrados con éxito ({deletedMb:F2} MB liberados).";

            string msg = $"Se eliminaron con éxito {deletedCount} canciones duplicadas.\nEspacio total liberado en disco: {deletedMb:F2} MB.";
            if (errors.Count > 0)
            {
                // The message gives the full error count but lists only the first five entries.
                msg += $"\n\nAtención: Hubo {errors.Count} archivos que no pudieron borrarse (posiblemente bloqueados por Windows o permisos):\n" + string.Join("\n", errors.Take(5));
            }

            MessageBox.Show(this, msg, "almeRen Studio Radio - Limpieza de Duplicados", MessageBoxButton.OK, errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing cancels a running scan and stops the preview so that the audition does not
            // outlive the window.
            _scanCts?.Cancel();
            StopAuditionPlayback();
            base.OnClosed(e);
        }
    }
}
