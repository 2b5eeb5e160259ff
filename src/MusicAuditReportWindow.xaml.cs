/*
 * Shows two views of broadcast audit data in one window: a ranking of songs by number of plays,
 * and a play log for a chosen time range. On load it sets default dates, builds the folder tree,
 * and then loads the summary badges, the ranking and the log, one after another. Each tree node's
 * Tag holds a folder path or the marker "ALL" or "DRIVES_ROOT". Selecting a node stores that value
 * in _currentSelectedFolder and reloads the ranking, which adds audio files on disk that the
 * database lacks. The log reloads from the database within a UTC range and then fills missing
 * cover art in the background, while certificates and exports are passed to
 * MusicAuditReportService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MusicAuditReportWindow : Window
    {
        /// <summary>
        /// Shared singleton used for the totals, the ranking stats, the play history queries and
        /// the cover path updates.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly MusicAuditReportService _auditService = MusicAuditReportService.Instance;

        /// <summary>
        /// Both collections are bound to the grids in the constructor. Each load clears and refills
        /// them rather than replacing them, so the bindings stay attached.
        /// </summary>
        private readonly ObservableCollection<SongPlayStatItem> _rankingList = new();
        private readonly ObservableCollection<SongPlayHistoryRecord> _historyList = new();
        
        /// <summary>
        /// Set by the ranking grid's selection handler; the certificate button and a double click
        /// act on it.
        /// </summary>
        private SongPlayStatItem? _selectedSong;
        /// <summary>
        /// A limit of 0 means no Top-N limit. LoadRankingDataAsync then caps the result at 100000
        /// rows and at 50000 added disk files.
        /// </summary>
        private int _rankingLimit = 0; // 0 = Todos los registros
        /// <summary>
        /// Ranking handlers return early while this is false. That way, events raised while the
        /// tree and the controls are being set up do not start a ranking load before OnWindowLoaded
        /// has finished.
        /// </summary>
        private bool _isLoaded = false;

        // Control de Carpetas y Explorador
        private string _currentMusicRootFolder = string.Empty;
        /// <summary>
        /// Holds "ALL" or a real folder path, never "DRIVES_ROOT", because the selection handler
        /// ignores that node.
        /// </summary>
        private string _currentSelectedFolder = "ALL";    // "ALL" para el ranking global completo o ruta específica
        /// <summary>
        /// Replaced on every ranking load. Cancelling the old source makes an earlier, slower scan
        /// stop and throw away its result.
        /// </summary>
        private CancellationTokenSource? _rankingScanCts = null;

        // Control de modo 24 horas OTWAY
        private bool _is24HoursMode = true;
        // Raised by each log query, so a slower earlier query does not overwrite a later one.
        private int _historyLoadVersion;

        /// <summary>
        /// Binds the observable collections once, so later loads only change their contents.
        /// </summary>
        public MusicAuditReportWindow()
        {
            InitializeComponent();
            GridRanking.ItemsSource = _rankingList;
            GridHistory.ItemsSource = _historyList;
        }

        /// <summary>
        /// _isLoaded is set only after the tree is built, so selecting the global node during setup
        /// does not load anything. The three loads then run in order. An exception in any step
        /// skips the remaining loads and shows its message in the status bar.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restaurar cursor estándar al layout para neutralizar cursores de preloading globales
                Mouse.OverrideCursor = null;

                // Cargar branding
                var branding = _db.GetStationBranding();
                // The null check lets a missing subtitle element leave the branding unshown
                // without stopping the rest of the setup.
                if (TxtStationSubTitle != null)
                {
                    TxtStationSubTitle.Text = $"Estación: {branding.StationName} ({branding.Frequency}) • Auditoría y Certificación Forense";
                }

                // Fechas por defecto: Últimas 24 horas OTWAY
                var now = DateTime.Now;
                // The pickers default to yesterday through today. The log ignores them while
                // _is24HoursMode is true, but the export buttons always read them.
                DpHistoryFrom.SelectedDate = now.AddDays(-1).Date;
                DpHistoryTo.SelectedDate = now.Date;

                // Inicializar árbol de carpetas
                InitFolderTree();

                // Set before the explicit loads, so handlers fired from here on load normally.
                _isLoaded = true;

                // Cargar totales y datos de inmediato
                await RefreshTotalsBadgesAsync();
                // Each load is awaited, so the ranking query does not start until the totals are
                // shown, and the log waits for the ranking.
                await LoadRankingDataAsync();
                await LoadHistoryDataAsync();
            }
            catch (Exception ex)
            {
                if (TxtStatusMsg != null) TxtStatusMsg.Text = "Error al inicializar la auditoría: " + ex.Message;
            }
            finally
            {
                // Runs even after an error, so no busy cursor stays set once the window is up.
                Mouse.OverrideCursor = null; // Asegurar que se restaure al final
            }
        }

        /// <summary>
        /// Any failure is swallowed and the badges keep their previous text. N0 adds group
        /// separators and F1 keeps one decimal, so 12.345 hours is shown as "12.3 h".
        /// </summary>
        private async Task RefreshTotalsBadgesAsync()
        {
            try
            {
                var totals = await _db.GetMusicAuditSummaryTotalsAsync();
                TxtTotalTracksBadge.Text = totals.Tracks.ToString("N0");
                TxtTotalPlaysBadge.Text = totals.Plays.ToString("N0");
                TxtTotalHoursBadge.Text = $"{totals.Hours:F1} h";
            }
            catch { }
        }

        /// <summary>
        /// Uses the configured music root, or the user's Music folder when the setting is blank or
        /// points to a folder that does not exist. It then builds the tree from that root.
        /// </summary>
        private void InitFolderTree()
        {
            try
            {
                _currentMusicRootFolder = AppStationSettings.GetMusicRootFolder();
                if (string.IsNullOrWhiteSpace(_currentMusicRootFolder) || !Directory.Exists(_currentMusicRootFolder))
                {
                    _currentMusicRootFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                }

                if (TxtRankingRootFolder != null)
                {
                    TxtRankingRootFolder.Text = _currentMusicRootFolder;
                }

                LoadFolderTree(_currentMusicRootFolder);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the tree with up to three top-level nodes: the selected "ALL" catalog node, the
        /// root folder with its first level of subfolders (if it exists), and a drives node. Any
        /// failure leaves the tree as far as it got.
        /// </summary>
        private void LoadFolderTree(string rootPath)
        {
            try
            {
                TreeRankingFolders.Items.Clear();

                // Nodo especial: Todas las Carpetas (Catálogo Global)
                var globalNode = new TreeViewItem
                {
                    Header = "🎵 Todas las Carpetas (Catálogo Completo)",
                    Tag = "ALL",
                    IsSelected = true
                };
                TreeRankingFolders.Items.Add(globalNode);

                // Nodo Carpeta Raíz
                if (!string.IsNullOrWhiteSpace(rootPath) && Directory.Exists(rootPath))
                {
                    // For a drive root such as "D:\" GetFileName returns an empty string, so the
                    // full path is used as the label.
                    string rootName = Path.GetFileName(rootPath);
                    if (string.IsNullOrEmpty(rootName)) rootName = rootPath;

                    var rootNode = new TreeViewItem
                    {
                        Header = "📁 Carpeta Raíz: " + rootName,
                        Tag = rootPath,
                        IsExpanded = true
                    };
                    TreeRankingFolders.Items.Add(rootNode);

                    // Expandir subdirectorios del root
                    try
                    {
                        var dir = new DirectoryInfo(rootPath);
                        var subDirs = dir.GetDirectories();
                        // Folders are listed by name, ignoring case, both here and in the expand
                        // handler.
                        Array.Sort(subDirs, (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                        foreach (var subDir in subDirs)
                        {
                            // Hidden and system folders are left out of the tree.
                            if ((subDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden &&
                                (subDir.Attributes & FileAttributes.System) != FileAttributes.System)
                            {
                                rootNode.Items.Add(CreateFolderTreeItem("📁 " + subDir.Name, subDir.FullName));
                            }
                        }
                    }
                    catch { }
                }

                // Navegador de Unidades de Disco
                var drivesNode = new TreeViewItem
                {
                    Header = "💾 Explorar PC (Unidades de Disco)",
                    Tag = "DRIVES_ROOT",
                    IsExpanded = false
                };

                try
                {
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        if (drive.IsReady)
                        {
                            // A drive named "C:\" is shown as "Unidad (C:)". Its Tag keeps the
                            // full root path, so it can be selected like any folder. Drives that
                            // are not ready are skipped.
                            var driveItem = CreateFolderTreeItem("💽 Unidad (" + drive.Name.TrimEnd('\\') + ")", drive.RootDirectory.FullName);
                            drivesNode.Items.Add(driveItem);
                        }
                    }
                }
                catch { }

                TreeRankingFolders.Items.Add(drivesNode);
            }
            catch { }
        }

        /// <summary>
        /// Creates a node whose children load only when it is first expanded. The "Cargando..."
        /// placeholder text is what the expand handler checks for, so both places must use the same
        /// string.
        /// </summary>
        private TreeViewItem CreateFolderTreeItem(string header, string fullPath)
        {
            var item = new TreeViewItem
            {
                Header = header,
                Tag = fullPath
            };

            // Expansión perezosa: agregar placeholder si hay subcarpetas
            try
            {
                if (Directory.Exists(fullPath))
                {
                    var dir = new DirectoryInfo(fullPath);
                    // Any() stops at the first subfolder it finds. Hidden and system folders count
                    // here, so a folder whose only subfolders are hidden gets a placeholder and
                    // expands to no children.
                    if (dir.EnumerateDirectories().Any())
                    {
                        item.Items.Add(new TreeViewItem { Header = "Cargando..." });
                        item.Expanded += OnRankingFolderItemExpanded;
                    }
                }
            }
            catch { }

            return item;
        }

        /// <summary>
        /// Expanded is a bubbling routed event. Marking it handled keeps ancestor nodes, which use
        /// the same handler, from reacting to a child's expansion.
        /// </summary>
        private void OnRankingFolderItemExpanded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is TreeViewItem item && item.Tag is string fullPath)
            {
                if (fullPath == "ALL" || fullPath == "DRIVES_ROOT") return;

                // A single placeholder child means this node has not been loaded yet. Later
                // expansions find real children and leave them as they are.
                if (item.Items.Count == 1 && item.Items[0] is TreeViewItem placeholder && placeholder.Header?.ToString() == "Cargando...")
                {
                    // The placeholder is removed before the scan. If reading the folder fails, the
                    // node stays empty and is never retried.
                    item.Items.Clear();
                    try
                    {
                        if (Directory.Exists(fullPath))
                        {
                            var dir = new DirectoryInfo(fullPath);
                            var subDirs = dir.GetDirectories();
                            Array.Sort(subDirs, (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                            foreach (var subDir in subDirs)
                            {
                                if ((subDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden &&
                                    (subDir.Attributes & FileAttributes.System) != FileAttributes.System)
                                {
                                    item.Items.Add(CreateFolderTreeItem("📁 " + subDir.Name, subDir.FullName));
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Only expands the drives node and scrolls to it. It does not select it, so the ranking
        /// does not change.
        /// </summary>
        private void OnExplorePcClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Seleccionar y expandir el nodo de Unidades de Disco
                foreach (object node in TreeRankingFolders.Items)
                {
                    if (node is TreeViewItem item && item.Tag as string == "DRIVES_ROOT")
                    {
                        item.IsExpanded = true;
                        item.BringIntoView();
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each selection reloads the ranking and resets the limit to 0, so Top-N choices do not
        /// carry over to another folder. The drives node is ignored, which keeps the previous
        /// folder selected.
        /// </summary>
        private async void OnRankingFolderTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!_isLoaded) return;

            try
            {
                if (e.NewValue is TreeViewItem item && item.Tag is string folderPath)
                {
                    if (folderPath == "DRIVES_ROOT") return; // No es carpeta real seleccionable

                    _currentSelectedFolder = folderPath;
                    _rankingLimit = 0; // Al cambiar de carpeta, mostrar todo por defecto
                    
                    if (TxtCurrentFolderTitle != null)
                    {
                        if (folderPath == "ALL")
                        {
                            TxtCurrentFolderTitle.Text = "Todas las Carpetas (Catálogo Completo)";
                        }
                        else
                        {
                            // A drive root has no file name, so its full path becomes the title.
                            string fName = Path.GetFileName(folderPath);
                            if (string.IsNullOrEmpty(fName)) fName = folderPath;
                            TxtCurrentFolderTitle.Text = $"📁 {fName} ({folderPath})";
                        }
                    }

                    await LoadRankingDataAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// The chosen folder is kept only in this field and in the tree. Nothing here writes it
        /// back to the station settings.
        /// </summary>
        private void OnChangeRootFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "Seleccionar Carpeta Raíz de Música para Auditoría",
                    InitialDirectory = Directory.Exists(_currentMusicRootFolder) ? _currentMusicRootFolder : null
                };

                // ShowDialog returns a nullable bool, so only an explicit true with a non-blank
                // folder counts as a choice.
                if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
                {
                    _currentMusicRootFolder = dialog.FolderName;
                    if (TxtRankingRootFolder != null)
                    {
                        TxtRankingRootFolder.Text = _currentMusicRootFolder;
                    }
                    LoadFolderTree(_currentMusicRootFolder);
                }
            }
            catch { }
        }

        /// <summary>
        /// Changing the subfolder checkbox reloads the ranking with the current folder, search text
        /// and limit.
        /// </summary>
        private async void OnIncludeSubfoldersChanged(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            try
            {
                await LoadRankingDataAsync();
            }
            catch { }
        }

        // =================================================================================
        // RANKING DE EMISIÓN
        // =================================================================================

        private async Task LoadRankingDataAsync()
        {
            // Cancelling before replacing the source means a previous run sees the cancellation at
            // its next check and returns without touching the grid.
            _rankingScanCts?.Cancel();
            _rankingScanCts?.Dispose();
            _rankingScanCts = new CancellationTokenSource();
            var ct = _rankingScanCts.Token;

            try
            {
                if (TxtStatusMsg != null) TxtStatusMsg.Text = "Consultando rotación y frecuencia de canciones...";

                // The control values are read here on the UI thread, because the worker lambda
                // below cannot touch controls.
                string filter = TxtRankingSearch?.Text?.Trim() ?? string.Empty;
                bool includeSubs = ChkIncludeSubfolders?.IsChecked ?? true;
                string folder = string.IsNullOrWhiteSpace(_currentSelectedFolder) ? "ALL" : _currentSelectedFolder;

                // The limit is copied so that a button press during the scan does not change this
                // run's limits.
                int limit = _rankingLimit;

                var list = await Task.Run(() =>
                {
                    if (ct.IsCancellationRequested) return new List<SongPlayStatItem>();

                    // The worker thread blocks on the database task. Filtering by text, limit and
                    // folder happens inside GetSongRankingStatsAsync.
                    var dbItems = _db.GetSongRankingStatsAsync(filter, limit, folder, includeSubs).GetAwaiter().GetResult();
                    
                    // The database rows are returned unmerged, but the check after the await
                    // discards them anyway.
                    if (ct.IsCancellationRequested) return dbItems;

                    // Si hay carpeta seleccionada, buscar archivos en disco que NO estén en DB
                    if (folder != "ALL" && Directory.Exists(folder))
                    {
                        // Paths are compared ignoring case, so a file whose stored path differs
                        // only in letter case is not added twice.
                        var dbPaths = new HashSet<string>(dbItems.Select(x => x.FilePath), StringComparer.OrdinalIgnoreCase);
                        // GetExtension includes the dot. Because the set ignores case, ".MP3"
                        // matches as well.
                        var supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
                        { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma" };

                        try
                        {
                            // IgnoreInaccessible skips folders that deny access instead of ending
                            // the whole scan. The checkbox decides whether subfolders are
                            // searched.
                            var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = includeSubs };
                            var diskFiles = Directory.EnumerateFiles(folder, "*.*", opts)
                                .Where(f => supported.Contains(Path.GetExtension(f)));

                            int extraCount = 0;
                            foreach (var path in diskFiles)
                            {
                                if (ct.IsCancellationRequested) break;
                                // Top 20 adds at most 20 disk-only files, while no limit allows up
                                // to 50000.
                                int maxExtra = limit > 0 ? limit : 50000;
                                if (extraCount >= maxExtra) break;

                                if (!dbPaths.Contains(path))
                                {
                                    string fname = Path.GetFileName(path);
                                    // For disk files the search text is matched only against the
                                    // file name, extension included.
                                    if (string.IsNullOrWhiteSpace(filter) || fname.Contains(filter, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Parsear artista/título mínimo
                                        string fileNoExt = Path.GetFileNameWithoutExtension(path);
                                        string fArtist = "Archivo en Disco";
                                        string fTitle = fileNoExt;
                                        
                                        // "Artist - Song" has " - " at index 6, which gives artist
                                        // "Artist" and title "Song". A name without the separator,
                                        // or starting with it, keeps the placeholder artist and
                                        // uses the whole name as the title.
                                        int sepIdx = fileNoExt.IndexOf(" - ", StringComparison.Ordinal);
                                        if (sepIdx > 0)
                                        {
                                            fArtist = fileNoExt.Substring(0, sepIdx).Trim();
                                            fTitle = fileNoExt.Substring(sepIdx + 3).Trim();
                                        }

                                        // Disk-only entries have TrackId 0 and PlayCount 0, so the
                                        // sort below puts them after every song that has been
                                        // played.
                                        dbItems.Add(new SongPlayStatItem
                                        {
                                            TrackId = 0,
                                            FilePath = path,
                                            Artist = fArtist,
                                            Title = fTitle,
                                            DurationMs = 0,
                                            PlayCount = 0,
                                            LastPlayedUtc = null
                                        });
                                        extraCount++;
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // Database rows and disk rows are merged, sorted by plays (highest first) and
                    // then by title, and cut again. With limit 20, 20 database rows plus 20 disk
                    // rows give 40 entries, and only the 20 with the most plays are kept.
                    return dbItems
                        .OrderByDescending(x => x.PlayCount)
                        .ThenBy(x => x.Title)
                        .Take(limit > 0 ? limit : 100000)
                        .ToList();
                }, ct);

                // A newer load has started since this one, so its result is dropped. A
                // cancellation before Task.Run begins throws instead and is caught as
                // OperationCanceledException.
                if (ct.IsCancellationRequested) return;

                // This runs back on the UI thread, which is required because the collection is
                // bound to the grid.
                _rankingList.Clear();
                foreach (var s in list) _rankingList.Add(s);

                string count = $"{_rankingList.Count} canciones listadas";
                if (TxtFolderCountBadge != null) TxtFolderCountBadge.Text = count;
                if (TxtFolderStats != null) TxtFolderStats.Text = folder == "ALL" ? $"Catálogo completo: {_rankingList.Count} temas" : $"{_rankingList.Count} temas en esta carpeta";
                if (TxtStatusMsg != null) TxtStatusMsg.Text = $"Mostrando {_rankingList.Count} canciones ordenadas por número de emisiones.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (TxtStatusMsg != null) TxtStatusMsg.Text = "Error al cargar ranking: " + ex.Message;
            }
            finally
            {
                // Clears any override cursor whether the load finished, failed or was cancelled.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The search button, the Enter key and the Top-N buttons all reload with the current
        /// folder and checkbox, and differ only in the text or limit they set first.
        /// </summary>
        private async void OnRankingSearchClick(object sender, RoutedEventArgs e)
        {
            await LoadRankingDataAsync();
        }

        private async void OnRankingSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await LoadRankingDataAsync();
            }
        }

        /// <summary>
        /// Resets both the text filter and the Top-N limit before reloading.
        /// </summary>
        private async void OnRankingClearClick(object sender, RoutedEventArgs e)
        {
            TxtRankingSearch.Text = string.Empty;
            _rankingLimit = 0;
            await LoadRankingDataAsync();
        }

        /// <summary>
        /// Only changes the limit. The folder, the filter and the disk merge stay as they are.
        /// </summary>
        private async void OnRankingTop20Click(object sender, RoutedEventArgs e)
        {
            _rankingLimit = 20;
            await LoadRankingDataAsync();
        }

        private async void OnRankingTop50Click(object sender, RoutedEventArgs e)
        {
            _rankingLimit = 50;
            await LoadRankingDataAsync();
        }

        private async void OnRankingTop100Click(object sender, RoutedEventArgs e)
        {
            _rankingLimit = 100;
            await LoadRankingDataAsync();
        }

        private async void OnRankingAllClick(object sender, RoutedEventArgs e)
        {
            _rankingLimit = 0;
            await LoadRankingDataAsync();
        }

        /// <summary>
        /// Selection is cleared when the grid reloads, which resets the label and disables the
        /// certificate action until a new row is picked.
        /// </summary>
        private void OnRankingGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = GridRanking.SelectedItem as SongPlayStatItem;
            if (selected != null)
            {
                _selectedSong = selected;
                TxtSelectedSongLabel.Text = $"{selected.Artist} - \"{selected.Title}\" ({selected.PlayCount} sonadas)";
            }
            else
            {
                _selectedSong = null;
                TxtSelectedSongLabel.Text = "(Selecciona una canción en la tabla)";
            }
        }

        /// <summary>
        /// Reuses the certificate handler. The mouse event args are accepted there because they
        /// derive from RoutedEventArgs.
        /// </summary>
        private void OnRankingGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_selectedSong != null)
            {
                OnGenerateCertificateClick(sender, e);
            }
        }

        /// <summary>
        /// The certificate is requested by artist and title, not by file path or track id. The
        /// status bar shows the file name of the path the service returns.
        /// </summary>
        private async void OnGenerateCertificateClick(object sender, RoutedEventArgs e)
        {
            if (_selectedSong == null)
            {
                MessageBox.Show(this, "Por favor selecciona una canción de la tabla para generar su certificado oficial de emisión.", "Seleccionar Canción", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                TxtStatusMsg.Text = $"Generando certificado de emisión para {_selectedSong.Artist} - {_selectedSong.Title}...";
                var path = await _auditService.GenerateAndOpenSongCertificateAsync(_selectedSong.Artist, _selectedSong.Title);
                TxtStatusMsg.Text = "Certificado oficial generado exitosamente: " + Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No fue posible generar el certificado: " + ex.Message, "Error al generar certificado", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatusMsg.Text = "Error al expedir certificado.";
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The export receives the search text, the folder and the subfolder flag but not
        /// _rankingLimit. The rows it writes are therefore chosen by the service, not by the Top-N
        /// buttons.
        /// </summary>
        private async void OnExportRankingXlsxClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var sfd = new SaveFileDialog
                {
                    Title = "Exportar Ranking y Frecuencia de Emisión",
                    Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                    FileName = $"Ranking_Emision_Musical_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                };

                if (sfd.ShowDialog(this) == true)
                {
                    TxtStatusMsg.Text = "Generando archivo Excel del ranking...";
                    // The file name defaults to the local time, rounded to the minute, so exports
                    // made within the same minute suggest the same name.
                    string searchText = TxtRankingSearch.Text.Trim();
                    bool includeSubs = ChkIncludeSubfolders?.IsChecked ?? true;
                    await _auditService.ExportSongRankingXlsxAsync(
                        sfd.FileName,
                        searchText,
                        _currentSelectedFolder,
                        includeSubs);

                    TxtStatusMsg.Text = "Ranking exportado con éxito en: " + Path.GetFileName(sfd.FileName);
                    MessageBox.Show(this, "El ranking de emisión fue exportado exitosamente a Excel.\n\n" + sfd.FileName, "Exportación Completada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error al exportar ranking: " + ex.Message, "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatusMsg.Text = "Error al exportar ranking.";
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }


        // =================================================================================
        // BITÁCORA DE EMISIÓN
        // =================================================================================

        private async Task LoadHistoryDataAsync()
        {
            try
            {
                // Each call takes a new number. If call 1 is still waiting when call 2 starts,
                // call 1 sees its number is stale when it returns and leaves the grid to call 2.
                int loadVersion = ++_historyLoadVersion;
                TxtStatusMsg.Text = "Consultando bitácora de transmisión 24/7 al aire...";

                DateTime from, to;
                // 24-hour mode is a rolling window ending now in UTC, not whole calendar days.
                if (_is24HoursMode)
                {
                    // Rango OTWAY estricto: últimas 24 horas
                    var now = DateTime.UtcNow;
                    from = now.AddHours(-24);
                    to = DateTime.UtcNow;
                }
                else
                {
                    // In manual mode the pickers are expanded to whole local days, from midnight
                    // of the first day to 23:59:59 of the last. Without a picker value the range
                    // is the last seven days up to today.
                    from = (DpHistoryFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).Date;
                    to = (DpHistoryTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);
                    
                    // Picker dates have an unspecified kind, which ToUniversalTime treats as local
                    // time before converting to UTC for the query.
                    from = from.ToUniversalTime();
                    to = to.ToUniversalTime();
                }

                var filter = TxtHistoryFilter.Text.Trim();

                // At most 3000 rows are returned for any range.
                var list = await _db.GetMusicPlayHistoryRangeAsync(from, to, filter, 3000);
                // The stale check comes after the await and before any UI change, so only the
                // newest query fills the grid.
                if (loadVersion != _historyLoadVersion) return;

                // Missing covers are then filled in by a fire-and-forget call that is not awaited
                // and whose errors are not reported.
                _historyList.Clear();
                foreach (var h in list) _historyList.Add(h);

                TxtHistoryCountLabel.Text = $"{_historyList.Count:N0} emisiones registradas";
                
                string modeStr = _is24HoursMode ? "en las últimas 24 horas" : "en el período consultado";
                TxtStatusMsg.Text = $"Se encontraron {_historyList.Count:N0} eventos de emisión (música, cuñas, jingles y pisadores) {modeStr}.";

                // Extraer dinámicamente carátulas faltantes
                _ = ResolveMissingCoversAsync(list);
            }
            catch (Exception ex)
            {
                TxtStatusMsg.Text = "Error al consultar bitácora: " + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Runs on the thread pool over the first 150 records whose cover is blank or missing on
        /// disk. Time and Sweeper items are skipped. Each record's error is swallowed on its own,
        /// so one failure does not stop the others.
        /// </summary>
        private async Task ResolveMissingCoversAsync(List<SongPlayHistoryRecord> items)
        {
            if (items == null || items.Count == 0) return;

            await Task.Run(async () =>
            {
                // Skipped categories still count toward the 150, because the category check comes
                // after the Take.
                var targets = items
                    .Where(x => string.IsNullOrWhiteSpace(x.CoverPath) || !File.Exists(x.CoverPath))
                    .Take(150)
                    .ToList();

                foreach (var record in targets)
                {
                    try
                    {
                        if (record.Category.Equals("Time", StringComparison.OrdinalIgnoreCase) ||
                            record.Category.Equals("Sweeper", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var localCover = await CoverArtService.Instance.GetCoverArtPathForTrackAsync(
                            record.Artist,
                            record.Title,
                            record.FilePath,
                            record.CoverPath,
                            "",
                            false);

                        if (!string.IsNullOrWhiteSpace(localCover) && File.Exists(localCover))
                        {
                            // The record is bound to the log grid, so its cover path is changed on
                            // the UI thread.
                            Dispatcher.Invoke(() =>
                            {
                                record.CoverPath = localCover;
                            });
                            
                            // The database update is not awaited, so its failures are not seen
                            // here.
                            _ = _db.UpdatePlayHistoryCoverAsync(record.Id, localCover);
                        }
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Besides choosing the rolling window, this also resets the pickers to yesterday through
        /// today, which the export buttons then use.
        /// </summary>
        private async void OnHistoryQuick24HoursClick(object sender, RoutedEventArgs e)
        {
            _is24HoursMode = true;
            var now = DateTime.Now;
            DpHistoryFrom.SelectedDate = now.AddDays(-1).Date;
            DpHistoryTo.SelectedDate = now.Date;
            await LoadHistoryDataAsync();
        }

        /// <summary>
        /// Clicking Consult and pressing Enter in the filter both switch to the picker range.
        /// </summary>
        private async void OnHistoryConsultClick(object sender, RoutedEventArgs e)
        {
            _is24HoursMode = false;
            await LoadHistoryDataAsync();
        }

        private async void OnHistoryFilterKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _is24HoursMode = false;
                await LoadHistoryDataAsync();
            }
        }

        private async void OnHistoryQuickTodayClick(object sender, RoutedEventArgs e)
        {
            _is24HoursMode = false;
            DpHistoryFrom.SelectedDate = DateTime.Today;
            DpHistoryTo.SelectedDate = DateTime.Today;
            await LoadHistoryDataAsync();
        }

        /// <summary>
        /// Today minus six days, plus today, makes seven calendar days.
        /// </summary>
        private async void OnHistoryQuick7DaysClick(object sender, RoutedEventArgs e)
        {
            _is24HoursMode = false;
            var t = DateTime.Today;
            DpHistoryFrom.SelectedDate = t.AddDays(-6);
            DpHistoryTo.SelectedDate = t;
            await LoadHistoryDataAsync();
        }

        /// <summary>
        /// From the first day of the current month through today.
        /// </summary>
        private async void OnHistoryQuickThisMonthClick(object sender, RoutedEventArgs e)
        {
            _is24HoursMode = false;
            var t = DateTime.Today;
            DpHistoryFrom.SelectedDate = new DateTime(t.Year, t.Month, 1);
            DpHistoryTo.SelectedDate = t;
            await LoadHistoryDataAsync();
        }

        /// <summary>
        /// The range always comes from the pickers, even in 24-hour mode. With the defaults it
        /// covers yesterday's midnight through the end of today in local time, converted to UTC.
        /// </summary>
        private async void OnExportRightsXlsxClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DateTime from = (DpHistoryFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).Date;
                DateTime to = (DpHistoryTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);

                // The suggested file name uses the local start date and the local end date.
                var sfd = new SaveFileDialog
                {
                    Title = "Exportar Planilla para Sociedades de Derechos de Autor",
                    Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                    FileName = $"Planilla_Derechos_Autor_{from:yyyyMMdd}_{to:yyyyMMdd}.xlsx"
                };

                if (sfd.ShowDialog(this) == true)
                {
                    TxtStatusMsg.Text = "Generando planilla homologada en formato Excel...";

                    await _auditService.ExportSongHistoryXlsxAsync(
                        sfd.FileName,
                        from.ToUniversalTime(),
                        to.ToUniversalTime(),
                        TxtHistoryFilter.Text.Trim());

                    TxtStatusMsg.Text = "Planilla generada con éxito: " + Path.GetFileName(sfd.FileName);
                    MessageBox.Show(this, "La planilla oficial de ejecución musical fue exportada exitosamente a Excel.\n\n" + sfd.FileName, "Planilla Generada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error al exportar planilla: " + ex.Message, "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatusMsg.Text = "Error al exportar planilla.";
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Uses the same picker range and filter as the spreadsheet export. Only the format, which
        /// the service produces, differs.
        /// </summary>
        private async void OnExportHistoryCsvClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DateTime from = (DpHistoryFrom.SelectedDate ?? DateTime.Today.AddDays(-7)).Date;
                DateTime to = (DpHistoryTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);

                var sfd = new SaveFileDialog
                {
                    Title = "Exportar Bitácora As-Run a CSV",
                    Filter = "Archivo CSV separado por punto y coma (*.csv)|*.csv",
                    FileName = $"Bitacora_Emision_Musical_{from:yyyyMMdd}_{to:yyyyMMdd}.csv"
                };

                if (sfd.ShowDialog(this) == true)
                {
                    TxtStatusMsg.Text = "Generando archivo CSV con codificación UTF-8...";

                    await _auditService.ExportSongHistoryCsvAsync(
                        sfd.FileName,
                        from.ToUniversalTime(),
                        to.ToUniversalTime(),
                        TxtHistoryFilter.Text.Trim());

                    TxtStatusMsg.Text = "Bitácora exportada con éxito: " + Path.GetFileName(sfd.FileName);
                    MessageBox.Show(this, "La bitácora de transmisión fue exportada a CSV exitosamente.\n\n" + sfd.FileName, "Exportación Completada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error al exportar CSV: " + ex.Message, "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatusMsg.Text = "Error al exportar CSV.";
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Closing the window does not cancel a running ranking scan or cover lookup.
        /// </summary>
        private void OnCloseWindowClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
