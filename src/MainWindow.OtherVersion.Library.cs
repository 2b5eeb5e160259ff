/*
 * Lets the main window pick audio from a category's root folder, browse drives and folders, fill
 * and search the library grid, and turn library rows into playlist entries. Code that adds to the
 * queue appends to _playlistManager.Queue. It then recalculates air times from the time left on
 * the current track, asks the playout to refresh its next track and updates delete-on-play
 * availability. _libraryTracks is the collection the grid is bound to; folder scans, the initial
 * load and searches each clear it and refill it. Folder scans and searches cancel the scan running
 * through _folderScanCts, so an older background scan stops adding rows to the list.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using alreTia.Models;
using alreTia.Services;
using alreTia.UI;
using Microsoft.Win32;

namespace alreTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes sure the category has a root folder, asking only when none is configured or the saved
    /// one no longer exists. It then opens a menu above sourceButton offering a random track from
    /// the root, a random track from any direct subfolder, a hand-picked file, or a new root
    /// folder. Declining either the question or the folder dialog returns before any menu is built.
    /// </summary>
    private void PromptAndInsertCategoryAudio(RadioAudioCategory category, string categoryName, FrameworkElement sourceButton)
    {
        string rootFolder = AppStationSettings.GetCategoryFolder(category);

        // 1. Verificar si está configurada en ajustes; si no, pedirla una sola vez
        if (!AppStationSettings.HasConfiguredFolder(category) || !Directory.Exists(rootFolder))
        {
            var dlgResult = MessageBox.Show(this,
                $"Aún no has configurado la carpeta raíz para {categoryName}.\n\n¿Deseas seleccionarla ahora?",
                $"Configurar carpeta de {categoryName}", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (dlgResult != MessageBoxResult.Yes)
            {
                return;
            }

            var folderDlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = $"Seleccionar carpeta raíz para {categoryName}"
            };
            if (folderDlg.ShowDialog(this) != true)
            {
                return;
            }

            // The chosen folder is saved and also used at once, so the menu below lists its
            // subfolders.
            AppStationSettings.SetCategoryFolder(category, folderDlg.FolderName);
            rootFolder = folderDlg.FolderName;

            // The folder tree is reloaded only when it is currently showing this same category.
            if (_activeAudioCategory == category)
            {
                LoadFolderTree(folderDlg.FolderName);
            }
        }

        // 2. Construir menú emergente dinámico con las subcarpetas
        var contextMenu = new ContextMenu
        {
            Background = (Brush)FindResource("MenuSubmenuBg"),
            Foreground = (Brush)FindResource("MenuSubmenuFg"),
            BorderBrush = (Brush)FindResource("RackBorder")
        };

        // A disabled item acts as the menu's title and cannot be clicked.
        var headerItem = new MenuItem
        {
            Header = $"📁 ¿De qué carpeta deseas colocar el {categoryName}?",
            IsEnabled = false,
            Foreground = (Brush)FindResource("AccentCyan"),
            FontWeight = FontWeights.Bold
        };
        contextMenu.Items.Add(headerItem);
        contextMenu.Items.Add(new Separator());

        // Opción 1: Carpeta raíz principal
        string rootName = Path.GetFileName(rootFolder);
        // For a drive root such as C:\ GetFileName returns an empty string, so the full path is
        // shown as the label instead.
        if (string.IsNullOrEmpty(rootName)) rootName = rootFolder;

        var rootItem = new MenuItem
        {
            Header = $"🎲 [Carpeta Raíz: {rootName}] (1 Tema Aleatorio)",
            FontWeight = FontWeights.SemiBold
        };
        // The handler captures the root as it was when the menu was built, so picking a new root
        // through the last option does not change what this item inserts.
        rootItem.Click += (s, ev) => InsertFolderToQueue(rootFolder, categoryName);
        contextMenu.Items.Add(rootItem);

        // Opción 2: Subcarpetas directas
        try
        {
            // Only direct subfolders are listed, not nested ones. If listing them throws, for
            // example on a folder that cannot be read, the subfolder section is left out and the
            // other options still appear.
            var subDirs = Directory.GetDirectories(rootFolder);
            if (subDirs.Length > 0)
            {
                contextMenu.Items.Add(new Separator());
                foreach (var sub in subDirs)
                {
                    string subName = Path.GetFileName(sub);
                    var subItem = new MenuItem
                    {
                        Header = $"📂 {subName} (1 Aleatorio)"
                    };
                    // Each item inserts its own subfolder and labels the entry as the category
                    // name, a dash and the subfolder name.
                    string captureDir = sub;
                    subItem.Click += (s, ev) => InsertFolderToQueue(captureDir, $"{categoryName} - {subName}");
                    contextMenu.Items.Add(subItem);
                }
            }
        }
        catch { }

        // Opción 3: Buscar archivo manualmente
        contextMenu.Items.Add(new Separator());
        var manualItem = new MenuItem { Header = "🔍 Elegir archivo específico..." };
        manualItem.Click += (s, ev) =>
        {
            // The dialog opens in the root folder, but the filter also allows any file type.
            // InsertTrackItemToQueue checks again that the file exists.
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = $"Seleccionar archivo de {categoryName}",
                InitialDirectory = rootFolder,
                Filter = "Archivos de Audio (*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg)|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg|Todos los archivos (*.*)|*.*",
                CheckFileExists = true
            };
            if (ofd.ShowDialog(this) == true)
            {
                InsertTrackItemToQueue(ofd.FileName, Path.GetFileNameWithoutExtension(ofd.FileName), categoryName);
            }
        };
        contextMenu.Items.Add(manualItem);

        // Opción 4: Reestablecer carpeta
        var changeFolderItem = new MenuItem { Header = $"⚙ Cambiar carpeta raíz de {categoryName}..." };
        changeFolderItem.Click += (s, ev) =>
        {
            var newFolderDlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = $"Cambiar carpeta raíz de {categoryName}"
            };
            if (newFolderDlg.ShowDialog(this) == true)
            {
                // Only the setting changes here, so this already open menu keeps the old root and
                // subfolders until it is built again.
                AppStationSettings.SetCategoryFolder(category, newFolderDlg.FolderName);
                
                if (_activeAudioCategory == category)
                {
                    LoadFolderTree(newFolderDlg.FolderName);
                }
            }
        };
        contextMenu.Items.Add(changeFolderItem);

        // Abrir menú anclado sobre el botón correspondiente
        contextMenu.PlacementTarget = sourceButton;
        // Placement Top opens the menu above the button, and setting IsOpen shows it without a
        // right-click.
        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        contextMenu.IsOpen = true;
    }

    /// <summary>
    /// Queues one file as a jingle/sweeper entry with the category name in the artist column. A
    /// blank or missing path adds nothing, and a blank title falls back to the file name without
    /// its extension.
    /// </summary>
    private void InsertTrackItemToQueue(string filePath, string title, string categoryName)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        var item = new PlaylistItem
        {
            ItemType = PlaylistItemType.JingleSweeper,
            TargetPath = filePath,
            Title = !string.IsNullOrWhiteSpace(title) ? title : Path.GetFileNameWithoutExtension(filePath),
            Artist = categoryName
        };

        _playlistManager.Queue.Add(item);
        // Air times are recomputed from the time left on the current track. The next-track refresh
        // is not awaited, so the UI thread carries on at once.
        _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
        _ = _playout.RefreshNextTrackAsync();
        UpdateDeleteOnPlayAvailability();
    }

    /// <summary>
    /// Queues a folder as a single entry in single-track mode, titled with the folder's last path
    /// segment. A blank or missing folder adds nothing.
    /// </summary>
    private void InsertFolderToQueue(string folderPath, string categoryName)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        var item = new PlaylistItem
        {
            ItemType = PlaylistItemType.FolderSingleTrack,
            TargetPath = folderPath,
            Title = Path.GetFileName(folderPath),
            Artist = categoryName,
            FolderMode = FolderPlaybackMode.SingleTrack
        };

        _playlistManager.Queue.Add(item);
        _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
        // Folder preparation and the next-track refresh run on a thread-pool task, with the
        // refresh only after preparation ends. The task is not awaited, so delete-on-play
        // availability is updated before either finishes.
        _ = Task.Run(async () =>
        {
            await _playlistManager.EnsureFolderPreparedAsync(item);
            await _playout.RefreshNextTrackAsync();
        });
        UpdateDeleteOnPlayAvailability();
    }

    /// <summary>
    /// Replaces the tree with one node per drive, skipping drives that are not ready, such as an
    /// empty optical drive. A drive named C:\ is trimmed to C: for its label.
    /// </summary>
    private void OnExplorePcClick(object sender, RoutedEventArgs e)
    {
        TreeMusicFolders.Items.Clear();

        // Agregar unidades de disco como carpetas raíz exploradoras
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.IsReady)
            {
                var driveItem = CreateFolderTreeItem($"💾 Unidad ({drive.Name.TrimEnd('\\')})", drive.RootDirectory.FullName, isRoot: false);
                TreeMusicFolders.Items.Add(driveItem);
            }
        }

        MessageBox.Show(
            "Mostrando todas las unidades del equipo en el árbol. Haz clic derecho en cualquier carpeta para añadirla a la emisión o fijarla como carpeta raíz.",
            "Explorar PC",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Only nodes whose Tag is a path to an existing folder load tracks; any other selection leaves
    /// the grid as it is.
    /// </summary>
    private void OnFolderTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeViewItem item && item.Tag is string folderPath && Directory.Exists(folderPath))
        {
            LoadTracksFromFolder(folderPath);
        }
    }

    /// <summary>
    /// Restarts the folder scan: the old scan is cancelled and the grid is cleared at once on the
    /// UI thread. A background task then reads the files and adds them to the grid in batches
    /// through the dispatcher.
    /// </summary>
    private void LoadTracksFromFolder(string folderPath)
    {
        // The old task checks its own token between files and before adding each batch, so
        // cancelling here stops it from filling the list cleared below.
        _folderScanCts?.Cancel();
        _folderScanCts?.Dispose();
        _folderScanCts = new CancellationTokenSource();
        var token = _folderScanCts.Token;

        // Cargar en el DataGrid de Fonoteca
        if (DgLibrary.ItemsSource != _libraryTracks)
        {
            // The grid is rebound only when it is bound to a different source.
            DgLibrary.ItemsSource = _libraryTracks;
        }

        _libraryTracks.Clear();

        _ = Task.Run(async () =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                {
                    return;
                }

                // Extensions are matched without regard to case, so a .MP3 file counts as .mp3.
                var supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma"
                };

                // Only files directly in the folder are read first, sorted by full path without
                // regard to case.
                var files = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f => supported.Contains(Path.GetExtension(f)))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (files.Count == 0)
                {
                    // When the folder itself holds no audio, for example one holding only album
                    // subfolders, the whole subtree is searched instead. Unreadable folders are
                    // skipped, and AttributesToSkip = 0 keeps hidden and system files that default
                    // EnumerationOptions would skip.
                    files = Directory.EnumerateFiles(folderPath, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                        .Where(f => supported.Contains(Path.GetExtension(f)))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                // Cancellation is checked once the listing is done, before any metadata is read.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Ir cargando por microlotes HASTA de 30 archivos para no bloquear el panel
                var batch = new List<TrackItem>(40);

                // Metadata is read on the background thread. Each track is also upserted to the
                // database without awaiting, even if a later cancellation keeps it out of the
                // grid.
                foreach (var file in files)
                {
                    if (token.IsCancellationRequested) return;

                    // Leer metadatos rápidos
                    var (artist, title, durationMs) = AudioMetadataHelper.ReadAudioMetadata(file);

                    string fileName = Path.GetFileName(file);
                    var trackItem = new TrackItem
                    {
                        FilePath = file,
                        FileName = fileName,
                        Artist = string.IsNullOrWhiteSpace(artist) ? "Artista Desconocido" : artist,
                        Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(file) : title,
                        DurationMs = durationMs
                    };

                    batch.Add(trackItem);
                    _ = _db.UpsertTrackAsync(trackItem);

                    // With 95 files, three batches of 30 are flushed inside the loop and the last
                    // 5 are flushed after it.
                    if (batch.Count >= 30)
                    {
                        // The batch is copied because it is cleared and refilled before the
                        // dispatcher runs the callback.
                        var chunk = batch.ToList();
                        batch.Clear();

                        // Background priority lets input and rendering run first. The token is
                        // checked again inside because cancellation can arrive between queuing the
                        // callback and running it.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            foreach (var t in chunk)
                            {
                                _libraryTracks.Add(t);
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }

                // Restos de último lote
                if (batch.Count > 0 && !token.IsCancellationRequested)
                {
                    var chunk = batch.ToList();
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (token.IsCancellationRequested) return;
                        foreach (var t in chunk)
                        {
                            _libraryTracks.Add(t);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch { }
        }, token);
    }

    /// <summary>
    /// Fills the grid with up to 150 tracks from an empty-text database search. When the search
    /// returns nothing, the grid keeps whatever it already holds.
    /// </summary>
    private async void LoadLibraryInitial()
    {
        var allTracks = await _db.SearchTracksAsync("", 150);
        if (allTracks.Count <= 0)
        {
            return;
        }

        _libraryTracks.Clear();
        foreach (var t in allTracks)
        {
            _libraryTracks.Add(t);
        }
    }

    /// <summary>
    /// The placeholder shows only when the box is empty and has no focus. Nothing happens while
    /// either control is still null.
    /// </summary>
    private void UpdateSearchLibraryPlaceholder()
    {
        if (TxtSearchLibraryPlaceholder != null && TxtSearchLibrary != null)
        {
            TxtSearchLibraryPlaceholder.Visibility =
                string.IsNullOrEmpty(TxtSearchLibrary.Text) && !TxtSearchLibrary.IsFocused
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnSearchLibraryGotFocus(object sender, RoutedEventArgs e)
    {
        UpdateSearchLibraryPlaceholder();
    }

    private void OnSearchLibraryLostFocus(object sender, RoutedEventArgs e)
    {
        UpdateSearchLibraryPlaceholder();
    }

    /// <summary>
    /// Picks one of three sources for the grid. In the Stream category, stations are filtered in
    /// memory. An empty query with a folder selected in the tree rescans that folder. Anything
    /// else, including an empty query with no folder selected, runs a database search capped at 150
    /// rows.
    /// </summary>
    private async void OnSearchLibraryChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSearchLibraryPlaceholder();
        string query = TxtSearchLibrary.Text.Trim();
        // A search replaces the listing, so a folder scan still filling it stops here.
        _folderScanCts?.Cancel();

        // Filtrado especial para Emisoras de Radio (Streaming)
        if (_activeAudioCategory == RadioAudioCategory.Stream)
        {
            var stations = await _db.GetStreamStationsAsync();
            // A query the user has typed past while it ran is dropped.
            if (query != TxtSearchLibrary.Text.Trim()) return;
            _libraryTracks.Clear();
            foreach (var st in stations)
            {
                // An empty query keeps every station, and otherwise the match is a
                // case-insensitive substring of the title, path or genre.
                if (string.IsNullOrEmpty(query) ||
                    st.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    st.FilePath.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    st.Genre.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    _libraryTracks.Add(st);
                }
            }
            return;
        }

        // Filtrado para música y jingles
        if (string.IsNullOrEmpty(query))
        {
            // Si el buscador está vacío, recargamos el árbol activo de carpetas del PC
            if (TreeMusicFolders.SelectedItem is TreeViewItem selectedNode && selectedNode.Tag is string folderPath && Directory.Exists(folderPath))
            {
                // Returning here skips the database search, so the folder's files replace the
                // search results.
                LoadTracksFromFolder(folderPath);
                return;
            }
        }

        // Filtrado por consulta del buscador en la base de datos SQLite
        var tracks = await _db.SearchTracksAsync(query, 150);
        // Results replace the grid contents only after the await, and only while the box still
        // holds this query, so a slower earlier search does not overwrite a newer one.
        if (query != TxtSearchLibrary.Text.Trim()) return;
        // The grid is cleared only once results are in hand, so it is not left empty while the
        // search runs.
        _libraryTracks.Clear();
        foreach (var t in tracks)
        {
            _libraryTracks.Add(t);
        }
    }

    /// <summary>
    /// Double-clicking reuses the add handler, so every selected row is queued, not only the one
    /// clicked.
    /// </summary>
    private void OnLibraryDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OnLibraryAddToPlaylistClick(sender, e);
    }

    /// <summary>
    /// Switches between two menu layouts. The stream layout hides direct play, PFL cue, track
    /// match, cue editing and their separator, and shows the delete-stream item with its separator.
    /// The file layout does the reverse. A selected stream row gets the stream layout even outside
    /// the Stream category.
    /// </summary>
    private void OnLibraryContextMenuOpened(object sender, RoutedEventArgs e)
    {
        // Ocultar controles inadaptados si estamos en la categoría Stream o es un stream
        if (_activeAudioCategory == RadioAudioCategory.Stream || (DgLibrary.SelectedItem is TrackItem t && t.IsInternetStream))
        {
            MiLibraryAdd.Visibility = Visibility.Visible;
            MiLibraryPlayDirect.Visibility = Visibility.Collapsed;
            MiLibraryCuePfl.Visibility = Visibility.Collapsed;
            SepLibrary1.Visibility = Visibility.Collapsed;
            MiLibraryTrackMatch.Visibility = Visibility.Collapsed;
            MiLibraryEditCue.Visibility = Visibility.Collapsed;

            MiLibraryProperties.Visibility = Visibility.Visible;
            SepLibrary2.Visibility = Visibility.Visible;
            MiLibraryDeleteStream.Visibility = Visibility.Visible;
        }
        else
        {
            MiLibraryAdd.Visibility = Visibility.Visible;
            MiLibraryPlayDirect.Visibility = Visibility.Visible;
            MiLibraryCuePfl.Visibility = Visibility.Visible;
            SepLibrary1.Visibility = Visibility.Visible;
            MiLibraryTrackMatch.Visibility = Visibility.Visible;
            MiLibraryEditCue.Visibility = Visibility.Visible;
            MiLibraryProperties.Visibility = Visibility.Visible;
            SepLibrary2.Visibility = Visibility.Collapsed;
            MiLibraryDeleteStream.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Each selected row becomes a queue entry in selection order. Nothing is recalculated when no
    /// row is selected.
    /// </summary>
    private void OnLibraryAddToPlaylistClick(object sender, RoutedEventArgs e)
    {
        if (DgLibrary.SelectedItems.Count == 0)
        {
            return;
        }

        foreach (var selected in DgLibrary.SelectedItems)
        {
            if (selected is TrackItem track)
            {
                if (track.IsInternetStream || _activeAudioCategory == RadioAudioCategory.Stream)
                {
                    // A duration is asked for each stream, and cancelling the dialog skips only
                    // that stream.
                    var dlg = new StreamDurationPromptDialog(track) { Owner = this };
                    if (dlg.ShowDialog() == true)
                    {
                        double duration = dlg.SelectedDurationMs;
                        // A custom stream name, when set, is used as the entry title in place of
                        // the station title.
                        string streamTitle = !string.IsNullOrWhiteSpace(track.CustomStreamName) ? track.CustomStreamName : track.Title;

                        var streamItem = new PlaylistItem
                        {
                            Title = streamTitle,
                            Artist = string.IsNullOrWhiteSpace(track.Artist) ? "Radio Streaming" : track.Artist,
                            DurationMs = duration,
                            TargetPath = track.FilePath,
                            ItemType = PlaylistItemType.InternetStream,
                            ReadStreamMetadata = track.ReadStreamMetadata,
                            CustomStreamName = track.CustomStreamName,
                            CustomBadge = "STREAM"
                        };
                        _playlistManager.Queue.Add(streamItem);
                    }
                }
                else
                {
                    double trackDurationMs = track.DurationMs;
                    // A track with no stored duration, such as one with DurationMs of 0, has its
                    // duration read from the file. The value is written back to the library row so
                    // later adds reuse it.
                    if (trackDurationMs <= 0 && File.Exists(track.FilePath))
                    {
                        trackDurationMs = track.DurationMs = AudioMetadataHelper.GetAudioDurationMs(track.FilePath);
                    }

                    var newItem = new PlaylistItem
                    {
                        Title = track.Title,
                        Artist = track.Artist,
                        DurationMs = trackDurationMs,
                        TargetPath = track.FilePath,
                        ItemType = PlaylistItemType.Track,
                        NextMs = track.NextMs
                    };
                    _playlistManager.Queue.Add(newItem);
                }
            }
        }

        // Air times are recalculated as on the folder and jingle paths above, and the next track
        // is refreshed.
        _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
        _ = _playout.RefreshNextTrackAsync();
        UpdateDeleteOnPlayAvailability();
    }

    /// <summary>
    /// Works as a toggle: if any audition is playing it is stopped, even when a different track is
    /// selected, and a new one starts only on the next click.
    /// </summary>
    private void OnLibraryCuePflClick(object sender, RoutedEventArgs e)
    {
        if (DgLibrary.SelectedItem is TrackItem track && File.Exists(track.FilePath))
        {
            if (_audioEngine.IsAuditioning)
            {
                _audioEngine.StopAudition();
            }
            else
            {
                _audioEngine.PlayAudition(track.FilePath, 0, 0);
            }
        }
    }

    /// <summary>
    /// Hands the selected library track straight to the playout, bypassing the queue.
    /// </summary>
    private async void OnLibraryPlayDirectClick(object sender, RoutedEventArgs e)
    {
        if (DgLibrary.SelectedItem is TrackItem track)
        {
            await _playout.PlayTrackDirectAsync(track);
        }
    }

    /// <summary>
    /// Deletes the selected station by its FilePath after confirmation, then reloads the station
    /// list without awaiting it.
    /// </summary>
    private async void OnLibraryDeleteStreamClick(object sender, RoutedEventArgs e)
    {
        if (DgLibrary.SelectedItem is TrackItem track && (track.IsInternetStream || _activeAudioCategory == RadioAudioCategory.Stream))
        {
            var result = MessageBox.Show(this,
                $"¿Deseas eliminar la estación de radio '{track.Title}' de la fonoteca?",
                "Eliminar Radio Streaming", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                await _db.DeleteStreamStationAsync(track.FilePath);
                LoadStreamStationsLibraryAsync();
            }
        }
    }

    /// <summary>
    /// Indexing runs on the thread pool. When it ends, the initial library load is marshalled to
    /// the UI thread, so the grid shows up to 150 tracks.
    /// </summary>
    private void OnScanFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Seleccionar carpeta para indexar en la fonoteca"
        };

        if (dlg.ShowDialog(this) == true)
        {
            _ = Task.Run(async () =>
            {
                await _folderWatcher.IndexFolderManualAsync(dlg.FolderName);
                Dispatcher.Invoke(LoadLibraryInitial);
            });
        }
    }

    /// <summary>
    /// Opens the auto-cue wizard modally, passing the folder selected in the tree or null when
    /// there is none. When a folder was passed, it is rescanned after the wizard closes. Otherwise
    /// the grid's current items are only refreshed.
    /// </summary>
    private void OnBatchAutoCueClick(object sender, RoutedEventArgs e)
    {
        string? targetFolder = null;

        // Si hay una carpeta seleccionada en el árbol de carpetas físicas, pre-seleccionarla por defecto
        if (TreeMusicFolders.SelectedItem is TreeViewItem selectedNode && selectedNode.Tag is string folderPath && Directory.Exists(folderPath))
        {
            targetFolder = folderPath;
        }

        var dlg = new alreTia.UI.SmartAutoCueWindow(targetFolder!) 
        { 
            Owner = this 
        };
        dlg.ShowDialog();

        // Refrescar la vista de la fonoteca al cerrar el asistente
        if (!string.IsNullOrEmpty(targetFolder) && Directory.Exists(targetFolder))
        {
            LoadTracksFromFolder(targetFolder);
        }
        else if (this.DgLibrary.Items != null)
        {
            this.DgLibrary.Items.Refresh();
        }
    }

    /// <summary>
    /// Double-click and the play-direct menu item share the same helper, so they behave the same
    /// way.
    /// </summary>
    private async void OnPlaylistDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DgPlaylist.SelectedItem is PlaylistItem selected)
        {
            await PlayPlaylistItemDirectAsync(selected);
        }
    }

    private async void OnPlaylistPlayDirectClick(object sender, RoutedEventArgs e)
    {
        if (DgPlaylist.SelectedItem is PlaylistItem selected)
        {
            await PlayPlaylistItemDirectAsync(selected);
        }
    }

    /// <summary>
    /// Marks the selected queue entry to play next, then recalculates air times and awaits the
    /// next-track refresh.
    /// </summary>
    private async void OnPlaylistPlayNextClick(object sender, RoutedEventArgs e)
    {
        if (DgPlaylist.SelectedItem is not PlaylistItem selected || _playlistManager.Queue.Count == 0)
        {
            return;
        }

        int selectedIndex = _playlistManager.Queue.IndexOf(selected);
        if (selectedIndex < 0)
        {
            return;
        }

        // An entry already on air is left alone, checked through both its play state and its
        // on-air flag.
        if (selected.PlayState == ItemPlayState.OnAir || selected.IsOnAir)
        {
            return;
        }

        _playlistManager.SetCustomNextItem(selected);
        _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
        await _playout.RefreshNextTrackAsync();
    }
}
