/*
 * Loads a ZaraRadio event file (.evt) or playlist (.lst) through the migration service and repairs
 * the file paths of the parsed entries against folders on this machine. It then passes the events
 * to the service's commercial block import, or converts the playlist items and places them in the
 * playout queue, either replacing it or appending. Each load replaces one of the two lists held in
 * fields, and that list is bound directly to its grid. The relocation handlers change the items in
 * place and then refresh the summary text and the grid. Path repair tries a fixed order of
 * candidates for each unfound entry and keeps the first one that exists on disk. The event import
 * uses the prefix pair recorded when the list was parsed, not the current text boxes.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using alreTia.Services;

namespace alreTia
{
    /// <summary>
    /// Asistente gráfico para la migración e importación directa de programaciones de ZaraRadio (.evt y .lst).
    /// Permite cargar archivos, reasignar masivamente rutas de cuñas/canciones y confirmar la inyección en base de datos o cola de emisión.
    /// </summary>
    public partial class ZaraMigrationWindow : Window
    {
        /// <summary>
        /// Events from the last .evt file that parsed without error. Each load replaces the whole
        /// list, while relocation edits each item's TargetPath and FileExists in place. The list is
        /// also the event grid's ItemsSource, so the grid needs a refresh after those edits.
        /// </summary>
        private List<ZaraEventItem> _loadedEvents = new List<ZaraEventItem>();
        /// <summary>
        /// Entries from the last .lst file that parsed without error. Relocation edits their
        /// RawPath and Exists, and a single manual pick also edits DisplayTitle.
        /// </summary>
        private List<ZaraPlaylistItem> _loadedPlaylistItems = new List<ZaraPlaylistItem>();
        /// <summary>
        /// The prefixes the loaded events were parsed with; the import rewrites the entries of their
        /// lists with the same pair.
        /// </summary>
        private string _loadedOriginalPrefix = string.Empty;
        /// <summary>
        /// Both prefixes are assigned only after the parse returns. If a parse throws, the previous
        /// pair is kept and still matches the previous list.
        /// </summary>
        private string _loadedNewPrefix = string.Empty;

        public ZaraMigrationWindow()
        {
            InitializeComponent();
        }

        #region EVT Migration Handlers

        /// <summary>
        /// The new-prefix box is filled with the file's folder before loading, because
        /// LoadEventsFileAsync reads both prefix boxes when it parses.
        /// </summary>
        private async void OnBrowseEvtClick(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo de eventos o pauta de ZaraRadio",
                Filter = "Archivos de Eventos ZaraRadio (*.evt)|*.evt|Todos los archivos (*.*)|*.*",
                CheckFileExists = true
            };

            if (openFileDialog.ShowDialog(this) == true)
            {
                TxtEvtFilePath.Text = openFileDialog.FileName;
                
                // Proponer prefijo destino por defecto sugiriendo la unidad/carpeta del archivo .evt
                string directory = Path.GetDirectoryName(openFileDialog.FileName);
                // A path with no folder part leaves whatever prefix text was already in the box.
                if (!string.IsNullOrEmpty(directory))
                {
                    TxtEvtNewPrefix.Text = directory;
                }
                
                await LoadEventsFileAsync(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Does nothing beyond a notice until events are loaded. The chosen folder is also copied
        /// into the new-prefix box, which only matters for a later reload. Relocation itself uses
        /// the folder directly.
        /// </summary>
        private async void OnSelectEvtDriveOrFolderClick(object sender, RoutedEventArgs e)
        {
            if (_loadedEvents.Count == 0)
            {
                MessageBox.Show(this, "Primero debe cargar un archivo .evt de ZaraRadio para poder reasignar sus rutas.", "Atención", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var areaDialog = new OpenFolderDialog
            {
                Title = "Seleccionar carpeta o disco donde están las cuñas y eventos de ZaraRadio"
            };

            if (areaDialog.ShowDialog(this) == true)
            {
                string selectedFolder = areaDialog.FolderName;
                TxtEvtNewPrefix.Text = selectedFolder;
                
                await RelocateEventsToFolderAsync(selectedFolder);
            }
        }

        /// <summary>
        /// Returns without a message for a blank or missing folder. For each event not already on
        /// disk, the candidates are tried in this order: the file name directly under the root,
        /// then the remainder after the common prefix placed under the root, then a file-name
        /// lookup in the scanned tree. Example: with TargetPath D:\Zara\Cunas\a.mp3, prefix
        /// D:\Zara\ and root E:\Radio, it tries E:\Radio\a.mp3 and then E:\Radio\Cunas\a.mp3.
        /// Events that match nothing keep their path and their flag.
        /// </summary>
        private async Task RelocateEventsToFolderAsync(string targetRoot)
        {
            if (string.IsNullOrWhiteSpace(targetRoot) || !Directory.Exists(targetRoot)) return;

            TxtEvtSummary.Text = "Buscando y reasignando rutas en la carpeta seleccionada...";

            // The items are read and changed on a worker thread. The text box is written through
            // Dispatcher.Invoke, and the grid is refreshed only after the await has returned.
            await Task.Run(() =>
            {
                // Detectar prefijo común
                string commonPrefix = DetectCommonPrefix(_loadedEvents.Select(ev => ev.TargetPath));
                // The prefix is computed from the paths as they stand, including ones already
                // found. It is written to the original-prefix box only when one was found.
                if (!string.IsNullOrEmpty(commonPrefix))
                {
                    Dispatcher.Invoke(() => TxtEvtOriginalPrefix.Text = commonPrefix);
                }

                // Catálogo de archivos
                var localFilesDict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                // The catalog maps a file name to a full path, ignoring case, and covers files
                // only. If enumeration throws, the scan stops and keeps the names collected so
                // far.
                try
                {
                    // The search goes at most three folder levels below the root, and folders that
                    // cannot be opened are skipped.
                    var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
                    foreach (var file in Directory.EnumerateFiles(targetRoot, "*.*", options))
                    {
                        string fName = Path.GetFileName(file);
                        // When the same name appears in several subfolders, the first one
                        // enumerated wins and later ones are ignored.
                        if (!localFilesDict.ContainsKey(fName))
                        {
                            localFilesDict[fName] = file;
                        }
                    }
                }
                catch { }

                // Reasignar de forma inteligente
                foreach (var ev in _loadedEvents)
                {
                    // A path that already exists, as a file or a folder, is only marked found and
                    // is not moved.
                    if (File.Exists(ev.TargetPath) || Directory.Exists(ev.TargetPath))
                    {
                        ev.FileExists = true;
                        continue;
                    }

                    // A path that ends in a separator has an empty file name. The length check
                    // below keeps Path.Combine from returning the root itself, which always exists
                    // and would be taken as a match.
                    string origFileName = Path.GetFileName(ev.TargetPath);

                    // 1. Reemplazo directo de prefijo
                    string directSub = Path.Combine(targetRoot, origFileName);
                    if (origFileName.Length > 0 && (File.Exists(directSub) || Directory.Exists(directSub)))
                    {
                        ev.TargetPath = directSub;
                        ev.FileExists = true;
                        continue;
                    }

                    // 2. Prefijo relativo
                    if (!string.IsNullOrEmpty(commonPrefix) && ev.TargetPath.StartsWith(commonPrefix, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Leading separators are stripped because Path.Combine returns only the
                        // second part when that part starts with one, which would drop the target
                        // root.
                        var relative = ev.TargetPath.Substring(commonPrefix.Length).TrimStart('\\', '/');
                        string relSub = Path.Combine(targetRoot, relative);
                        if (File.Exists(relSub) || Directory.Exists(relSub))
                        {
                            ev.TargetPath = relSub;
                            ev.FileExists = true;
                            continue;
                        }
                    }

                    // 3. Búsqueda por nombre exacto en el árbol
                    if (localFilesDict.TryGetValue(origFileName, out var foundFile))
                    {
                        // This is the last resort: an exact name match anywhere in the scanned
                        // tree, even if the file sits in an unrelated subfolder.
                        ev.TargetPath = foundFile;
                        ev.FileExists = true;
                        continue;
                    }
                }
            });

            RefreshEvtSummary();
            DgZaraEvents.Items.Refresh();
            
            // The count includes events that were already found before this relocation ran.
            int found = _loadedEvents.Count(ev => ev.FileExists);
            MessageBox.Show(this, $"Reasignación completada.\n\nSe localizaron {found} de {_loadedEvents.Count} archivos en la ruta:\n{targetRoot}", "Rutas Actualizadas", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The event comes from the clicked element's Tag. After the user picks a file in a
        /// different folder, other unfound events under the old folder can be moved with their
        /// subpaths kept. Example: old C:\Zara\Cunas\x.mp3, picked E:\Audio\x.mp3, and another
        /// event C:\Zara\Cunas\Ene\y.mp3 becomes E:\Audio\Ene\y.mp3, but only if that path exists.
        /// </summary>
        private async void OnLocateIndividualEvtFileClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ZaraEventItem ev)
            {
                string searchName = Path.GetFileName(ev.TargetPath);
                var openFileDialog = new OpenFileDialog
                {
                    Title = $"Localizar archivo para el evento de las {ev.TimeString}",
                    FileName = searchName,
                    Filter = "Archivos de Lista/Audio (*.lst;*.mp3;*.wav;*.ogg)|*.lst;*.mp3;*.wav;*.ogg|Todos los archivos (*.*)|*.*",
                    CheckFileExists = true
                };

                if (openFileDialog.ShowDialog(this) == true)
                {
                    string oldPath = ev.TargetPath;
                    string newPath = openFileDialog.FileName;
                    ev.TargetPath = newPath;
                    // The dialog's CheckFileExists is the only existence check for the picked
                    // path.
                    ev.FileExists = true;

                    // Smart multi-file prompt
                    string oldDir = Path.GetDirectoryName(oldPath);
                    string newDir = Path.GetDirectoryName(newPath);
                    
                    // No bulk offer is made when either folder is empty or both are the same
                    // folder, compared ignoring case.
                    if (!string.IsNullOrEmpty(oldDir) && !string.IsNullOrEmpty(newDir) && !oldDir.Equals(newDir, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The event just located is already marked found, so it is excluded from
                        // this count. The same filter is reused below, so the count matches the
                        // items offered for relocation. The trailing separator keeps a sibling
                        // folder that only shares its leading characters out.
                        string oldDirPrefix = oldDir.EndsWith("\\") ? oldDir : oldDir + "\\";
                        int othersInOldDir = _loadedEvents.Count(x => !x.FileExists && x.TargetPath.StartsWith(oldDirPrefix, System.StringComparison.OrdinalIgnoreCase));
                        if (othersInOldDir > 0)
                        {
                            var prompt = MessageBox.Show(
                                this,
                                $"Se han detectado otros {othersInOldDir} eventos que apuntaban a la carpeta:\n{oldDir}\n\n¿Desea reasignarlos automáticamente a la nueva carpeta:\n{newDir}?",
                                "Reasignar Carpeta Completa",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question);

                            if (prompt == MessageBoxResult.Yes)
                            {
                                foreach (var item in _loadedEvents.Where(x => !x.FileExists && x.TargetPath.StartsWith(oldDirPrefix, System.StringComparison.OrdinalIgnoreCase)))
                                {
                                    // Cutting at the old folder's length leaves a leading
                                    // separator, and the trim removes it before Combine.
                                    var relative = item.TargetPath.Substring(oldDir.Length).TrimStart('\\', '/');
                                    string relocated = Path.Combine(newDir, relative);
                                    // Events whose moved path does not exist keep their old path
                                    // and stay unfound.
                                    if (File.Exists(relocated) || Directory.Exists(relocated))
                                    {
                                        item.TargetPath = relocated;
                                        item.FileExists = true;
                                    }
                                }
                            }
                        }
                    }
                    
                    RefreshEvtSummary();
                    DgZaraEvents.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Parses the file named in the path box again with the current prefix boxes. Because the
        /// list is replaced, every relocation made in memory is lost.
        /// </summary>
        private async void OnReapplyEvtPrefixClick(object sender, RoutedEventArgs e)
        {
            string filePath = TxtEvtFilePath.Text.Trim();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                MessageBox.Show(this, "Primero debe seleccionar un archivo .evt válido.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await LoadEventsFileAsync(filePath);
        }

        /// <summary>
        /// The import button is disabled during the parse and re-enabled only when at least one
        /// event loaded. If parsing throws, the previous list and prefixes stay, but the button
        /// remains disabled until a later load succeeds.
        /// </summary>
        private async Task LoadEventsFileAsync(string filePath)
        {
            try
            {
                string origPrefix = TxtEvtOriginalPrefix.Text.Trim();
                string newPrefix = TxtEvtNewPrefix.Text.Trim();

                TxtEvtSummary.Text = "Analizando estructura binaria del archivo .evt de ZaraRadio...";
                BtnImportEvt.IsEnabled = false;

                // The prefix pair goes to the parser and is then stored. The import later receives
                // the same pair even if the boxes are edited afterwards.
                _loadedEvents = await ZaraRadioMigrationService.Instance.ParseZaraEventsFileAsync(filePath, origPrefix, newPrefix);
                _loadedOriginalPrefix = origPrefix;
                _loadedNewPrefix = newPrefix;

                // Intento de ubicación local automática en la carpeta de origen
                string dir = Path.GetDirectoryName(filePath);
                // Only unfound events are tried here, so paths that already resolved are left
                // alone.
                if (!string.IsNullOrEmpty(dir))
                {
                    // Only the file name is tried, inside the folder that holds the .evt file.
                    // Subfolders are not searched here, and a path with no file name is not tried.
                    foreach (var item in _loadedEvents.Where(e => !e.FileExists))
                    {
                        string fallbackPath = Path.Combine(dir, Path.GetFileName(item.TargetPath));
                        if (Path.GetFileName(item.TargetPath).Length > 0 && (File.Exists(fallbackPath) || Directory.Exists(fallbackPath)))
                        {
                            item.TargetPath = fallbackPath;
                            item.FileExists = true;
                        }
                    }
                }

                // Detectar prefijo común automáticamente
                string detectedPref = DetectCommonPrefix(_loadedEvents.Select(e => e.TargetPath));
                if (!string.IsNullOrEmpty(detectedPref))
                {
                    TxtEvtOriginalPrefix.Text = detectedPref;
                }

                // Clearing ItemsSource first makes the grid drop its old binding before the new
                // list is attached.
                DgZaraEvents.ItemsSource = null;
                DgZaraEvents.ItemsSource = _loadedEvents;
                
                RefreshEvtSummary();
                BtnImportEvt.IsEnabled = _loadedEvents.Count > 0;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, $"Error al leer el archivo .evt de ZaraRadio:\n{ex.Message}", "Error de Lectura", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtEvtSummary.Text = "Ocurrió un error al procesar el archivo .evt.";
            }
        }

        /// <summary>
        /// Example: with 10 events of which 7 have FileExists set, the summary reports 7 existing
        /// and 3 not found.
        /// </summary>
        private void RefreshEvtSummary()
        {
            int total = _loadedEvents.Count;
            int found = _loadedEvents.Count(ev => ev.FileExists);
            int notFound = total - found;
            TxtEvtSummary.Text = $"Se encontraron {total} eventos programados. {found} archivos existen en disco, {notFound} no encontrados.";
        }

        /// <summary>
        /// Asks for confirmation, then hands the whole list and the recorded prefix pair to the
        /// service. The reported number is the service's return value, which can differ from the
        /// loaded count. The button is re-enabled in finally, whatever the outcome.
        /// </summary>
        private async void OnImportEvtToDatabaseClick(object sender, RoutedEventArgs e)
        {
            if (_loadedEvents.Count == 0) return;

            var confirm = MessageBox.Show(
                this,
                $"Se van a importar {_loadedEvents.Count} bloques de pauta comercial a la base de datos de almeRen Studio Radio.\n\n" +
                "Si los bloques apuntan a archivos de listas (.lst) de cuñas, cada cuña será registrada y asignada al bloque automáticamente.\n\n¿Desea continuar con la importación?",
                "Confirmar Importación de Pauta ZaraRadio",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                BtnImportEvt.IsEnabled = false;
                TxtEvtSummary.Text = "Importando bloques comerciales a la base de datos...";

                int imported = await ZaraRadioMigrationService.Instance.ImportEventsToCommercialBlocksAsync(_loadedEvents, _loadedOriginalPrefix, _loadedNewPrefix);

                TxtEvtSummary.Text = $"¡Migración exitosa! Se importaron {imported} bloques comerciales.";
                MessageBox.Show(this, $"¡La migración de eventos se completó exitosamente!\n\nSe importaron {imported} bloques comerciales con sus días, horarios y cuñas correspondientes.", "Migración Completada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, $"Error al guardar los eventos en la base de datos:\n{ex.Message}", "Error de Importación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnImportEvt.IsEnabled = true;
            }
        }

        #endregion

        #region LST Playlist Migration Handlers

        /// <summary>
        /// Unlike the event side, loading a playlist involves no prefix boxes.
        /// </summary>
        private async void OnBrowseLstClick(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Seleccionar lista de reproducción de ZaraRadio",
                Filter = "Listas de ZaraRadio (*.lst)|*.lst|Todos los archivos (*.*)|*.*",
                CheckFileExists = true
            };

            if (openFileDialog.ShowDialog(this) == true)
            {
                TxtLstFilePath.Text = openFileDialog.FileName;
                await LoadPlaylistFileAsync(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// The chosen folder is passed straight to relocation and is not shown in any text box.
        /// </summary>
        private async void OnSelectLstDriveOrFolderClick(object sender, RoutedEventArgs e)
        {
            if (_loadedPlaylistItems.Count == 0)
            {
                MessageBox.Show(this, "Primero debe cargar un archivo .lst de ZaraRadio para poder reasignar su música.", "Atención", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var areaDialog = new OpenFolderDialog
            {
                Title = "Seleccionar carpeta o disco donde están las canciones y rotaciones"
            };

            if (areaDialog.ShowDialog(this) == true)
            {
                string selectedFolder = areaDialog.FolderName;
                await RelocatePlaylistToFolderAsync(selectedFolder);
            }
        }

        /// <summary>
        /// The prefix is computed only from track and folder-rotation entries, since other types
        /// carry no usable path. There are only two steps, the direct name and the relative
        /// remainder, with no tree scan. Entries already marked Exists, time announcements and stop
        /// markers are skipped. Every other type is tried.
        /// </summary>
        private async Task RelocatePlaylistToFolderAsync(string musicRoot)
        {
            if (string.IsNullOrWhiteSpace(musicRoot) || !Directory.Exists(musicRoot)) return;

            TxtLstSummary.Text = "Buscando y reasignando pistas en la carpeta seleccionada...";

            await Task.Run(() =>
            {
                // Detectar prefijo común para pistas y rotaciones
                string commonPrefix = DetectCommonPrefix(_loadedPlaylistItems
                    .Where(it => it.ItemType == alreTia.Models.PlaylistItemType.Track || it.ItemType == alreTia.Models.PlaylistItemType.FolderRandom || it.ItemType == alreTia.Models.PlaylistItemType.FolderSequential)
                    .Select(it => it.RawPath));

                foreach (var item in _loadedPlaylistItems)
                {
                    // Exists is taken as it stands and is not checked on disk again, unlike the
                    // event relocation.
                    if (item.Exists) continue;
                    if (item.ItemType == alreTia.Models.PlaylistItemType.TimeAnnouncement || item.ItemType == alreTia.Models.PlaylistItemType.StopMarker) continue;

                    string origFileName = Path.GetFileName(item.RawPath);

                    // 1. Reemplazo directo
                    string directSub = Path.Combine(musicRoot, origFileName);
                    if (origFileName.Length > 0 && (File.Exists(directSub) || Directory.Exists(directSub)))
                    {
                        item.RawPath = directSub;
                        item.Exists = true;
                        continue;
                    }

                    // 2. Prefijo relativo
                    if (!string.IsNullOrEmpty(commonPrefix) && item.RawPath.StartsWith(commonPrefix, System.StringComparison.OrdinalIgnoreCase))
                    {
                        var relative = item.RawPath.Substring(commonPrefix.Length).TrimStart('\\', '/');
                        string relSub = Path.Combine(musicRoot, relative);
                        if (File.Exists(relSub) || Directory.Exists(relSub))
                        {
                            item.RawPath = relSub;
                            item.Exists = true;
                            continue;
                        }
                    }
                }
            });

            RefreshLstSummary();
            DgZaraPlaylist.Items.Refresh();
            
            // Time announcements and stop markers count as located, which matches
            // RefreshLstSummary.
            int found = _loadedPlaylistItems.Count(it => it.Exists || it.ItemType == alreTia.Models.PlaylistItemType.TimeAnnouncement || it.ItemType == alreTia.Models.PlaylistItemType.StopMarker);
            MessageBox.Show(this, $"Reasignación completada.\n\nSe localizaron {found} de {_loadedPlaylistItems.Count} pistas y rotaciones en:\n{musicRoot}", "Canciones Reasignadas", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Also sets the shown title to the picked file's name without its extension.
        /// </summary>
        private void OnLocateIndividualLstFileClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ZaraPlaylistItem item)
            {
                string searchName = Path.GetFileName(item.RawPath);
                var openFileDialog = new OpenFileDialog
                {
                    Title = $"Localizar archivo para la pista: {item.DisplayTitle}",
                    FileName = searchName,
                    Filter = "Archivos de Audio (*.mp3;*.wav;*.ogg;*.flac;*.aac)|*.mp3;*.wav;*.ogg;*.flac;*.aac|Todos los archivos (*.*)|*.*",
                    CheckFileExists = true
                };

                if (openFileDialog.ShowDialog(this) == true)
                {
                    item.RawPath = openFileDialog.FileName;
                    item.Exists = true;
                    item.DisplayTitle = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                    RefreshLstSummary();
                    DgZaraPlaylist.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Parses with no prefixes. The folder fallback covers only Track entries and accepts files
        /// only, not folders. Both queue buttons are disabled during the parse and re-enabled only
        /// when items loaded.
        /// </summary>
        private async Task LoadPlaylistFileAsync(string filePath)
        {
            try
            {
                TxtLstSummary.Text = "Leyendo pistas y rotaciones de la lista de ZaraRadio...";
                BtnLoadLst.IsEnabled = false;
                BtnAppendLst.IsEnabled = false;

                _loadedPlaylistItems = await ZaraRadioMigrationService.Instance.ParseZaraPlaylistFileAsync(filePath, null, null);

                // Intento de ubicación local automática en la carpeta de origen
                string dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    foreach (var item in _loadedPlaylistItems.Where(i => !i.Exists && i.ItemType == alreTia.Models.PlaylistItemType.Track))
                    {
                        string fallbackPath = Path.Combine(dir, Path.GetFileName(item.RawPath));
                        if (File.Exists(fallbackPath))
                        {
                            item.RawPath = fallbackPath;
                            item.Exists = true;
                        }
                    }
                }

                DgZaraPlaylist.ItemsSource = null;
                DgZaraPlaylist.ItemsSource = _loadedPlaylistItems;
                
                RefreshLstSummary();
                BtnLoadLst.IsEnabled = _loadedPlaylistItems.Count > 0;
                BtnAppendLst.IsEnabled = _loadedPlaylistItems.Count > 0;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, $"Error al leer la lista de ZaraRadio:\n{ex.Message}", "Error de Lectura", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtLstSummary.Text = "Error al procesar el archivo de lista.";
            }
        }

        /// <summary>
        /// Example: with 12 entries, 2 time announcements and 8 existing tracks, found is 10 and
        /// not found is 2.
        /// </summary>
        private void RefreshLstSummary()
        {
            int total = _loadedPlaylistItems.Count;
            int found = _loadedPlaylistItems.Count(it => it.Exists || it.ItemType == alreTia.Models.PlaylistItemType.TimeAnnouncement || it.ItemType == alreTia.Models.PlaylistItemType.StopMarker);
            int notFound = total - found;
            TxtLstSummary.Text = $"Se identificaron {total} elementos. {found} válidos/encontrados, {notFound} no localizados.";
        }

        /// <summary>
        /// Replaces the active queue with the converted items. If conversion yields nothing, it
        /// warns and leaves the queue untouched. Otherwise each item is marked Scheduled, the
        /// playlist is renamed, listeners are notified, folder preparation starts in the background
        /// and the next-track refresh is requested. The window then closes.
        /// </summary>
        private void OnLoadLstToQueueClick(object sender, RoutedEventArgs e)
        {
            if (_loadedPlaylistItems.Count == 0) return;

            var almerenItems = ZaraRadioMigrationService.Instance.ConvertToAlmerenPlaylistItems(_loadedPlaylistItems);
            if (almerenItems.Count == 0)
            {
                MessageBox.Show(this, "No se encontraron elementos válidos para cargar en la cola.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Empty or blank path text gives an empty name, which falls back to the default title.
            string playlistTitle = Path.GetFileNameWithoutExtension(TxtLstFilePath.Text);
            if (string.IsNullOrWhiteSpace(playlistTitle)) playlistTitle = "Lista ZaraRadio";

            // Clearing and refilling happen inside a single RunOnUi call, and the name is set
            // there too.
            PlaylistManagerService.Instance.RunOnUi(() =>
            {
                var queue = PlaylistManagerService.Instance.Queue;
                queue.Clear();
                foreach (var it in almerenItems)
                {
                    it.PlayState = alreTia.Models.ItemPlayState.Scheduled;
                    queue.Add(it);
                }
                PlaylistManagerService.Instance.SetPlaylistName(playlistTitle);
            });

            PlaylistManagerService.Instance.NotifyQueueModified();
            // Folder preparation is started and not awaited, so the window closes without waiting
            // for it.
            Task.Run(() => PlaylistManagerService.Instance.EnsureAllFoldersPreparedAsync());
            PlayoutController.Instance.RefreshNextTrackAsync();

            MessageBox.Show(this, $"Se cargaron {almerenItems.Count} elementos en la cola de emisión reemplazando la lista activa.", "Lista Cargada", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        /// <summary>
        /// Same flow as replacing the queue, but nothing is cleared and the playlist name is left
        /// as it was.
        /// </summary>
        private void OnAppendLstToQueueClick(object sender, RoutedEventArgs e)
        {
            if (_loadedPlaylistItems.Count == 0) return;

            var almerenItems = ZaraRadioMigrationService.Instance.ConvertToAlmerenPlaylistItems(_loadedPlaylistItems);
            if (almerenItems.Count == 0)
            {
                MessageBox.Show(this, "No se encontraron elementos válidos para agregar a la cola.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PlaylistManagerService.Instance.RunOnUi(() =>
            {
                var queue = PlaylistManagerService.Instance.Queue;
                foreach (var it in almerenItems)
                {
                    it.PlayState = alreTia.Models.ItemPlayState.Scheduled;
                    queue.Add(it);
                }
            });

            PlaylistManagerService.Instance.NotifyQueueModified();
            Task.Run(() => PlaylistManagerService.Instance.EnsureAllFoldersPreparedAsync());
            PlayoutController.Instance.RefreshNextTrackAsync();

            MessageBox.Show(this, $"Se añadieron {almerenItems.Count} elementos al final de la cola de emisión.", "Lista Añadida", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        #endregion

        #region Path Analyzer Helpers

        /// <summary>
        /// Keeps only non-blank rooted paths and returns empty if none remain. Starting from the
        /// first path's folder, it walks up until every kept path begins with that folder plus a
        /// backslash, ignoring case. The result keeps its trailing separator, or falls back to the
        /// first path's root. Example: for D:\Zara\Cunas\a.mp3 and D:\Zara\Musica\b.mp3,
        /// D:\Zara\Cunas\ fails and D:\Zara\ is returned.
        /// </summary>
        private static string DetectCommonPrefix(IEnumerable<string> paths)
        {
            var validPaths = paths.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathRooted(p)).ToList();
            if (validPaths.Count == 0) return string.Empty;

            string first = validPaths[0];
            string dir = Path.GetDirectoryName(first);
            // A first path that is itself a root has no folder, so its root is returned.
            if (string.IsNullOrEmpty(dir)) return Path.GetPathRoot(first) ?? string.Empty;

            while (!string.IsNullOrEmpty(dir))
            {
                // The added backslash keeps D:\Zara from matching paths under D:\ZaraOld.
                string checkDir = dir.EndsWith("\\") ? dir : dir + "\\";
                if (validPaths.All(p => p.StartsWith(checkDir, System.StringComparison.OrdinalIgnoreCase))) return checkDir;
                
                dir = Path.GetDirectoryName(dir);
            }

            return Path.GetPathRoot(first) ?? string.Empty;
        }

        /// <summary>
        /// Closes the window without importing or changing the queue.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
