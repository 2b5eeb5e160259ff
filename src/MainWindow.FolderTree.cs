/*
 * Builds and runs the main window's folder-tree explorer. Folder nodes are filled lazily the first
 * time they expand, skipping hidden subfolders and any file whose extension is not in the audio
 * set. Each audio file node keeps its path in Tag and has a context menu for queueing, immediate
 * playback, preview audition, CUE editing and track identification. Tracks reach the playlist by
 * menu, double-click or drag and drop; each path gets the same metadata fallbacks, then air times
 * are recalculated and the next track is refreshed. Switching category rebuilds the tree from that
 * category's saved folder, or shows a database-backed stream root. Picking a new root folder
 * indexes its audio into the database on a background task.
 */
using alreTia.Models;
using alreTia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace alreTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // ── Crear y personalizar nodos de archivos de audio en el TreeView ──
        private TreeViewItem CreateAudioFileTreeItem(string filePath)
        {
            // Builds one leaf node for an audio file. The full path goes in Tag so drag and drop,
            // refresh and TrackMatch can read it back. Every menu handler captures filePath, not
            // Tag, so a later change to Tag does not reach these closures.
            string fileName = Path.GetFileName(filePath);
            var item = new TreeViewItem
            {
                Tag = filePath,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            // Only the file name is shown, trimmed with an ellipsis when the column is narrow. The
            // tooltip keeps the full path visible.
            var headerText = new TextBlock
            {
                Text = fileName,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = filePath,
                Margin = new Thickness(0, 1, 4, 1)
            };
            // A dynamic resource reference, not a fixed brush, so the text colour follows a theme
            // dictionary swap at runtime.
            headerText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

            item.Header = headerText;

            var ctxMenu = new ContextMenu();

            var miAdd = new MenuItem { Header = "➕ Añadir a la lista de emisión", Icon = "➕" };
            miAdd.Click += (s, ev) => AddSingleTrackToPlaylist(filePath);
            ctxMenu.Items.Add(miAdd);

            var miPlayNow = new MenuItem { Header = "▶ Reproducir inmediatamente", Icon = "▶" };
            miPlayNow.Click += (s, ev) => PlayTrackImmediately(filePath);
            ctxMenu.Items.Add(miPlayNow);

            var miPfl = new MenuItem { Header = "🎧 Preescucha interna (CUE)", Icon = "🎧" };
            miPfl.Click += (s, ev) => CueTrackPfl(filePath);
            ctxMenu.Items.Add(miPfl);

            ctxMenu.Items.Add(new Separator());

            var miEditCue = new MenuItem { Header = "✂ Editor de CUE...", Icon = "✂" };
            miEditCue.Click += (s, ev) => OpenCueEditorForPath(filePath);
            ctxMenu.Items.Add(miEditCue);

            var miShazam = new MenuItem { Header = "✨ Auto-identificar con TITAN TrackMatch", Icon = "✨" };
            // This replaces the literal Spanish header with a dynamic resource reference. The menu
            // text then follows the active resource dictionary, for example after a language
            // switch, instead of the hard-coded string.
            miShazam.SetResourceReference(MenuItem.HeaderProperty, "Explorer_Ctx_MiniShazam");
            // The node itself is passed along so TrackMatch can rewrite this node's header,
            // tooltip and Tag if the identified file's path changes.
            miShazam.Click += (s, ev) => RunTrackMatchForFilePath(filePath, item);
            ctxMenu.Items.Add(miShazam);

            item.ContextMenu = ctxMenu;

            // Doble clic en TreeViewItem archivo -> añadir a playlist
            item.PreviewMouseLeftButtonDown += (s, ev) =>
            {
                // A double-click is caught in the tunnelling preview phase on the second press.
                // Marking it handled stops the normal mouse-down processing on that click, and the
                // track is queued exactly once.
                if (ev.ClickCount == 2)
                {
                    ev.Handled = true;
                    AddSingleTrackToPlaylist(filePath);
                }
            };
            item.MouseDoubleClick += (s, ev) =>
            {
                // The double-click was already acted on in the preview handler. It is marked
                // handled here so no other MouseDoubleClick handler runs a second action for the
                // same gesture.
                ev.Handled = true;
            };

            return item;
        }

        // ── Prevenir auto-scroll horizontal (bamboleo) indeseado en el TreeView ──
        private void OnTreeViewItemRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops the enclosing ScrollViewer from scrolling the
            // focused or selected node into view. This covers vertical scrolling as well as
            // horizontal, so selecting a node leaves the scroll position unchanged.
            e.Handled = true;
        }

        // ── Analizar un archivo específico con TITAN TrackMatch desde el panel de emisoras ──
        private async void RunTrackMatchForFilePath(string filePath, TreeViewItem? itemNode = null)
        {
            // The path is checked first because the node may point at a file that was moved or
            // deleted after the tree was filled.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                MessageBox.Show(this, "El archivo de audio seleccionado no existe o no es accesible.", "TITAN TrackMatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Verificar licencia Pro para TrackMatch
            if (!LicenseService.Instance.IsPro && !AppStationSettings.CanUseTrackMatch())
            {
                var proModal = new MiniShazamProModal { Owner = this };
                proModal.ShowDialog();
                return;
            }

            try
            {
                // Buscar si el track ya existe en la base de datos de la librería
                var track = await _db.GetTrackByPathAsync(filePath);
                // A track already in the library database is reused as is. Otherwise a temporary
                // TrackItem is built from tag metadata, using the file name as title, a
                // placeholder artist, and a measured duration when the tags give zero or less.
                if (track == null)
                {
                    // Si no está en la librería, leer sus metadatos físicos básicos para crear el objeto TrackItem
                    var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
                    string artist = meta.Artist;
                    string title = meta.Title;
                    double durationMs = meta.DurationMs;
                    if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(filePath);
                    if (string.IsNullOrWhiteSpace(artist)) artist = "Artista Desconocido";
                    if (durationMs <= 0) durationMs = AudioMetadataHelper.GetAudioDurationMs(filePath);

                    track = new TrackItem
                    {
                        FilePath = filePath,
                        Artist = artist,
                        Title = title,
                        DurationMs = durationMs
                    };
                }

                // Abrir el diálogo modal de identificación directamente sobre el track seleccionado
                var dlg = new MiniShazamDialog(track) { Owner = this };
                
                // The same track object is handed to the dialog, so after a true result
                // track.FilePath reflects any rename the dialog applied. The node is then updated
                // from it.
                if (dlg.ShowDialog() == true)
                {
                    // Actualizar el nombre visual del nodo en el panel Explorador
                    if (itemNode != null && itemNode.Header is TextBlock headerText)
                    {
                        string newFileName = Path.GetFileName(track.FilePath);
                        headerText.Text = newFileName;
                        headerText.ToolTip = track.FilePath;
                        itemNode.Tag = track.FilePath;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the database lookup, metadata read or dialog ends here as an
                // error box, so the async void method never throws to the dispatcher.
                MessageBox.Show(this, "Error al ejecutar TITAN TrackMatch: " + ex.Message, "TITAN TrackMatch", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Al expandir un directorio, cargar dinámicamente sus sub-carpetas y archivos de audio ──
        private void OnFolderTreeItemExpanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up through ancestor TreeViewItems. Marking it handled keeps
            // ancestor nodes wired to this same handler from reacting to a child's expansion,
            // which would select and reload them instead.
            e.Handled = true;

            // Only nodes whose Tag is a string path are handled. The stream root also carries a
            // string Tag and reaches the directory listing below only if it holds the placeholder
            // child.
            if (sender is not TreeViewItem item || item.Tag is not string dirPath) return;

            // Sincronizar la selección visual del nodo con el panel inferior derecho
            item.IsSelected = true;

            // Si el nodo tiene un placeholder "Cargando...", reemplazar por los archivos reales
            if (item.Items.Count == 1 && item.Items[0] is TreeViewItem placeholder && placeholder.Header?.ToString() == "Cargando...")
            {
                // Lazy load runs once per node: the single "Cargando..." child is the only
                // trigger. After it is replaced, later expansions find real children, or none for
                // an empty folder, and skip this block.
                item.Items.Clear();
                try
                {
                    // Subfolders come first, then files, each sorted by full path with the default
                    // string comparer. Within one folder this gives alphabetical order by name.
                    var subDirs = Directory.GetDirectories(dirPath);
                    Array.Sort(subDirs);
                    foreach (var subDir in subDirs)
                    {
                        var dirInfo = new DirectoryInfo(subDir);
                        // Only subfolders are filtered on the Hidden attribute. Files are filtered
                        // by extension alone below.
                        if ((dirInfo.Attributes & FileAttributes.Hidden) != 0) continue;
                        
                        var folderItem = CreateFolderTreeItem($"📁 {dirInfo.Name}", subDir, isRoot: false);
                        item.Items.Add(folderItem);
                    }

                    var files = Directory.GetFiles(dirPath);
                    Array.Sort(files);
                    foreach (var file in files)
                    {
                        string ext = Path.GetExtension(file);
                        // Lookup in the shared audio extension set. Whether case is ignored
                        // depends on how that set was built.
                        if (!_audioExtensions.Contains(ext)) continue;
                        
                        var fileItem = CreateAudioFileTreeItem(file);
                        item.Items.Add(fileItem);
                    }
                }
                catch
                {
                    // Ignorar errores de permisos de carpeta
                }
            }
        }

        // ── Refrescar sub-carpetas y archivos de un nodo específico del TreeView ──
        private void RefreshTreeFolderNode(TreeViewItem item, string folderPath)
        {
            // Unlike the lazy expansion, this always rebuilds the children. A missing folder
            // returns before Clear, so the node keeps its old children.
            try
            {
                if (!Directory.Exists(folderPath)) return;

                // Children are cleared before listing. If listing then throws, for example on a
                // permission error, the swallowing catch leaves the node empty or partly filled.
                item.Items.Clear();
                
                var subDirs = Directory.GetDirectories(folderPath);
                Array.Sort(subDirs);
                foreach (var subDir in subDirs)
                {
                    var dirInfo = new DirectoryInfo(subDir);
                    if ((dirInfo.Attributes & FileAttributes.Hidden) != 0) continue;
                    
                    var folderItem = CreateFolderTreeItem($"📁 {dirInfo.Name}", subDir, isRoot: false);
                    item.Items.Add(folderItem);
                }

                var files = Directory.GetFiles(folderPath);
                Array.Sort(files);
                foreach (var file in files)
                {
                    string ext = Path.GetExtension(file);
                    if (!_audioExtensions.Contains(ext)) continue;
                    
                    var fileItem = CreateAudioFileTreeItem(file);
                    item.Items.Add(fileItem);
                }
            }
            catch { }
        }

        // ── Añadir un solo archivo de audio a la lista de reproducción ──
        private void AddSingleTrackToPlaylist(string filePath)
        {
            // The file is read again here rather than trusted from the tree, since it may have
            // vanished after the node was created.
            if (!File.Exists(filePath)) return;
            
            var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
            string artist = meta.Artist;
            string title = meta.Title;
            double durationMs = meta.DurationMs;

            // Fallbacks for poorly tagged files. An empty title becomes the file name without
            // extension, an empty artist becomes a placeholder, and a zero or negative duration is
            // measured from the audio itself.
            if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrWhiteSpace(artist)) artist = "Artista Desconocido";
            if (durationMs <= 0) durationMs = AudioMetadataHelper.GetAudioDurationMs(filePath);

            var newItem = new PlaylistItem
            {
                Title = title,
                Artist = artist,
                DurationMs = durationMs,
                TargetPath = filePath,
                ItemType = PlaylistItemType.Track
            };

            // Order matters: the item joins the queue, then scheduled air times are recalculated
            // from the time left on the current track. The next-track refresh is then started
            // without awaiting it, and delete-on-play availability is re-evaluated for the new
            // queue.
            _playlistManager.Queue.Add(newItem);
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            _ = _playout.RefreshNextTrackAsync();
            UpdateDeleteOnPlayAvailability();
        }

        // ── Solicitar modo de incorporación (Secuencial, Fijo o Antirepetición) de una carpeta ──
        private void AddFolderToPlaylistPrompt(string folderPath)
        {
            // A path that is not an existing directory is ignored without a prompt.
            if (!Directory.Exists(folderPath)) return;

            var dlg = new AddFolderModeDialog(folderPath)
            {
                Owner = this
            };

            // The dialog returns a fully configured playlist item, whose folder mode was chosen in
            // the dialog. Nothing is queued when the dialog is cancelled or produces no item.
            if (dlg.ShowDialog() == true && dlg.ConfiguredItem != null)
            {
                var cfgItem = dlg.ConfiguredItem;
                
                // The folder item is queued and air times are recalculated at once, before its
                // contents are prepared, so the queue updates without waiting for the folder scan.
                _playlistManager.Queue.Add(cfgItem);
                _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
                UpdateDeleteOnPlayAvailability();

                // Preparar y consolidar contenido en segundo plano
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Folder preparation runs on a thread-pool task. The next track is refreshed
                    // only after it finishes, so the refresh sees the prepared contents.
                    await _playlistManager.EnsureFolderPreparedAsync(cfgItem);
                    await _playout.RefreshNextTrackAsync();
                });
                // With auto DJ on, a refill is scheduled to follow the folder insertion.
                if (_rotationEngine.Rules.AutoDjEnabled) ScheduleAutoDjRefillAfterFolder();
            }
        }
        
        // ── Eventos de Drag & Drop para el árbol de carpetas e inicialización ──
        private void OnTreeMusicFoldersPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The press position is recorded with the same null reference used in the move
            // handler, so the two points can be subtracted directly.
            _treeDragStartPoint = e.GetPosition(null);
        }

        private void OnTreeMusicFoldersMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPoint = e.GetPosition(null);
                // The drag starts only when the pointer has moved further than the system minimum
                // drag distance on either axis, which keeps ordinary clicks from starting a drag.
                Vector diff = _treeDragStartPoint - currentPoint;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // The payload is the selected node's Tag, which may be a folder or an audio
                    // file path. The virtual stream root's Tag is not an existing path, so the
                    // drop handler skips it.
                    if (TreeMusicFolders.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string dirPath)
                    {
                        // The path is wrapped as a standard file-drop list, so the playlist drop
                        // target handles tree drags and drags from outside the application through
                        // the same code.
                        var dataObj = new DataObject(DataFormats.FileDrop, new string[] { dirPath });
                        DragDrop.DoDragDrop(TreeMusicFolders, dataObj, DragDropEffects.Copy);
                    }
                }
            }
        }

        private void OnPlaylistDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file-drop data is accepted, and only as a copy. Anything else shows the
                // no-drop cursor.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private async void OnPlaylistDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
                {
                    // Paths are handled in the order given. Each directory opens its own mode
                    // dialog, audio files are queued directly, and files with other extensions or
                    // paths that no longer exist are skipped without notice.
                    foreach (var p in paths)
                    {
                        if (Directory.Exists(p))
                        {
                            AddFolderToPlaylistPrompt(p);
                        }
                        else if (File.Exists(p))
                        {
                            string ext = Path.GetExtension(p);
                            if (_audioExtensions.Contains(ext))
                            {
                                AddSingleTrackToPlaylist(p);
                            }
                        }
                    }
                    
                    // One final refresh of the next track and delete-on-play state runs after the
                    // whole batch, once all paths have been processed.
                    await _playout.RefreshNextTrackAsync();
                    UpdateDeleteOnPlayAvailability();
                }
            }
        }
        
        // ── Reproducción inmediata desde el TreeView o explorador ──
        private async void PlayTrackImmediately(string filePath)
        {
            if (!File.Exists(filePath)) return;
            
            // A library record is preferred so stored data from the database is used. Otherwise a
            // track is built from the file with the same fallbacks as queueing, and FileName is
            // also set.
            var track = await _db.GetTrackByPathAsync(filePath);
            
            if (track == null)
            {
                var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
                track = new TrackItem
                {
                    FilePath = filePath,
                    Artist = !string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : "Artista Desconocido",
                    Title = string.IsNullOrWhiteSpace(meta.Title) ? Path.GetFileNameWithoutExtension(filePath) : meta.Title,
                    DurationMs = meta.DurationMs > 0 ? meta.DurationMs : AudioMetadataHelper.GetAudioDurationMs(filePath),
                    FileName = Path.GetFileName(filePath)
                };
            }
            
            // Playback goes straight to the playout engine and the queue is not changed.
            await _playout.PlayTrackDirectAsync(track);
        }
        
        // ── Audición interna del explorador de archivos (CUE) ──
        private void CueTrackPfl(string filePath)
        {
            if (!File.Exists(filePath)) return;
            
            // Acts as a toggle: if any audition is running, including one for a different file,
            // this click only stops it. A second click is needed to start a preview of this file.
            if (_audioEngine.IsAuditioning)
            {
                _audioEngine.StopAudition();
            }
            else
            {
                // Starts the audition of this file with both numeric arguments set to 0.
                _audioEngine.PlayAudition(filePath, 0, 0);
            }
        }

        // ── Abrir editor de CUE desde el explorador de archivos (TreeView) ──
        private async void OpenCueEditorForPath(string filePath)
        {
            if (!File.Exists(filePath)) return;
            
            // Resolves the track the same way as immediate playback, so the editor gets the
            // library record when one exists.
            var track = await _db.GetTrackByPathAsync(filePath);
            
            if (track == null)
            {
                var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
                track = new TrackItem
                {
                    FilePath = filePath,
                    Artist = !string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : "Artista Desconocido",
                    Title = string.IsNullOrWhiteSpace(meta.Title) ? Path.GetFileNameWithoutExtension(filePath) : meta.Title,
                    DurationMs = meta.DurationMs > 0 ? meta.DurationMs : AudioMetadataHelper.GetAudioDurationMs(filePath),
                    FileName = Path.GetFileName(filePath)
                };
            }
            
            var cueEditor = new CueEditorWindow(track)
            {
                Owner = this
            };
            
            // The editor is modal over the main window, so this method resumes only after it
            // closes.
            cueEditor.ShowDialog();
        }

        // ── Selección de categorías de audio para gestionar carpetas SW, JG, SP e ID ──
        private void OnAudioCategoryTabChanged(object sender, RoutedEventArgs e)
        {
            // Radio button Checked events can fire while the XAML is still loading, before the
            // window is initialised or every button field is assigned. Those early calls are
            // ignored.
            if (!_isWindowInitialized || RbCatMusic == null || RbCatSweeper == null || 
                RbCatJingles == null || RbCatSeparators == null || RbCatId == null) return;

            // The first checked button in this order wins, and Music is the fallback when none of
            // the others is checked. RbCatStream is null-checked inline because it is not part of
            // the guard above.
            if (RbCatSweeper.IsChecked == true) _activeAudioCategory = RadioAudioCategory.Sweeper;
            else if (RbCatJingles.IsChecked == true) _activeAudioCategory = RadioAudioCategory.Jingle;
            else if (RbCatSeparators.IsChecked == true) _activeAudioCategory = RadioAudioCategory.Separator;
            else if (RbCatId.IsChecked == true) _activeAudioCategory = RadioAudioCategory.StationId;
            else if (RbCatStream?.IsChecked == true) _activeAudioCategory = RadioAudioCategory.Stream;
            else _activeAudioCategory = RadioAudioCategory.Music;

            // Actualizar textos dinámicamente de acuerdo al idioma activo
            bool isEs = LocalizationService.Instance.IsSpanish;
            string catName = _activeAudioCategory switch
            {
                RadioAudioCategory.Sweeper => "SW (Sweepers)",
                RadioAudioCategory.Jingle => "JG (Jingles)",
                RadioAudioCategory.Separator => isEs ? "SP (Separadores)" : "SP (Separators)",
                RadioAudioCategory.StationId => isEs ? "ID (Identificaciones)" : "ID (Station IDs)",
                RadioAudioCategory.Stream => isEs ? "Stream (Radios en Vivo)" : "Stream (Live Streams)",
                _ => isEs ? "Música" : "Music"
            };
            
            if (TxtSearchLibraryPlaceholder != null)
            {
                string fmt = LocalizationService.Instance.GetString("Library_Search_Placeholder", "🔍 Buscar {0}...");
                // The localized format's {0} gets the lowercased label. For example, with the
                // default format and Jingles active, "JG (Jingles)" gives "🔍 Buscar jg
                // (jingles)...".
                TxtSearchLibraryPlaceholder.Text = string.Format(fmt, catName.ToLower());
            }
            if (BtnSelectCategoryFolder != null)
            {
                BtnSelectCategoryFolder.ToolTip = _activeAudioCategory == RadioAudioCategory.Stream 
                    ? (isEs ? "Añadir una nueva estación de radio streaming..." : "Add a new streaming radio station...")
                    : (isEs ? $"Elegir o cambiar la carpeta raíz de {catName}" : $"Choose or change the root folder for {catName}");
            }

            // Comprobar si la carpeta asociada a esta categoría ya está configurada globalmente en AppStationSettings
            if (_activeAudioCategory == RadioAudioCategory.Stream)
            {
                // ÁRBOL ESPECIAL PARA RADIOS STREAMING: Como categoría virtual de base de datos (no carpeta física)
                TreeMusicFolders.Items.Clear();
                // Stream has no folder on disk. The tree shows one virtual root tagged
                // "STREAM_ROOT", and the library grid is filled with stations from the database.
                string streamingRootLabel = isEs ? "🌐 Radios Streaming Guardadas" : "🌐 Saved Streaming Radios";
                var streamNode = CreateFolderTreeItem(streamingRootLabel, "STREAM_ROOT", false);
                TreeMusicFolders.Items.Add(streamNode);
                streamNode.IsSelected = true;
                
                // Cargar emisoras en la tabla derecha (DgLibrary)
                LoadStreamStationsLibraryAsync();
                UpdateCategoryFolderDisplay();
                return;
            }

            // A saved folder is used only if it still exists on disk. A missing or moved folder is
            // treated as unassigned, and the tree and grid are cleared.
            string savedPath = AppStationSettings.GetCategoryFolder(_activeAudioCategory);
            if (!string.IsNullOrWhiteSpace(savedPath) && Directory.Exists(savedPath))
            {
                LoadFolderTree(savedPath);
            }
            else
            {
                // No hay carpeta asignada: limpiar vistas de forma limpia
                TreeMusicFolders.Items.Clear();
                DgLibrary.ItemsSource = null;
                UpdateCategoryFolderDisplay();
            }
        }

        private async void LoadStreamStationsLibraryAsync()
        {
            try
            {
                // The grid is rebound to the shared collection only when it points elsewhere, for
                // example after the no-folder branch set it to null.
                if (DgLibrary.ItemsSource != _libraryTracks)
                {
                    DgLibrary.ItemsSource = _libraryTracks;
                }
                // The collection is cleared before the await, so the grid stays empty while the
                // stations load and is then filled one item at a time on the UI thread.
                _libraryTracks.Clear();
                var streamStations = await _db.GetStreamStationsAsync();
                foreach (var track in streamStations)
                {
                    _libraryTracks.Add(track);
                }
            }
            catch (Exception ex)
            {
                // Any database error is shown instead of escaping this async void method.
                MessageBox.Show(this, "No se pudieron cargar las emisoras de radio: " + ex.Message, "Radio Streaming", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnSelectMusicFolderClick(object sender, RoutedEventArgs e)
        {
            // For streams, the folder button adds a new internet station instead of choosing a
            // folder.
            if (_activeAudioCategory == RadioAudioCategory.Stream)
            {
                OnAddInternetStreamClick(sender, e);
                return;
            }

            string catName = _activeAudioCategory switch
            {
                RadioAudioCategory.Sweeper => "Sweepers (SW)",
                RadioAudioCategory.Jingle => "Jingles (JG)",
                RadioAudioCategory.Separator => "Separadores (SP)",
                RadioAudioCategory.StationId => "Identificaciones (ID)",
                _ => "Música"
            };

            var dlg = new OpenFolderDialog
            {
                Title = $"Seleccionar carpeta raíz de {catName}"
            };

            if (dlg.ShowDialog(this) == true)
            {
                // The choice is saved for the active category before the tree loads, so later
                // category switches find it.
                AppStationSettings.SetCategoryFolder(_activeAudioCategory, dlg.FolderName);
                LoadFolderTree(dlg.FolderName);
                
                // Incorporar archivos físicos a la base de datos en segundo plano de inmediato
                string folderToIndex = dlg.FolderName;
                // Indexing runs on a thread-pool task with no await, so the tree appears at once
                // while the database fills in the background.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // This set ignores case, so ".MP3" and ".mp3" both match.
                        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma"
                        };
                        
                        int count = 0;
                        // The recursive enumeration is lazy and skips unreadable subfolders, so
                        // the rest of the tree is still indexed.
                        foreach (var file in Directory.EnumerateFiles(folderToIndex, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                        {
                            string ext = Path.GetExtension(file);
                            if (extensions.Contains(ext))
                            {
                                // Solo indexar archivos que NO están ya en la base de datos
                                var existing = await _db.GetTrackByPathAsync(file);
                                // Paths already in the database are left untouched, so choosing
                                // the same folder again only adds files that are new since the
                                // last scan.
                                if (existing == null)
                                {
                                    (string artist, string title, double durationMs) = AudioMetadataHelper.ReadAudioMetadata(file);
                                    var newTrack = new TrackItem
                                    {
                                        FilePath = file,
                                        FileName = Path.GetFileName(file),
                                        Artist = !string.IsNullOrWhiteSpace(artist) ? artist : "Artista Desconocido",
                                        Title = !string.IsNullOrWhiteSpace(title) ? title : Path.GetFileNameWithoutExtension(file),
                                        DurationMs = durationMs,
                                        DateAddedUtc = DateTime.UtcNow
                                    };
                                    
                                    // Each new file is written as its own upsert, with the artist
                                    // and title fallbacks and the current UTC time as its added
                                    // date.
                                    await _db.UpsertTrackAsync(newTrack);
                                    count++;
                                    
                                    // After every 15 new tracks the loop pauses briefly. For
                                    // example, a folder with 45 new files pauses three times,
                                    // giving the database and other work room.
                                    if (count % 15 == 0)
                                    {
                                        await System.Threading.Tasks.Task.Delay(5); // Yield
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Each quick-insert handler differs only in the category, the label text and the toolbar
        /// button it passes to the shared prompt-and-insert routine.
        /// </summary>
        private void OnInsertSweeperClick(object sender, RoutedEventArgs e)
        {
            PromptAndInsertCategoryAudio(RadioAudioCategory.Sweeper, "Sweeper", BtnQuickSW);
        }

        private void OnInsertJingleClick(object sender, RoutedEventArgs e)
        {
            PromptAndInsertCategoryAudio(RadioAudioCategory.Jingle, "Jingle", BtnQuickJingle);
        }

        private void OnInsertSeparatorClick(object sender, RoutedEventArgs e)
        {
            PromptAndInsertCategoryAudio(RadioAudioCategory.Separator, "Separador", BtnQuickSP);
        }

        private void OnInsertStationIdClick(object sender, RoutedEventArgs e)
        {
            PromptAndInsertCategoryAudio(RadioAudioCategory.StationId, "Identificación (ID)", BtnQuickID);
        }
    }
}
