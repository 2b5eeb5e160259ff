/*
 * Drives a WPF window that scans a folder tree for audio files, lists them with the best metadata
 * it can find, and then identifies the checked ones one by one. Loading a folder runs a background
 * task that prefers the database row for each path, falls back to reading embedded tags, then to
 * parsing the file name, and posts rows to the grid in batches of 50. Starting a batch
 * fingerprints each selected file, asks the identification service for artist, title, album and
 * cover, and then, depending on the two checkboxes, rewrites tags, renames the file, and finally
 * updates or inserts the database row. Two cancellation sources keep the work separate: one for
 * the folder preview and one for the identification batch. Closing the window cancels both and
 * stops any preview playback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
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
    public partial class BatchMiniShazamWindow : Window
    {
        /// <summary>
        /// Shared singleton services used by this window; their lifetime and state are not owned
        /// here.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly BassAudioEngine _audioEngine = BassAudioEngine.Instance;
        private readonly TrackFingerprintService _fingerprintService = TrackFingerprintService.Instance;
        private readonly MiniShazamApiService _apiService = MiniShazamApiService.Instance;

        /// <summary>
        /// Bound to the results grid in the constructor; it is changed only inside Dispatcher calls
        /// or UI handlers, so each add runs on the UI thread.
        /// </summary>
        private readonly ObservableCollection<BatchSongResultItem> _batchItems = new();
        /// <summary>
        /// Created fresh on each batch start; the Stop button, the Close button and OnClosed cancel
        /// it.
        /// </summary>
        private CancellationTokenSource? _batchCts;
        /// <summary>
        /// Each new folder preview cancels the previous one, so rows from an older scan that are
        /// still queued on the dispatcher check this token and are dropped.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        /// <summary>
        /// Set only while a batch is running; OnCloseClick reads it to decide whether to ask before
        /// closing.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// The case-insensitive comparer makes ".MP3" and ".Mp3" match as well; files with other
        /// extensions never reach the grid.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac"
        };

        /// <summary>
        /// initialFolder is optional; when it is missing or not on disk, the station's music root
        /// is used, and when neither exists the path box stays blank and no preview runs.
        /// </summary>
        public BatchMiniShazamWindow(string? initialFolder = null)
        {
            InitializeComponent();
            DgBatchResults.ItemsSource = _batchItems;

            // Auto-load folder: prefer passed parameter, otherwise load from station settings immediately
            string targetFolder = "";
            // Example: initialFolder "D:\Old" that no longer exists falls through to the music
            // root from AppStationSettings.
            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            {
                targetFolder = initialFolder;
            }
            else
            {
                string defaultFolder = AppStationSettings.GetMusicRootFolder();
                if (Directory.Exists(defaultFolder))
                {
                    targetFolder = defaultFolder;
                }
            }

            if (!string.IsNullOrEmpty(targetFolder))
            {
                TxtFolderPath.Text = targetFolder;
                LoadFolderFilesPreview(targetFolder);
            }

            // Setting the checkboxes may raise their option-changed handler, but the explicit call
            // below makes sure the mode text matches even if it does not.
            ChkBatchTags.IsChecked = AppStationSettings.GetMiniShazamWriteTags();
            ChkBatchRename.IsChecked = AppStationSettings.GetMiniShazamAutoRenameDisk();
            UpdateBatchModeExplanation();
        }

        /// <summary>
        /// A confirmed folder choice replaces the path text and restarts the preview; cancelling
        /// the dialog leaves everything unchanged.
        /// </summary>
        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the folder already typed in the path box, or at the music root
            // when that box is empty.
            var dlg = new OpenFolderDialog
            {
                Title = "Seleccionar Carpeta de Música para Escaneo en Lote (TITAN TrackMatch)",
                InitialDirectory = !string.IsNullOrEmpty(TxtFolderPath.Text) ? TxtFolderPath.Text : AppStationSettings.GetMusicRootFolder()
            };

            if (dlg.ShowDialog(this) == true)
            {
                TxtFolderPath.Text = dlg.FolderName;
                LoadFolderFilesPreview(dlg.FolderName);
            }
        }

        /// <summary>
        /// Returns at once; all file enumeration, database lookup and tag reading happen on a pool
        /// thread, and results come back through the dispatcher.
        /// </summary>
        private void LoadFolderFilesPreview(string folderPath)
        {
            // Invalid or missing paths are ignored without clearing the current list.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return;

            // Cancel before Dispose so the older task sees the request before its source is
            // replaced.
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = new CancellationTokenSource();
            var token = _previewCts.Token;

            // Cleared on the UI thread before the new scan starts, so the grid never shows rows
            // from two folders.
            _batchItems.Clear();
            TxtBatchStatus.Text = "Explorando archivos y leyendo etiquetas ID3 en la carpeta...";
            TxtTotalCountBadge.Text = "Cargando...";

            _ = Task.Run(async () =>
            {
                try
                {
                    var filesOnDisk = new List<string>();
                    // RecurseSubdirectories walks the whole tree, and AttributesToSkip = 0 also
                    // includes hidden and system files, which are skipped by default.
                    foreach (var filePath in Directory.EnumerateFiles(folderPath, "*.*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
                    {
                        if (token.IsCancellationRequested) break;

                        string ext = Path.GetExtension(filePath);
                        if (!AudioExtensions.Contains(ext)) continue;

                        filesOnDisk.Add(filePath);
                    }

                    // A cancelled enumeration exits before touching the database, so a superseded
                    // scan does no further work.
                    if (token.IsCancellationRequested) return;

                    // Precargar índice catalogado en memoria por ruta exacta (O(1))
                    var trackMapOnDisk = await _db.GetTracksMapByFolderAsync(folderPath);

                    // Reused buffer; a copy of it is handed to the dispatcher each time it fills.
                    var chunk = new List<BatchSongResultItem>(50);
                    int totalFiles = filesOnDisk.Count;

                    // Per-file metadata order: database row with both title and artist, then
                    // embedded tags, then file-name parsing for a missing title.
                    for (int idx = 0; idx < totalFiles; idx++)
                    {
                        if (token.IsCancellationRequested) break;

                        string filePath = filesOnDisk[idx];
                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                        
                        string displayArtist = "";
                        string displayTitle = "";
                        string displayAlbum = "";
                        string displayCoverStatus = "-";
                        bool hasRealTags = false;

                        // ⚡ Prioridad 1: Caché SQLite (O(1)) — CERO TagLib I/O
                        if (trackMapOnDisk.TryGetValue(filePath, out var cachedTrack) && 
                            !string.IsNullOrWhiteSpace(cachedTrack.Title) && 
                            !string.IsNullOrWhiteSpace(cachedTrack.Artist))
                        {
                            // A database hit counts as tagged only if both title and artist are
                            // non-blank; a row with only one of them falls into the tag-reading
                            // branch.
                            displayTitle = cachedTrack.Title;
                            displayArtist = cachedTrack.Artist;
                            displayAlbum = cachedTrack.Album ?? "";
                            displayCoverStatus = !string.IsNullOrEmpty(cachedTrack.CoverArtUrl) ? "HD Lista" : "-";
                            hasRealTags = true;
                        }
                        else
                        {
                            // 💤 Prioridad 2: Solo si NO está en SQLite, leer TagLib I/O
                            try
                            {
                                // Unreadable or unsupported files throw here; the empty catch
                                // below leaves the defaults so the file still appears, with its
                                // name used for the title.
                                using var tagFile = TagLib.File.Create(filePath);

                                if (!string.IsNullOrWhiteSpace(tagFile.Tag.Title))
                                    displayTitle = tagFile.Tag.Title.Trim();

                                // First performer wins; album artist is used only when no usable
                                // performer exists.
                                if (tagFile.Tag.Performers != null && tagFile.Tag.Performers.Length > 0 && !string.IsNullOrWhiteSpace(tagFile.Tag.Performers[0]))
                                    displayArtist = tagFile.Tag.Performers[0].Trim();
                                else if (tagFile.Tag.AlbumArtists != null && tagFile.Tag.AlbumArtists.Length > 0 && !string.IsNullOrWhiteSpace(tagFile.Tag.AlbumArtists[0]))
                                    displayArtist = tagFile.Tag.AlbumArtists[0].Trim();

                                if (!string.IsNullOrWhiteSpace(tagFile.Tag.Album))
                                    displayAlbum = tagFile.Tag.Album.Trim();

                                if (tagFile.Tag.Pictures != null && tagFile.Tag.Pictures.Length > 0)
                                    displayCoverStatus = "HD Lista";

                                // Both title and artist must be present for the row to count as
                                // tagged and start unchecked.
                                if (!string.IsNullOrWhiteSpace(displayTitle) && !string.IsNullOrWhiteSpace(displayArtist) && displayArtist != "-")
                                    hasRealTags = true;
                            }
                            catch { }
                        }

                        // Parseo inteligente de nombre de archivo si faltan etiquetas
                        if (string.IsNullOrWhiteSpace(displayTitle))
                        {
                            // Used only when no title was found; a known artist is kept and
                            // replaced only when blank or "-".
                            var (parsedArtist, parsedTitle) = TagCleanerService.ParseArtistTitleFromFileName(fileNameWithoutExt);
                            // Example: if parsing gives no title, a file "track01.mp3" shows
                            // "track01" as its title, and "-" as artist if none was parsed.
                            displayTitle = !string.IsNullOrWhiteSpace(parsedTitle) ? parsedTitle : fileNameWithoutExt;
                            if (string.IsNullOrWhiteSpace(displayArtist) || displayArtist == "-")
                                displayArtist = !string.IsNullOrWhiteSpace(parsedArtist) ? parsedArtist : "-";
                        }

                        // Limpiar caracteres asiáticos corruptos visualmente (mojibake)
                        displayTitle = TagCleanerService.PurgeAsianCharacters(displayTitle);
                        // Applied after the fallbacks, so names taken from the database, tags or
                        // the file name all get the same cleaning.
                        displayArtist = TagCleanerService.PurgeAsianCharacters(displayArtist);
                        displayAlbum = TagCleanerService.PurgeAsianCharacters(displayAlbum);

                        // Untagged rows start checked so a batch run touches only the files that
                        // need identifying; tagged rows can still be checked by hand.
                        chunk.Add(new BatchSongResultItem
                        {
                            IsSelected = !hasRealTags, // Solo precargar en lote las que carecen de metadatos
                            StatusBadge = hasRealTags ? "✅ Con Etiquetas" : "⏳ Pendiente",
                            OriginalFileName = Path.GetFileName(filePath),
                            OfficialTitle = displayTitle,
                            OfficialArtist = displayArtist,
                            OfficialAlbum = displayAlbum,
                            CoverStatus = displayCoverStatus,
                            DetailMessage = hasRealTags ? "Metadatos ID3 y catálogo cargados correctamente." : (Path.GetDirectoryName(filePath) ?? folderPath),
                            FullPath = filePath
                        });

                        // Example: 120 files post two rows of 50 here and the remaining 20 in the
                        // final block below.
                        if (chunk.Count >= 50)
                        {
                            // The copy keeps the dispatcher lambda independent of chunk, which
                            // this thread clears and refills right away.
                            var currentChunk = chunk.ToList();
                            chunk.Clear();
                            // Awaiting the dispatcher holds this thread back until the UI has
                            // added the rows, so batches arrive in order.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (token.IsCancellationRequested) return;
                                foreach (var item in currentChunk) _batchItems.Add(item);
                                TxtTotalCountBadge.Text = $"{_batchItems.Count} canciones";
                            });
                        }
                    }

                    // The summary line is written after the last chunk, which is empty when the
                    // count is an exact multiple of 50.
                    if (totalFiles > 0 && !token.IsCancellationRequested)
                    {
                        // Runs even when this chunk is empty so the totals line is always written
                        // for a non-empty folder.
                        var finalChunk = chunk.ToList();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            foreach (var item in finalChunk) _batchItems.Add(item);
                            TxtTotalCountBadge.Text = $"{_batchItems.Count} canciones";
                            
                            // Counts by comparing the badge string, so it must stay identical to
                            // the badge literal set when rows are created.
                            int taggedCount = _batchItems.Count(it => it.StatusBadge == "✅ Con Etiquetas");
                            int pendingCount = _batchItems.Count - taggedCount;
                            TxtBatchStatus.Text = $"{_batchItems.Count} canciones listas ({taggedCount} con etiquetas, {pendingCount} pendientes). Clic en '▶ Iniciar Corrección de Títulos'.";
                        });
                    }
                    else if (_batchItems.Count == 0 && !token.IsCancellationRequested)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            TxtTotalCountBadge.Text = "0 canciones";
                            TxtBatchStatus.Text = "No se encontraron archivos de audio compatibles (.mp3, .wav, .flac, .ogg, .m4a, .aac) en la carpeta.";
                        });
                    }
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        TxtBatchStatus.Text = "Error al explorar carpeta: " + ex.Message;
                    });
                }
            }, _previewCts.Token);
        }

        /// <summary>
        /// async void event handler: the UI stays responsive while the batch runs on a pool thread,
        /// and the summary and button reset run back on the UI thread after the await.
        /// </summary>
        private async void OnStartBatchClick(object sender, RoutedEventArgs e)
        {
            // The typed folder is only validated here; the work list comes from the rows already
            // loaded in the grid.
            string folderPath = TxtFolderPath.Text.Trim();
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                MessageBox.Show(this, "Por favor, seleccione una carpeta válida en disco para escanear.", "Carpeta no Válida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_batchItems.Count == 0)
            {
                MessageBox.Show(this, "No hay canciones cargadas en la lista para escanear. Asegúrese de seleccionar una carpeta con archivos de audio.", "Sin canciones", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Control de seguridad Demo: 50 canciones máximo
            if (!LicenseService.Instance.IsPro && !AppStationSettings.CanUseTrackMatch())
            {
                // Non-Pro users whose demo allowance is used up get the upgrade dialog and nothing
                // is processed.
                var demoModal = new MiniShazamProModal { Owner = this };
                demoModal.ShowDialog();
                return;
            }

            // Extraer solo las canciones seleccionadas
            var selectedItems = _batchItems.Where(it => it.IsSelected).ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show(this, "No hay canciones seleccionadas para escanear.\n\nPor favor, marque la casilla de las pistas que desea procesar o pulse '☑ Seleccionar Todas'.", "Ninguna Selección", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Buttons are flipped before the await so a second batch cannot start while this one
            // runs.
            _isRunning = true;
            BtnStartBatch.IsEnabled = false;
            BtnStopBatch.IsEnabled = true;
            _batchCts = new CancellationTokenSource();
            var token = _batchCts.Token;

            int total = selectedItems.Count;
            PbBatchProgress.Value = 0;
            PbBatchProgress.Maximum = total;
            TxtBatchStatus.Text = $"Iniciando escaneo de {total} canciones seleccionadas en segundo plano...";

            // Read on the UI thread before the background work starts; later checkbox changes do
            // not affect the running batch.
            bool writeTags = ChkBatchTags.IsChecked == true;
            bool renameDisk = ChkBatchRename.IsChecked == true;

            // Guardar preferencias de Mini-Shazam
            AppStationSettings.SetMiniShazamWriteTags(writeTags);
            AppStationSettings.SetMiniShazamAutoRenameDisk(renameDisk);

            // Changed only inside the batch task and read after it is awaited.
            int identifiedCount = 0;
            int lockedCount = 0;
            int errorCount = 0;

            // Ejecutar el lote TrackMatch en un hilo de baja prioridad
            // para evitar estresar el CPU o cuelgues durante procesados continuos de librerías reales pesadas
            await Task.Run(async () =>
            {
                // The priority of the thread that starts the loop is saved so the finally block
                // can write it back.
                var prevPriority = Thread.CurrentThread.Priority;
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                    for (int i = 0; i < total; i++)
                {
                    // Cancellation is checked before each file, after each network call, and by
                    // the Task.Delay at the end of each pass.
                    if (token.IsCancellationRequested) break;

                    var displayItem = selectedItems[i];
                    string currentPath = displayItem.FullPath;
                    string currentFileName = displayItem.OriginalFileName;

                    // Awaiting the dispatcher makes the lambda run before i changes, so the
                    // progress value and the "[i+1/total]" text refer to the current file.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        displayItem.StatusBadge = "⏳ Identificando...";
                        displayItem.DetailMessage = "Extrayendo huella acústica...";
                        PbBatchProgress.Value = i + 1;
                        TxtBatchStatus.Text = $"Procesando [{i + 1}/{total}]: {currentFileName}";
                        DgBatchResults.ScrollIntoView(displayItem);
                    });

                    try
                    {
                        // 1. Extraer huella acústica
                        var fpResult = await _fingerprintService.ExtractFingerprintAsync(currentPath, token);
                        // A cancel during fingerprinting stops the loop without counting this
                        // file.
                        if (token.IsCancellationRequested) break;

                        // Failed fingerprints are counted as errors and skip the lookup; the file
                        // on disk is not touched.
                        if (!fpResult.Success)
                        {
                            displayItem.StatusBadge = "❌ Error Huella";
                            displayItem.DetailMessage = fpResult.ErrorMessage ?? "No se pudo leer el audio.";
                            errorCount++;
                            continue;
                        }

                        // 2. Extraer Artista - Título de nombre de archivo o tags previos
                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(currentPath);
                        // Example: artist "Queen" and title "Bohemian Rhapsody" give "Queen -
                        // Bohemian Rhapsody"; without a known artist the bare file name is sent.
                        string searchStr = fileNameWithoutExt;

                        // Preferir Artista - Título de las etiquetas si existen
                        if (!string.IsNullOrWhiteSpace(displayItem.OfficialArtist) && displayItem.OfficialArtist != "-")
                        {
                            searchStr = displayItem.OfficialArtist + " - " + displayItem.OfficialTitle;
                        }
                        searchStr = TagCleanerService.PurgeAsianCharacters(searchStr);
                        // If cleaning removes every character, the file name is used again so the
                        // query is never empty.
                        if (string.IsNullOrWhiteSpace(searchStr)) searchStr = fileNameWithoutExt;

                        // Hints are sent as empty strings when the value is blank or the "-"
                        // placeholder.
                        string localArtistHint = (!string.IsNullOrWhiteSpace(displayItem.OfficialArtist) && displayItem.OfficialArtist != "-")
                            ? displayItem.OfficialArtist.Trim()
                            : "";
                        string localTitleHint = (!string.IsNullOrWhiteSpace(displayItem.OfficialTitle) && displayItem.OfficialTitle != "-")
                            ? displayItem.OfficialTitle.Trim()
                            : "";

                        // 3. Consultar API de identificación (huella + hints del nombre del archivo)
                        var apiResp = await _apiService.IdentifyTrackAsync(
                            fpResult.Fingerprint,
                            fpResult.DurationSeconds,
                            searchStr,
                            localArtistHint,
                            localTitleHint,
                            token
                        );

                        if (token.IsCancellationRequested) break;

                        // A null or failed reply counts as an error; the file keeps its name and
                        // tags, and only the shown album is cleared.
                        if (apiResp == null || !apiResp.Success)
                        {
                            displayItem.StatusBadge = "❓ No Encontrada";
                            displayItem.DetailMessage = apiResp?.ErrorMessage ?? "Sin coincidencia acústica. Se conservan el nombre y archivo originales.";
                            displayItem.OfficialAlbum = "";
                            errorCount++;
                            continue;
                        }

                        // 4. Volcar metadatos oficiales
                        string newArtist = TagCleanerService.PurgeAsianCharacters(apiResp.Artist);
                        string newTitle = TagCleanerService.PurgeAsianCharacters(apiResp.Title);
                        string newAlbum = TagCleanerService.PurgeAsianCharacters(apiResp.Album);
                        string coverUrl = apiResp.CoverUrl;

                        // A blank returned title falls back to the listed title, then to the file
                        // name; a blank artist falls back to the listed artist, then to "Música".
                        if (string.IsNullOrWhiteSpace(newTitle))
                        {
                            newTitle = !string.IsNullOrWhiteSpace(displayItem.OfficialTitle) && displayItem.OfficialTitle != "-"
                                ? displayItem.OfficialTitle
                                : Path.GetFileNameWithoutExtension(currentPath);
                        }
                        if (string.IsNullOrWhiteSpace(newArtist))
                        {
                            newArtist = !string.IsNullOrWhiteSpace(displayItem.OfficialArtist) && displayItem.OfficialArtist != "-"
                                ? displayItem.OfficialArtist
                                : "Música";
                        }

                        displayItem.OfficialArtist = newArtist;
                        displayItem.OfficialTitle = newTitle;
                        displayItem.OfficialAlbum = newAlbum;
                        displayItem.CoverStatus = (!string.IsNullOrEmpty(coverUrl)) ? "HD Lista" : "Sin carátula";
                        // IsSimulatedOrFallback decides which of the two success badges and
                        // messages the row shows.
                        displayItem.StatusBadge = apiResp.IsSimulatedOrFallback ? "✅ Verificada" : "💎 Acústica";
                        displayItem.DetailMessage = apiResp.IsSimulatedOrFallback
                            ? "Metadatos y carátula verificados por catálogo oficial."
                            : "Identificada mediante huella acústica real (AcoustID).";

                        // Starts as the current path and changes only if the rename below
                        // succeeds; the database update uses it as the new location.
                        string targetPath = currentPath;

                        // Checked once, before tags are written; it blocks only the rename and
                        // selects the "on air" badge, while tag writing is not gated by it.
                        bool isLockedOrPlaying = _audioEngine.IsFilePlaying(currentPath) || IsFileLocked(currentPath);

                        // A. Escribir tags ID3
                        string tagError = "";
                        // Skipped when the file vanished during the run; tag failures are kept in
                        // tagError and do not stop the rename or database steps.
                        if (writeTags && File.Exists(currentPath))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(currentPath);
                                // Read-only files have the flag cleared so the tag save can write
                                // them.
                                if (fileInfo.IsReadOnly) fileInfo.IsReadOnly = false;

                                // Forzar codificación UTF-16 (ID3v2.3) para artistas asiáticos
                                TagLib.Id3v2.Tag.DefaultVersion = 3;
                                TagLib.Id3v2.Tag.ForceDefaultVersion = true;
                                TagLib.Id3v2.Tag.DefaultEncoding = TagLib.StringType.UTF16;
                                TagLib.Id3v2.Tag.ForceDefaultEncoding = true;

                                using (var tagFile = TagLib.File.Create(currentPath))
                                {
                                    // Creates the ID3v2 tag when missing and pins it to version 3
                                    // to match the forced defaults above.
                                    var id3v2Tag = tagFile.GetTag(TagLib.TagTypes.Id3v2, true) as TagLib.Id3v2.Tag;
                                    if (id3v2Tag != null)
                                    {
                                        id3v2Tag.Version = 3; // Forzar ID3v2.3
                                    }

                                    // Makes sure an ID3v1 tag exists so the combined tag setters
                                    // below fill it as well.
                                    tagFile.GetTag(TagLib.TagTypes.Id3v1, true);
                                    tagFile.Tag.Title = newTitle;
                                    tagFile.Tag.Performers = new[] { newArtist };
                                    tagFile.Tag.AlbumArtists = new[] { newArtist };
                                    tagFile.Tag.Album = newAlbum;

                                    // Limpieza de seguridad del año: evitar valores corruptos de decimales o códigos asiáticos inválidos
                                    if (tagFile.Tag.Year > 0)
                                    {
                                        // Example: a year of 1899 or 2099 is reset to 0; 0 is left
                                        // as is, meaning no year.
                                        if (tagFile.Tag.Year < 1920 || tagFile.Tag.Year > 2030)
                                            tagFile.Tag.Year = 0;
                                    }
                                    tagFile.Tag.Comment = "Potenciado por eBOSS Studio Radio - TELMETRO NETwork";

                                    // Carátula incrustada
                                    if (!string.IsNullOrEmpty(coverUrl))
                                    {
                                        var embeddedPics = tagFile.Tag.Pictures;
                                        // Existing embedded art is never replaced; a cover is
                                        // fetched and embedded only when the file has none.
                                        if (embeddedPics == null || embeddedPics.Length == 0)
                                        {
                                            try
                                            {
                                                // Any failure while getting or loading the image is
                                                // swallowed so the text tags are still saved.
                                                string localArt = await CoverArtService.Instance.GetCoverArtPathForTrackAsync(newArtist, newTitle, currentPath, coverUrl, "", false);
                                                if (!string.IsNullOrEmpty(localArt) && File.Exists(localArt))
                                                {
                                                    var pic = new TagLib.Picture(localArt)
                                                    {
                                                        Type = TagLib.PictureType.FrontCover,
                                                        Description = "Cover"
                                                    };
                                                    tagFile.Tag.Pictures = new TagLib.IPicture[] { pic };
                                                }
                                            }
                                            catch { }
                                        }
                                    }

                                    // Writes inside the using block, before the file handle is
                                    // released and before any rename.
                                    tagFile.Save();
                                }
                            }
                            catch (Exception tagEx)
                            {
                                // Only the message is kept; it shows in the row later and turns
                                // the badge into the tag warning.
                                tagError = "Etiquetas no guardadas: " + tagEx.Message;
                            }
                        }

                        // B. Renombrar archivo físico en disco duro
                        if (renameDisk && File.Exists(currentPath))
                        {
                            // Files that are playing or opened exclusively elsewhere keep their
                            // name and are counted in lockedCount.
                            if (isLockedOrPlaying)
                            {
                                displayItem.DetailMessage = "Archivo en reproducción al aire: renombrado postergado.";
                                lockedCount++;
                            }
                            else
                            {
                                string currentDir = Path.GetDirectoryName(currentPath) ?? "";
                                string ext = Path.GetExtension(currentPath);
                                string cleanArtist = MiniShazamDialog.SanitizeWindowsFileName(newArtist);
                                string cleanTitle = MiniShazamDialog.SanitizeWindowsFileName(newTitle);
                                // Example: artist "Queen", title "Bohemian Rhapsody" and ".mp3"
                                // give "Queen - Bohemian Rhapsody.mp3" in the same folder.
                                string newFileName = $"{cleanArtist} - {cleanTitle}{ext}";
                                string newPath = Path.Combine(currentDir, newFileName);

                                // Case-insensitive, so a change in letter case only is treated as
                                // the same name and no move happens.
                                if (!newPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        string finalizedPath = newPath;
                                        int counter = 1;
                                        // Adds a counter until a free name is found. Example: if
                                        // "Queen - X.mp3" exists, try "Queen - X (1).mp3", then
                                        // "(2)".
                                        while (File.Exists(finalizedPath) && !finalizedPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            finalizedPath = Path.Combine(currentDir, $"{cleanArtist} - {cleanTitle} ({counter++}){ext}");
                                        }

                                        // On failure targetPath stays the original path, so the
                                        // database and grid keep pointing at the file that still
                                        // exists.
                                        File.Move(currentPath, finalizedPath);
                                        targetPath = finalizedPath;
                                        
                                        // Overwrites the identification message set earlier; it
                                        // mentions the tags only if tag writing was enabled and
                                        // succeeded.
                                        displayItem.DetailMessage = writeTags && tagError.Length == 0 ? "Renombrado físicamente en disco y tags ID3 guardados." : "Renombrado físicamente en disco.";
                                    }
                                    catch (Exception renameEx)
                                    {
                                        displayItem.DetailMessage = $"Renombrado omitido: {renameEx.Message}";
                                    }
                                }
                            }
                        }

                        // C. Actualizar en Base de Datos SQLite
                        var trackInDb = await _db.GetTrackByPathAsync(currentPath);
                        long trackId = trackInDb?.Id ?? 0;

                        if (trackInDb != null)
                        {
                            // The update receives both the old and new path so the existing row
                            // can be moved to the renamed file.
                            await _db.UpdateTrackIdentificationAsync(
                                trackId,
                                currentPath,
                                targetPath,
                                newArtist,
                                newTitle,
                                newAlbum,
                                coverUrl
                            );
                        }
                        else
                        {
                            // Files not yet in the database get a new row at their final path;
                            // duration is converted from seconds to milliseconds.
                            var newTrack = new TrackItem
                            {
                                FilePath = targetPath,
                                FileName = Path.GetFileName(targetPath),
                                Artist = newArtist,
                                Title = newTitle,
                                Album = newAlbum,
                                CoverArtUrl = coverUrl,
                                DurationMs = fpResult.DurationSeconds * 1000,
                                DateAddedUtc = DateTime.UtcNow
                            };
                            await _db.UpsertTrackAsync(newTrack);
                        }

                        // Actualizar la ruta en el contexto actual por si se renombró
                        currentPath = targetPath;
                        // The grid row now points at the renamed file, so preview and
                        // open-location use the new path.
                        displayItem.FullPath = targetPath;
                        displayItem.OriginalFileName = Path.GetFileName(targetPath);
                        // Badge priority: a tag error wins over the on-air state, which wins over
                        // plain success.
                        displayItem.StatusBadge = tagError.Length > 0 ? "⚠️ Etiquetas no guardadas" : (isLockedOrPlaying) ? "🔒 Actualizada (Al aire)" : "✅ Identificada";
                        if (tagError.Length > 0) displayItem.DetailMessage += " " + tagError;
                        if (string.IsNullOrEmpty(displayItem.DetailMessage)) displayItem.DetailMessage = "Metadatos y carátula actualizados.";

                        // Counts every file that reached this point, including those with tag
                        // errors or postponed renames.
                        identifiedCount++;

                        // Registro consumo demo
                        if (!LicenseService.Instance.IsPro)
                        {
                            // Each identified file uses one unit of the demo allowance; when it
                            // runs out, the loop stops after this file.
                            AppStationSettings.IncrementTrackMatchDemoProcessedCount(1);
                            if (!AppStationSettings.CanUseTrackMatch())
                            {
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    displayItem.DetailMessage += " [Límite demo 50 canciones alcanzado]";
                                    TxtBatchStatus.Text = "Límite de demostración alcanzado (50 canciones).";
                                });
                                break;
                            }
                        }

                        // Pequeño delay cortés anti-flood API y empático con el CPU (15ms)
                        await Task.Delay(15, token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception loopEx)
                    {
                        // Any other failure marks just this file and the loop continues with the
                        // next one.
                        displayItem.StatusBadge = "❌ Error";
                        displayItem.DetailMessage = loopEx.Message;
                        errorCount++;
                    }
                }
                }
                finally
                {
                    // Runs on loop exit by completion, break or exception.
                    Thread.CurrentThread.Priority = prevPriority;
                }
            }, token);

            _isRunning = false;
            BtnStartBatch.IsEnabled = true;
            BtnStopBatch.IsEnabled = false;

            // Read after the loop, so it is true only when the demo allowance ran out during or
            // before this run.
            bool consumedAll = !LicenseService.Instance.IsPro && !AppStationSettings.CanUseTrackMatch();
            // Summary choice: user cancel first, then demo limit reached, otherwise normal
            // completion.
            string reportMsg = (token.IsCancellationRequested)
                ? $"Escaneo en lote detenido por el usuario.\n\nIdentificadas: {identifiedCount}\nCon advertencia de archivo en uso: {lockedCount}\nNo identificadas/Errores: {errorCount}"
                : (consumedAll)
                    ? $"Escaneo en lote pausado al alcanzar el límite de 50 canciones de demostración.\n\nCanciones acomodadas: {identifiedCount}\nCon renombrado postergado por emisión: {lockedCount}\n\nPara continuar acomodando más canciones, adquiera su licencia en telmetronetwork.example."
                    : $"Escaneo en lote completado exitosamente.\n\nCanciones identificadas: {identifiedCount}\nCon renombrado postergado por emisión: {lockedCount}\nNo identificadas: {errorCount}";

            TxtBatchStatus.Text = (token.IsCancellationRequested) ? "Escaneo cancelado." : (consumedAll ? "Límite de 50 canciones demo alcanzado." : "Escaneo finalizado con éxito.");
            MessageBox.Show(this, reportMsg, "Resumen Escaneo en Lote TITAN TrackMatch", MessageBoxButton.OK, MessageBoxImage.Information);

            // Shows the upgrade dialog only after the summary, and only when the demo allowance is
            // used up.
            if (consumedAll)
            {
                var demoModal = new MiniShazamProModal { Owner = this };
                demoModal.ShowDialog();
            }
        }

        /// <summary>
        /// Tries an exclusive read-write open; a sharing violation (IOException) means locked,
        /// while any other error, such as access denied on a read-only file, counts as not locked.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            // A missing file is reported as not locked; the rename step checks existence on its
            // own.
            if (!File.Exists(filePath)) return false;
            try
            {
                using var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Changes the selection flags of every loaded row; only flagged rows are processed by the
        /// next batch.
        /// </summary>
        private void OnSelectAllClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in _batchItems)
            {
                item.IsSelected = true;
            }
        }

        private void OnDeselectAllClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in _batchItems)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Copies the header checkbox state to every row; a null state counts as unchecked.
        /// </summary>
        private void OnHeaderSelectAllClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chk)
            {
                bool isChecked = chk.IsChecked == true;
                foreach (var item in _batchItems)
                {
                    item.IsSelected = isChecked;
                }
            }
        }

        /// <summary>
        /// Only requests cancellation; the loop notices it at its next check, and the Start button
        /// is re-enabled when the batch task returns.
        /// </summary>
        private void OnStopBatchClick(object sender, RoutedEventArgs e)
        {
            _batchCts?.Cancel();
            BtnStopBatch.IsEnabled = false;
            TxtBatchStatus.Text = "Deteniendo escaneo en lote...";
        }

        /// <summary>
        /// While a batch runs, closing needs confirmation; "No" keeps the window open and the batch
        /// running.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                var res = MessageBox.Show(this, "¿Desea detener el escaneo en lote en curso y cerrar la ventana?", "Escaneo en Ejecución", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.Yes)
                {
                    // Cancels and then closes without waiting for the batch task to finish.
                    _batchCts?.Cancel();
                }
                else
                {
                    return;
                }
            }
            this.Close();
        }

        private void OnBatchOptionsChanged(object sender, RoutedEventArgs e)
        {
            UpdateBatchModeExplanation();
        }

        /// <summary>
        /// Maps the two checkboxes to one of four mode descriptions shown to the user.
        /// </summary>
        private void UpdateBatchModeExplanation()
        {
            // Guards against calls made before the named controls exist.
            if (TxtBatchModeExplanation == null) return;

            bool doTags = ChkBatchTags?.IsChecked == true;
            bool doRename = ChkBatchRename?.IsChecked == true;

            if (doTags && doRename)
            {
                TxtBatchModeExplanation.Text = "ℹ️ Modo: Reescribir nombres de archivo (Artista - Canción) y guardar etiquetas ID3.";
            }
            else if (doTags && !doRename)
            {
                TxtBatchModeExplanation.Text = "ℹ️ Modo: Solo modificar etiquetas ID3 (los archivos conservarán su nombre en disco).";
            }
            else if (!doTags && doRename)
            {
                TxtBatchModeExplanation.Text = "ℹ️ Modo: Solo renombrar archivos en disco (sin modificar etiquetas ID3).";
            }
            else
            {
                TxtBatchModeExplanation.Text = "ℹ️ Modo: Solo indexar en base de datos SQLite (sin alterar archivos ni etiquetas).";
            }
        }

        /// <summary>
        /// Toggles preview playback: any running audition is stopped first, even without a selected
        /// row; otherwise the selected row's current path is played.
        /// </summary>
        private void OnAuditionSelectedClick(object sender, RoutedEventArgs e)
        {
            // Uses FullPath, which is updated after a rename, so renamed files can still be
            // previewed.
            if (DgBatchResults.SelectedItem is BatchSongResultItem item && File.Exists(item.FullPath))
            {
                if (_audioEngine.IsAuditioning)
                {
                    _audioEngine.StopAudition();
                    TxtBatchStatus.Text = "Preescucha detenida.";
                }
                else
                {
                    _audioEngine.PlayAudition(item.FullPath, 0, 0);
                    TxtBatchStatus.Text = $"🎧 Escuchando en CUE: {item.OfficialArtist} - {item.OfficialTitle}";
                }
            }
            else
            {
                if (_audioEngine.IsAuditioning)
                {
                    _audioEngine.StopAudition();
                    TxtBatchStatus.Text = "Preescucha detenida.";
                }
                else
                {
                    MessageBox.Show(this, "Seleccione una canción de la lista para escucharla en interno (Preescucha).", "Preescucha", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Double-clicking a row has the same toggle behaviour as the preview button.
        /// </summary>
        private void OnBatchItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnAuditionSelectedClick(sender, e);
        }

        /// <summary>
        /// Opens Windows Explorer with the selected file highlighted; failures to start it are
        /// ignored.
        /// </summary>
        private void OnOpenLocationClick(object sender, RoutedEventArgs e)
        {
            if (DgBatchResults.SelectedItem is BatchSongResultItem item && File.Exists(item.FullPath))
            {
                try
                {
                    Process.Start("explorer.exe", $"/select,\"{item.FullPath}\"");
                }
                catch { }
            }
        }

        /// <summary>
        /// Cancels any running batch and preview scan and stops preview playback so nothing keeps
        /// running after the window is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _batchCts?.Cancel();
            _previewCts?.Cancel();
            if (_audioEngine.IsAuditioning)
            {
                _audioEngine.StopAudition();
            }
            base.OnClosed(e);
        }
    }
}
