/*
 * Handles the rack's quick-insert buttons, the library browser and direct-play actions on the
 * playlist, and connects the UI to the playlist manager, the playout engine, the rotation engine
 * and the database. A quick-insert button opens a context menu built from its category's root
 * folder and that folder's first-level subfolders. A menu choice queues either a folder item,
 * which plays one random track, or a single file. The library grid is bound to the shared
 * `_libraryTracks` collection. That collection is filled either by a background folder scan, which
 * `_folderScanCts` cancels whenever a newer scan or search starts, or by database results. Most
 * queue changes follow the same order: change the queue, recalculate air times from the current
 * track's remaining milliseconds, refresh playout's next track, then update delete-on-play
 * availability.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MainWindow : System.Windows.Window
    {
        // === MÈTODES D'INSERCIÓ RÀPIDA DEL RACK ===

        
        private void PromptAndInsertCategoryAudio(RadioAudioCategory category, string categoryName, System.Windows.FrameworkElement sourceButton)
        {
            string rootFolder = AppStationSettings.GetCategoryFolder(category);
            
            // Si no té carpeta configurada, demanar-la obligatòriament
            if (!AppStationSettings.HasConfiguredFolder(category) || !System.IO.Directory.Exists(rootFolder))
            {
                // The prompt appears when the category has no folder set or the stored path no
                // longer exists on disk. Declining either dialog returns before any menu is built.
                var result = System.Windows.MessageBox.Show(this, 
                    $"Aún no has configurado la carpeta raíz para {categoryName}.\n\n¿Deseas seleccionarla ahora?", 
                    $"Configurar carpeta de {categoryName}", 
                    System.Windows.MessageBoxButton.YesNo, 
                    System.Windows.MessageBoxImage.Question);

                if (result != System.Windows.MessageBoxResult.Yes) return;

                var dlg = new OpenFolderDialog
                {
                    Title = $"Seleccionar carpeta raíz para {categoryName}"
                };

                if (dlg.ShowDialog(this) != true) return;

                // The choice is saved and also copied into the local `rootFolder`, so the menu
                // built below in this same call already uses the new path.
                AppStationSettings.SetCategoryFolder(category, dlg.FolderName);
                rootFolder = dlg.FolderName;

                // Si la categoria activa és aquesta, carregar-ne l'arbre a la Fonoteca
                if (_activeAudioCategory == category)
                {
                    // Only the category currently shown in the library gets its tree reloaded; for
                    // any other category the path is just stored.
                    LoadFolderTree(dlg.FolderName);
                }
            }

            
            // Menu colours come from window resources; `FindResource` throws if a key is not
            // defined.
            var contextMenu = new System.Windows.Controls.ContextMenu();
            contextMenu.Background = (System.Windows.Media.Brush)FindResource("MenuSubmenuBg");
            contextMenu.Foreground = (System.Windows.Media.Brush)FindResource("MenuSubmenuFg");
            contextMenu.BorderBrush = (System.Windows.Media.Brush)FindResource("RackBorder");

            
            // Because this item is disabled, it works as a non-clickable title line.
            var topHeaderItem = new System.Windows.Controls.MenuItem
            {
                Header = $"📁 ¿De qué carpeta deseas colocar el {categoryName}?",
                IsEnabled = false,
                Foreground = (System.Windows.Media.Brush)FindResource("AccentCyan"),
                FontWeight = System.Windows.FontWeights.Bold
            };
            contextMenu.Items.Add(topHeaderItem);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());

            
            // For "C:\Music\Jingles" the label shows "Jingles". A drive root such as "D:\" has an
            // empty file name, so the full path is shown instead.
            string rootName = System.IO.Path.GetFileName(rootFolder);
            if (string.IsNullOrEmpty(rootName)) rootName = rootFolder; // En cas de disc (ex: D:\)

            var rootItem = new System.Windows.Controls.MenuItem
            {
                Header = $"🎲 [Carpeta Raíz: {rootName}] (1 Tema Aleatorio)",
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            // The handler captures `rootFolder`, which already holds the newly chosen folder if
            // the user configured it a moment ago.
            rootItem.Click += (s, ev) =>
            {
                InsertFolderToQueue(rootFolder, categoryName);
            };
            contextMenu.Items.Add(rootItem);

            // 2. Pintar les subcarpetes internes del complex musical per seleccionar-ne cartapacis específics (ex: Montaña, Urbana)
            try
            {
                // Only first-level subfolders are listed, and each one queues a single random
                // track labelled "Category - Subfolder". If reading the directory throws, the menu
                // keeps just the root, file-pick and change-folder entries.
                string[] subDirs = System.IO.Directory.GetDirectories(rootFolder);
                if (subDirs.Length > 0)
                {
                    contextMenu.Items.Add(new System.Windows.Controls.Separator());
                    foreach (string subDir in subDirs)
                    {
                        string subName = System.IO.Path.GetFileName(subDir);
                        var subItem = new System.Windows.Controls.MenuItem
                        {
                            Header = $"📂 {subName} (1 Aleatorio)"
                        };
                        // Each click handler keeps the path of its own subfolder.
                        string captureDir = subDir;
                        subItem.Click += (s, ev) =>
                        {
                            InsertFolderToQueue(captureDir, $"{categoryName} - {subName}");
                        };
                        contextMenu.Items.Add(subItem);
                    }
                }
            }
            catch { }

            
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            var pickFileItem = new System.Windows.Controls.MenuItem
            {
                Header = $"🔍 Elegir archivo específico..."
            };
            pickFileItem.Click += (s, ev) =>
            {
                // The dialog opens in the category root. Its filter lists six audio extensions,
                // while the library scan below also accepts .wma.
                var dlg = new OpenFileDialog
                {
                    Title = $"Seleccionar archivo de {categoryName}",
                    InitialDirectory = rootFolder,
                    Filter = "Archivos de Audio (*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg)|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg|Todos los archivos (*.*)|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog(this) == true)
                {
                    // The file name without its extension becomes the title, and the category name
                    // becomes the artist.
                    InsertTrackItemToQueue(dlg.FileName, System.IO.Path.GetFileNameWithoutExtension(dlg.FileName), categoryName);
                }
            };
            contextMenu.Items.Add(pickFileItem);

            
            var changeFolderItem = new System.Windows.Controls.MenuItem
            {
                Header = $"⚙ Cambiar carpeta raíz de {categoryName}..."
            };
            // This only saves the folder and reloads the tree if that category is active. Entries
            // already built in this menu still point at the previous root.
            changeFolderItem.Click += (s, ev) =>
            {
                var dlg = new OpenFolderDialog
                {
                    Title = $"Cambiar carpeta raíz de {categoryName}"
                };
                if (dlg.ShowDialog(this) == true)
                {
                    AppStationSettings.SetCategoryFolder(category, dlg.FolderName);
                    if (_activeAudioCategory == category)
                    {
                        LoadFolderTree(dlg.FolderName);
                    }
                }
            };
            contextMenu.Items.Add(changeFolderItem);

            // The menu opens anchored above the button that opened it.
            contextMenu.PlacementTarget = sourceButton;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Queues one existing file as a jingle/sweeper item with the category name in Artist. A
        /// blank or missing path is ignored without any message. A blank title falls back to the
        /// file name without its extension.
        /// </summary>
        private void InsertTrackItemToQueue(string filePath, string title, string categoryName)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) return;

            var playlistItem = new PlaylistItem
            {
                ItemType = PlaylistItemType.JingleSweeper,
                TargetPath = filePath,
                Title = !string.IsNullOrWhiteSpace(title) ? title : System.IO.Path.GetFileNameWithoutExtension(filePath),
                Artist = categoryName
            };

            // After appending, air times are recalculated from the current track's remaining
            // milliseconds. The next-track refresh is started but not awaited.
            _playlistManager.Queue.Add(playlistItem);
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            _ = _playout.RefreshNextTrackAsync();
            UpdateDeleteOnPlayAvailability();
        }

        /// <summary>
        /// Queues a whole folder as one single-track item. The concrete track is not chosen here
        /// but by the preparation step below.
        /// </summary>
        private void InsertFolderToQueue(string folderPath, string categoryName)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !System.IO.Directory.Exists(folderPath)) return;

            var folderItem = new PlaylistItem
            {
                ItemType = PlaylistItemType.FolderSingleTrack,
                TargetPath = folderPath,
                Title = System.IO.Path.GetFileName(folderPath),
                Artist = categoryName,
                FolderMode = FolderPlaybackMode.SingleTrack
            };

            // The item is queued and timed right away, before any track has been picked for it.
            _playlistManager.Queue.Add(folderItem);
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);

            // Pre-cachejar el tema aleatori immediatament en background
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Preparation runs on a thread-pool thread so the UI is not blocked. The
                // next-track refresh waits for it, so playout can see the prepared track.
                await _playlistManager.EnsureFolderPreparedAsync(folderItem);
                await _playout.RefreshNextTrackAsync();
            });
            // This runs as soon as the background task starts, without waiting for preparation.
            UpdateDeleteOnPlayAvailability();
        }

        // === METODES DE FONOTECA ===

        private void OnExplorePcClick(object sender, System.Windows.RoutedEventArgs e)
        {
            
            // The current category tree is replaced by one node per ready drive; drives that are
            // not ready, such as an empty card reader, are skipped.
            TreeMusicFolders.Items.Clear();

            // Obtenir unitats del sistema
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.IsReady)
                {
                    // The trailing backslash is trimmed from the label, so "C:\" shows as "Unidad
                    // (C:)". The root directory's full path is passed as the node's folder path.
                    var driveItem = CreateFolderTreeItem($"💾 Unidad ({drive.Name.TrimEnd('\\')})", drive.RootDirectory.FullName, isRoot: false);
                    TreeMusicFolders.Items.Add(driveItem);
                }
            }

            System.Windows.MessageBox.Show("Mostrando todas las unidades del equipo en el árbol. Haz clic derecho en cualquier carpeta para añadirla a la emisión o fijarla como carpeta raíz.",
                "Explorar PC", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// The grid is listed only when the selected node's `Tag` is a string path to an existing
        /// directory; any other node leaves the grid as it is.
        /// </summary>
        private void OnFolderTreeSelectionChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is System.Windows.Controls.TreeViewItem selectedItem && selectedItem.Tag is string folderPath)
            {
                if (System.IO.Directory.Exists(folderPath))
                {
                    LoadTracksFromFolder(folderPath);
                }
            }
        }

        /// <summary>
        /// Cancelling the previous token source and creating a new one means only the newest scan
        /// can add rows. Each chunk rechecks its own token before touching the list.
        /// </summary>
        private void LoadTracksFromFolder(string folderPath)
        {
            // Cancel·lar lectura anterior
            _folderScanCts?.Cancel();
            _folderScanCts?.Dispose();
            _folderScanCts = new System.Threading.CancellationTokenSource();
            var token = _folderScanCts.Token;

            // Reassignar l'origen de dades a la col·lecció pura d'operació
            if (DgLibrary.ItemsSource != _libraryTracks)
            {
                // If the grid is bound to a different collection, it is rebound to
                // `_libraryTracks`; an equal binding is left alone.
                DgLibrary.ItemsSource = _libraryTracks;
            }

            // Clearing happens on the UI thread before the background work starts, so old rows
            // disappear at once.
            _libraryTracks.Clear();

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // The path is checked again inside the task, because the folder may vanish
                    // between selection and scan.
                    if (string.IsNullOrWhiteSpace(folderPath) || !System.IO.Directory.Exists(folderPath)) return;

                    // Extensions match case-insensitively, so "SONG.MP3" is accepted.
                    var supported = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma"
                    };

                    // Escanejar només el directori actual de cop (molt ràpid) per llistat immediat
                    var files = System.IO.Directory.EnumerateFiles(folderPath, "*.*", System.IO.SearchOption.TopDirectoryOnly)
                                                 .Where(f => supported.Contains(System.IO.Path.GetExtension(f)))
                                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                                 .ToList();

                    // If the folder holds no audio directly, for example an artist folder that
                    // only contains album folders, the whole tree is searched. Inaccessible
                    // folders are skipped, and `AttributesToSkip = 0` also includes hidden and
                    // system files.
                    if (files.Count == 0)
                    {
                        // Fall-back: escanejar tot l'arbre de forma recursiva si no hi ha res al màxim nivell
                        files = System.IO.Directory.EnumerateFiles(folderPath, "*.*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                                                   .Where(f => supported.Contains(System.IO.Path.GetExtension(f)))
                                                   .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                                   .ToList();
                    }

                    // Cancellation is checked after the possibly slow enumeration and before any
                    // metadata is read.
                    if (token.IsCancellationRequested) return;

                    // Processar IDs3 i afegir en lots (batch) per l'UI fluida
                    var batch = new System.Collections.Generic.List<TrackItem>(40);
                    
                    // Metadata is read file by file on this background thread. A blank artist
                    // becomes "Artista Desconocido" and a blank title becomes the file name
                    // without its extension.
                    foreach (var file in files)
                    {
                        if (token.IsCancellationRequested) return;

                        var (artist, title, durationMs) = AudioMetadataHelper.ReadAudioMetadata(file);
                        
                        var track = new TrackItem
                        {
                            FilePath = file,
                            FileName = System.IO.Path.GetFileName(file),
                            Artist = string.IsNullOrWhiteSpace(artist) ? "Artista Desconocido" : artist,
                            Title = string.IsNullOrWhiteSpace(title) ? System.IO.Path.GetFileNameWithoutExtension(file) : title,
                            DurationMs = durationMs
                        };
                        
                        // Every track is also upserted to the database without awaiting, so the
                        // database write and the grid display happen separately.
                        batch.Add(track);
                        
                        // Guardar asíncronament a la BDD en un fil volador
                        _ = _db.UpsertTrackAsync(track);

                        // Rows reach the UI in chunks of 30, and a copy is handed over so clearing
                        // `batch` cannot affect the chunk. For example, 75 files arrive as 30,
                        // then 30, then a final 15.
                        if (batch.Count >= 30)
                        {
                            var chunk = batch.ToList();
                            batch.Clear();

                            // Awaiting `InvokeAsync` at Background priority lets input and
                            // rendering run first and stops the scan from getting ahead of the UI.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // The token is checked again on the UI thread, since a newer scan
                                // or search may have cleared the list after this chunk was queued.
                                if (token.IsCancellationRequested) return;
                                foreach (var t in chunk) _libraryTracks.Add(t);
                            }, System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }

                    // Entregar les peces restants del lot final
                    if (batch.Count > 0 && !token.IsCancellationRequested)
                    {
                        var chunk = batch.ToList();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            foreach (var t in chunk) _libraryTracks.Add(t);
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                catch { }
            }, token);
        }

        /// <summary>
        /// Fills the grid with up to 150 tracks from a search with an empty query. If the database
        /// returns nothing, the current rows stay as they are.
        /// </summary>
        private async void LoadLibraryInitial()
        {
            try
            {
                var tracks = await _db.SearchTracksAsync("", 150);
                if (tracks.Count > 0)
                {
                    _libraryTracks.Clear();
                    foreach (var t in tracks) _libraryTracks.Add(t);
                }
            }
            catch { }
        }

        /// <summary>
        /// The placeholder shows only when the box is empty and not focused, so focusing an empty
        /// box hides it.
        /// </summary>
        private void UpdateSearchLibraryPlaceholder()
        {
            if (TxtSearchLibraryPlaceholder != null && TxtSearchLibrary != null)
            {
                TxtSearchLibraryPlaceholder.Visibility = string.IsNullOrEmpty(TxtSearchLibrary.Text) && !TxtSearchLibrary.IsFocused
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
        }

        private void OnSearchLibraryGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateSearchLibraryPlaceholder();
        }

        private void OnSearchLibraryLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateSearchLibraryPlaceholder();
        }

        /// <summary>
        /// Runs on every text change. Each run stops any folder scan still filling the grid, then
        /// lists either stream stations or database tracks.
        /// </summary>
        private async void OnSearchLibraryChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateSearchLibraryPlaceholder();
            string q = TxtSearchLibrary.Text.Trim();
            // A search replaces the listing, so a folder scan still filling it stops here.
            _folderScanCts?.Cancel();

            // In the Stream category, all stations are fetched and filtered locally by title, URL
            // or genre, case-insensitively. An empty query lists every station.
            if (_activeAudioCategory == RadioAudioCategory.Stream)
            {
                var streams = await _db.GetStreamStationsAsync();
                // A query the user has typed past while it ran is dropped.
                if (q != TxtSearchLibrary.Text.Trim()) return;
                _libraryTracks.Clear();
                foreach (var track in streams)
                {
                    if (string.IsNullOrEmpty(q) || 
                        track.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || 
                        track.FilePath.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        track.Genre.Contains(q, StringComparison.OrdinalIgnoreCase))
                    {
                        _libraryTracks.Add(track);
                    }
                }
            }
            else
            {
                // Outside Stream mode, an empty query brings back the selected folder's listing.
                // If no folder node is selected or its folder is gone, the code falls through to a
                // database search with the empty query.
                if (string.IsNullOrEmpty(q))
                {
                    // Restaurar escaneig de carpeta seleccionada
                    if (TreeMusicFolders.SelectedItem is System.Windows.Controls.TreeViewItem item && item.Tag is string path)
                    {
                        if (System.IO.Directory.Exists(path))
                        {
                            LoadTracksFromFolder(path);
                            return;
                        }
                    }
                }

                // Results are capped at 150. Like the stream branch, stale results are discarded
                // if the box text has changed in the meantime.
                var tracks = await _db.SearchTracksAsync(q, 150);
                if (q != TxtSearchLibrary.Text.Trim()) return;
                _libraryTracks.Clear();
                foreach (var t in tracks) _libraryTracks.Add(t);
            }
        }

        /// <summary>
        /// Double-clicking a row does the same as the "add to playlist" menu action.
        /// </summary>
        private void OnLibraryDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnLibraryAddToPlaylistClick(sender, e);
        }

        private void OnLibraryContextMenuOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ja no hi ha canvis d'estat estàtics perquè el disseny és dinàmic
        }

        /// <summary>
        /// With no grid selection, the selected tree node is used instead: a directory goes through
        /// the folder prompt and an existing file is queued as one track. Otherwise the method
        /// returns because nothing is selected.
        /// </summary>
        private void OnLibraryAddToPlaylistClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // 1. Sense temes seleccionats a la graella: si hi ha una carpeta seleccionada a l'arbre esquerre, afegeix la carpeta sencera
            if ((DgLibrary == null || DgLibrary.SelectedItems.Count == 0) && TreeMusicFolders.SelectedItem is System.Windows.Controls.TreeViewItem selectedItem && selectedItem.Tag is string path)
            {
                if (System.IO.Directory.Exists(path))
                {
                    AddFolderToPlaylistPrompt(path);
                    return;
                }
                else if (System.IO.File.Exists(path))
                {
                    AddSingleTrackToPlaylist(path);
                    return;
                }
            }

            // 2. Enviar a la llista d'edició els temes de la BDD de fonoteca seleccionats (de forma multi-select)
            if (DgLibrary == null || DgLibrary.SelectedItems.Count == 0) return;

            // Selected rows are queued in the order the grid reports them. Each stream needs its
            // own duration dialog, and cancelling that dialog skips only that stream.
            foreach (var selectedObj in DgLibrary.SelectedItems)
            {
                if (selectedObj is TrackItem item)
                {
                    // While the Stream category is active, every row is treated as a stream, even
                    // if its `IsInternetStream` flag is false.
                    if (item.IsInternetStream || _activeAudioCategory == RadioAudioCategory.Stream)
                    {
                        // Obrir el diàleg de selecció de durada del flux de ràdio
                        var durationDlg = new StreamDurationPromptDialog(item)
                        {
                            Owner = this
                        };

                        if (durationDlg.ShowDialog() == true)
                        {
                            double selectedDuration = durationDlg.SelectedDurationMs;
                            // A custom stream name, when set, replaces the station title in the
                            // queue.
                            string displayTitle = !string.IsNullOrWhiteSpace(item.CustomStreamName) ? item.CustomStreamName : item.Title;

                            _playlistManager.Queue.Add(new PlaylistItem
                            {
                                Title = displayTitle,
                                Artist = string.IsNullOrWhiteSpace(item.Artist) ? "Radio Streaming" : item.Artist,
                                DurationMs = selectedDuration,
                                TargetPath = item.FilePath, // URL de l'Internet
                                ItemType = PlaylistItemType.InternetStream,
                                ReadStreamMetadata = item.ReadStreamMetadata, // Propagar flag de lectura
                                CustomStreamName = item.CustomStreamName,     // Propagar nom personalitzat
                                CustomBadge = "STREAM"                        // Etiqueta vermella de taula
                            });
                        }
                    }
                    else
                    {
                        // If a track has no known duration, it is measured from the file and the
                        // value is written back to the row, so later adds reuse it. If the file is
                        // missing, the duration stays at 0 or below.
                        double dur = item.DurationMs;
                        if (dur <= 0 && System.IO.File.Exists(item.FilePath))
                        {
                            dur = item.DurationMs = AudioMetadataHelper.GetAudioDurationMs(item.FilePath);
                        }

                        _playlistManager.Queue.Add(new PlaylistItem
                        {
                            Title = item.Title,
                            Artist = item.Artist,
                            DurationMs = dur,
                            TargetPath = item.FilePath,
                            ItemType = PlaylistItemType.Track,
                            NextMs = item.NextMs
                        });
                    }
                }
            }

            // Air times and the next track are refreshed once after the whole selection, even if
            // every stream dialog was cancelled.
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            _ = _playout.RefreshNextTrackAsync();
            UpdateDeleteOnPlayAvailability();
        }

        /// <summary>
        /// The same action toggles audition. If any audition is playing it is stopped, whatever
        /// file it plays; otherwise the selected file starts with both numeric arguments at 0.
        /// Nothing happens if the selected file does not exist.
        /// </summary>
        private void OnLibraryCuePflClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var item = DgLibrary.SelectedItem as TrackItem;
            if (item != null && System.IO.File.Exists(item.FilePath))
            {
                if (_audioEngine.IsAuditioning)
                {
                    _audioEngine.StopAudition();
                }
                else
                {
                    _audioEngine.PlayAudition(item.FilePath, 0, 0);
                }
            }
        }

        /// <summary>
        /// Hands the selected library row straight to playout; this method does not add it to the
        /// queue.
        /// </summary>
        private async void OnLibraryPlayDirectClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var item = DgLibrary.SelectedItem as TrackItem;
            if (item != null)
            {
                await _playout.PlayTrackDirectAsync(item);
            }
        }

        /// <summary>
        /// A station is deleted by its `FilePath` (the stream URL) after confirmation, and the
        /// station list is reloaded without awaiting.
        /// </summary>
        private async void OnLibraryDeleteStreamClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DgLibrary.SelectedItem is TrackItem t && (t.IsInternetStream || _activeAudioCategory == RadioAudioCategory.Stream))
            {
                var res = System.Windows.MessageBox.Show(this, $"¿Deseas eliminar la estación de radio '{t.Title}' de la fonoteca?", "Eliminar Radio Streaming", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (res == System.Windows.MessageBoxResult.Yes)
                {
                    await _db.DeleteStreamStationAsync(t.FilePath);
                    LoadStreamStationsLibraryAsync();
                }
            }
        }

        /// <summary>
        /// Indexing runs on a thread-pool thread. When it ends, `LoadLibraryInitial` runs on the UI
        /// thread and replaces the grid with the first 150 database tracks.
        /// </summary>
        private void OnScanFolderClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "Seleccionar carpeta para indexar en la fonoteca"
            };
            if (dlg.ShowDialog(this) == true)
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await _folderWatcher.IndexFolderManualAsync(dlg.FolderName);
                    Dispatcher.Invoke(LoadLibraryInitial);
                });
            }
        }

        /// <summary>
        /// The auto-cue window gets the selected tree folder if it exists, and null otherwise.
        /// </summary>
        private void OnBatchAutoCueClick(object sender, System.Windows.RoutedEventArgs e)
        {
            string? selectedFolder = null;
            if (TreeMusicFolders.SelectedItem is System.Windows.Controls.TreeViewItem selectedItem && selectedItem.Tag is string folderPath)
            {
                if (System.IO.Directory.Exists(folderPath))
                {
                    selectedFolder = folderPath;
                }
            }

            var dlg = new SmartAutoCueWindow(selectedFolder)
            {
                Owner = this
            };
            // The dialog is modal, so the refresh below runs only after it closes.
            dlg.ShowDialog();

            // Refrescar BDD de cues si cal
            if (!string.IsNullOrEmpty(selectedFolder) && System.IO.Directory.Exists(selectedFolder))
            {
                // Rescanning the folder rebuilds the rows from the files, so changes made by the
                // window show up. Without a folder, only the grid's view is refreshed.
                LoadTracksFromFolder(selectedFolder);
            }
            else
            {
                DgLibrary.Items.Refresh();
            }
        }

        // === EVENTOS DE LLISTA D'EMISSIÓ (DRAG & DROP I EDICIÓ) ===

        private async void OnPlaylistDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click and the context-menu action both go through
            // `PlayPlaylistItemDirectAsync`.
            if (DgPlaylist.SelectedItem is PlaylistItem pli)
            {
                await PlayPlaylistItemDirectAsync(pli);
            }
        }

        private async void OnPlaylistPlayDirectClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DgPlaylist.SelectedItem is PlaylistItem pli)
            {
                await PlayPlaylistItemDirectAsync(pli);
            }
        }

        /// <summary>
        /// Sets the selected item to play next unless it is currently on air. Air times are then
        /// recalculated and the refresh is awaited so playout can pick up the new next track.
        /// </summary>
        private async void OnPlaylistPlayNextClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DgPlaylist.SelectedItem is PlaylistItem selectedItem && _playlistManager.Queue.Count > 0)
            {
                int idx = _playlistManager.Queue.IndexOf(selectedItem);
                if (idx >= 0)
                {
                    // Either the `OnAir` play state or the `IsOnAir` flag counts as on air.
                    if (selectedItem.PlayState == ItemPlayState.OnAir || selectedItem.IsOnAir) return;

                    _playlistManager.SetCustomNextItem(selectedItem);
                    _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
                    await _playout.RefreshNextTrackAsync();
                }
            }
        }

        /// <summary>
        /// Switches playback to a queued item right away. It returns if the item is null, the queue
        /// is empty or the item is not in the queue.
        /// </summary>
        private async System.Threading.Tasks.Task PlayPlaylistItemDirectAsync(PlaylistItem item)
        {
            if (item == null || _playlistManager.Queue.Count == 0) return;

            int idx = _playlistManager.Queue.IndexOf(item);
            if (idx < 0) return;

            // Identificar qui està sonant ara ABANS del switch
            var prevOnAir = _playlistManager.Queue.FirstOrDefault(i => i.PlayState == ItemPlayState.OnAir);
            // Both the on-air item and the current track are captured before any state changes,
            // because `MarkCurrentAndNext` below moves the `OnAir` mark.
            var prevTrack = _playout.CurrentTrack;

            // Enregistrar al historial i a la BDD el tema que s'està aturant de sonar ara
            if (prevTrack != null && !string.IsNullOrWhiteSpace(prevTrack.FilePath))
            {
                // Registrar rotació estàtica: com que passarà a Played, es marca el rack com a complet!
                if (prevOnAir != null)
                {
                    // For the four folder item types, the outgoing file is committed against its
                    // folder. Only `FolderSequential` counts as non-random, so random, batch and
                    // single-track folders all commit as random.
                    if (prevOnAir.ItemType == PlaylistItemType.FolderRandom || prevOnAir.ItemType == PlaylistItemType.FolderSequential || prevOnAir.ItemType == PlaylistItemType.FolderBatch || prevOnAir.ItemType == PlaylistItemType.FolderSingleTrack)
                    {
                        bool isRandom = (prevOnAir.ItemType != PlaylistItemType.FolderSequential);
                        _rotationEngine.CommitTrackPlayed(prevOnAir.TargetPath, prevTrack.FilePath, isRandom);
                    }
                }

                // Enregistrar la cançó al motor de rotacions aleatoris amb ID únic real
                _rotationEngine.RecordTrackPlayed(prevTrack);
                // The outgoing track is recorded both in the rotation engine and in the database
                // play log with its id, path, artist, title and duration.
                await _db.MarkTrackPlayedAsync(prevTrack.Id, prevTrack.FilePath, prevTrack.Artist, prevTrack.Title, prevTrack.DurationMs);
                
                if (prevOnAir != null)
                {
                    // The outgoing item keeps the track it actually played and loses its preloaded
                    // next track before being set to `Played`.
                    prevOnAir.CurrentTrack = prevTrack;
                    prevOnAir.PreparedNextTrack = null;
                    prevOnAir.PlayState = ItemPlayState.Played;
                }
            }

            // APLICAR IGUAL QUE AL NATURAL: Si "Treure de la llista mentre sona" està actiu 
            // i estem programant una cançó INDIVIDUAL (sense carpetes), l'eliminem físicament 
            // de la llista just quan comença a sonar!
            bool hasRealFolder = _playlistManager.HasFoldersInQueue();
            
            // Delete-on-play applies only when the queue holds no folders and the chosen item is a
            // plain Track. For example, with [A on air, B, C] and C chosen: A is removed giving
            // [B, C], C moves to the front giving [C, B], and index 0 is marked current.
            bool deleteOnPlayActive = _rotationEngine.Rules.DeleteOnPlay;
            if (deleteOnPlayActive && !hasRealFolder && item.ItemType == PlaylistItemType.Track)
            {
                // Treure l'item anterior (ja marcat com a Played)
                if (prevOnAir != null && prevOnAir != item)
                {
                    _playlistManager.Queue.Remove(prevOnAir);
                    // Removing the previous item shifts the positions after it, so `idx` is looked
                    // up again.
                    idx = _playlistManager.Queue.IndexOf(item);
                }

                // Moure l'item seleccionat al lloc 0
                if (idx > 0)
                {
                    _playlistManager.Queue.RemoveAt(idx);
                    _playlistManager.Queue.Insert(0, item);
                }
                
                // Marcar el nou item com a OnAir
                _playlistManager.MarkCurrentAndNext(0);
            }
            else
            {
                // Manté l'esperat: la barreja (carpetes encara curses) treu l'element només quan passa de Played a Purge
                _playlistManager.MarkCurrentAndNext(idx);
            }

            // The chosen item is resolved to a track. If that fails or the track is not playable,
            // the item is marked `Played` and the manager's next resolvable track plays instead.
            // If that also fails, nothing new starts, but the next track is still refreshed.
            var track = await _playlistManager.GetTrackFromPlaylistItemAsync(item);
            if (track != null && PlaylistManagerService.IsTrackPlayable(track))
            {
                await _playout.PlayTrackDirectAsync(track);
            }
            else
            {
                item.PlayState = ItemPlayState.Played;
                item.PreparedNextTrack = null;
                var fallbackNext = await _playlistManager.ResolveNextTrackAsync();
                if (fallbackNext != null && PlaylistManagerService.IsTrackPlayable(fallbackNext))
                {
                    await _playout.PlayTrackDirectAsync(fallbackNext);
                }
            }
            await _playout.RefreshNextTrackAsync();
            ScrollOnAirIntoView();
            UpdateDeleteOnPlayAvailability();
        }
        
        /// <summary>
        /// Scrolling is deferred with `BeginInvoke` so the grid has applied the queue changes
        /// first. It then scrolls to the first item whose state is `OnAir`.
        /// </summary>
        private void ScrollOnAirIntoView()
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (DgPlaylist != null && _playlistManager.Queue.Count > 0)
                {
                    var onAirItem = _playlistManager.Queue.FirstOrDefault(i => i.PlayState == ItemPlayState.OnAir);
                    if (onAirItem != null)
                    {
                        DgPlaylist.ScrollIntoView(onAirItem);
                    }
                }
            }));
        }
    }
}
