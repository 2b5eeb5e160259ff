/*
 * Builds a WPF window that lists audio tracks, runs automatic cue-point analysis on them and saves
 * the results. The list comes from one of two sources: a recursive scan of a folder, matched
 * against the tracks the database holds for that folder, or the tracks returned by a database
 * search whose files still exist. Both loaders fill one shared observable collection in chunks on
 * the dispatcher, and each new load cancels the previous one through a shared token source. The
 * start handler snapshots that list and analyses it item by item on a background task, writing cue
 * points and waveform peaks back to the database. Per-row actions open a cue editor, audition from
 * the intro point, or show the file in Explorer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using alreTia.Models;
using alreTia.Services;
using Microsoft.Win32;

namespace alreTia
{
    public partial class SmartAutoCueWindow : Window
    {
        /// <summary>
        /// Shared service instances; the window does not create or dispose them.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly AutoCueService _autoCue = AutoCueService.Instance;
        private readonly BassAudioEngine _audioEngine = BassAudioEngine.Instance;

        /// <summary>
        /// Created fresh for each analysis run; the stop, close and window-closed paths cancel it.
        /// </summary>
        private CancellationTokenSource? _batchCts;
        /// <summary>
        /// Belongs to whichever preview load ran last; each new folder or library load cancels and
        /// replaces it.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        /// <summary>
        /// Set while an analysis run is in progress so that closing the window asks for
        /// confirmation first.
        /// </summary>
        private bool _isRunning = false;

        /// <summary>
        /// Bound to the grid in the constructor; every shown Clear runs on the UI thread and every
        /// Add goes through Dispatcher.InvokeAsync.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SmartAutoCueItem> _items = new();

        /// <summary>
        /// Case-insensitive comparer, so "Song.MP3" matches ".mp3" just as "song.mp3" does.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac"
        };

        /// <summary>
        /// Picks the start source: an existing initialFolder first, then the configured music root
        /// if it exists, otherwise library mode.
        /// </summary>
        public SmartAutoCueWindow(string? initialFolder = null)
        {
            InitializeComponent();

            DgCueResults.ItemsSource = _items;

            string startFolder = "";
            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            {
                startFolder = initialFolder;
            }
            else
            {
                string musicRoot = AppStationSettings.GetMusicRootFolder();
                if (Directory.Exists(musicRoot))
                {
                    startFolder = musicRoot;
                }
            }

            if (!string.IsNullOrEmpty(startFolder))
            {
                TxtFolderPath.Text = startFolder;
                LoadFolderPreview(startFolder);
            }
            else
            {
                // If the radio buttons route Checked to OnTargetModeChanged, this runs before the
                // window is loaded, so that handler returns early and the call below is the only
                // library load.
                RbTargetLibrary.IsChecked = true;
                LoadLibraryPreview();
            }
        }

        private void OnTargetModeChanged(object sender, RoutedEventArgs e)
        {
            // Skips events raised while the window is still being built, such as the IsChecked
            // change in the constructor.
            if (!IsLoaded) return;

            if (RbTargetFolder.IsChecked == true)
            {
                TxtFolderPath.IsEnabled = true;
                BtnBrowseFolder.IsEnabled = true;
                // Only reloads when the text box already holds an existing folder; otherwise the
                // list is left as it was.
                if (!string.IsNullOrWhiteSpace(TxtFolderPath.Text) && Directory.Exists(TxtFolderPath.Text))
                {
                    LoadFolderPreview(TxtFolderPath.Text);
                }
            }
            else
            {
                TxtFolderPath.IsEnabled = false;
                BtnBrowseFolder.IsEnabled = false;
                LoadLibraryPreview();
            }
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            // Opens at the current path when one is typed in, otherwise at the music root.
            var dialog = new OpenFolderDialog
            {
                Title = "Seleccionar Carpeta para Auto-CUE Inteligente",
                InitialDirectory = !string.IsNullOrEmpty(TxtFolderPath.Text)
                    ? TxtFolderPath.Text
                    : AppStationSettings.GetMusicRootFolder()
            };

            if (dialog.ShowDialog(this) == true)
            {
                TxtFolderPath.Text = dialog.FolderName;
                LoadFolderPreview(dialog.FolderName);
            }
        }

        /// <summary>
        /// Returns at once for a blank or missing path, leaving the list and status untouched.
        /// </summary>
        private void LoadFolderPreview(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                return;

            // Cancelling the previous load stops its chunks from landing in the list that is
            // cleared just below.
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = new CancellationTokenSource();
            var token = _previewCts.Token;

            _items.Clear();
            TxtStatus.Text = "Cargando archivos de la carpeta...";
            TxtTotalCountBadge.Text = "Cargando...";

            _ = Task.Run(async () =>
            {
                try
                {
                    var files = new List<string>();
                    // Recursive. AttributesToSkip = 0 turns off the default skipping of hidden and
                    // system files, so those are scanned as well.
                    foreach (var f in Directory.EnumerateFiles(folderPath, "*.*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
                    {
                        if (token.IsCancellationRequested) return;
                        if (AudioExtensions.Contains(Path.GetExtension(f)))
                        {
                            files.Add(f);
                        }
                    }

                    if (token.IsCancellationRequested) return;

                    // Bulk fetch all tracks for this folder
                    var dbMap = await _db.GetTracksMapByFolderAsync(folderPath);

                    var batch = new List<SmartAutoCueItem>(50);

                    for (int i = 0; i < files.Count; i++)
                    {
                        if (token.IsCancellationRequested) return;

                        string path = files[i];
                        // A file the database does not know leaves track null, so the item falls
                        // back to the file name, artist "-" and a duration of 0 shown as "--:--".
                        dbMap.TryGetValue(path, out var track);

                        string title = track?.Title ?? Path.GetFileNameWithoutExtension(path);
                        string artist = track?.Artist ?? "-";
                        double durationMs = track?.DurationMs ?? 0d;

                        string fmtCueIn = track != null && track.CueInMs > 0 ? FormatMs(track.CueInMs) : "-";
                        string fmtIntro = track != null && track.IntroMs > 0 ? FormatMs(track.IntroMs) : "-";
                        string fmtNext = track != null && track.NextMs > 0 ? FormatMs(track.NextMs) : "-";
                        string fmtCueOut = track != null && track.CueOutMs > 0 ? FormatMs(track.CueOutMs) : "-";

                        // CueOut is left out of this test, so a track whose only stored point is
                        // CueOut still shows as pending.
                        bool hasCues = track != null && (track.CueInMs > 0 || track.IntroMs > 0 || track.NextMs > 0);
                        // A stored intro marks the track as voiced; for example IntroMs 12000
                        // gives "Con Voz", while CueIn 500 with Intro 0 gives "Con Puntos CUE".
                        string badge = hasCues ? (track!.IntroMs > 0 ? "🎤 Con Voz" : "🎵 Con Puntos CUE") : "⏳ Pendiente";

                        // Durations under one hour use mm:ss; for example 245000 ms shows as
                        // "04:05", while 3700000 ms switches to "01:01:40".
                        var item = new SmartAutoCueItem
                        {
                            Track = track,
                            FullPath = path,
                            Title = title,
                            Artist = artist,
                            FormattedDuration = durationMs > 0 ? TimeSpan.FromMilliseconds(durationMs).ToString(durationMs >= 3600000 ? @"hh\:mm\:ss" : @"mm\:ss") : "--:--",
                            FormattedCueIn = fmtCueIn,
                            FormattedIntro = fmtIntro,
                            FormattedNext = fmtNext,
                            FormattedCueOut = fmtCueOut,
                            StatusBadge = badge,
                            DetailMessage = hasCues ? "Puntos CUE previamente calculados." : "Listo para análisis."
                        };

                        batch.Add(item);

                        // Hands items to the UI in chunks of 50; for example 120 files give two
                        // chunks of 50 here and a final flush of 20.
                        if (batch.Count >= 50)
                        {
                            // The copy gives the UI callback its own list, because batch is
                            // cleared and refilled while the callback may still be waiting to run.
                            var chunk = batch.ToList();
                            batch.Clear();
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // Checked again on the UI thread, since a newer load may have
                                // cleared the list after this chunk was queued.
                                if (token.IsCancellationRequested) return;
                                foreach (var s in chunk)
                                {
                                    _items.Add(s);
                                }
                                UpdateBadgesCount();
                            });
                        }
                    }

                    // Flushes the remainder under 50, which may be none, and writes the ready-status
                    // text and the count, also for a folder with no audio files.
                    if (!token.IsCancellationRequested)
                    {
                        var chunk = batch.ToList();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            foreach (var s in chunk) _items.Add(s);
                            UpdateBadgesCount();
                            TxtStatus.Text = $"{_items.Count} canciones listas. Presione '▶ Iniciar Auto-CUE Inteligente'.";
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors from enumeration or the database, such as a folder that cannot be
                    // read, only reach the status line. Items already added stay in the list.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        TxtStatus.Text = "Error al explorar: " + ex.Message;
                    });
                }
            }, token);
        }

        /// <summary>
        /// Same chunked pattern as the folder loader, but the rows come from the database search.
        /// Tracks whose file is no longer on disk are skipped.
        /// </summary>
        private void LoadLibraryPreview()
        {
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = new CancellationTokenSource();
            var token = _previewCts.Token;

            _items.Clear();
            TxtStatus.Text = "Cargando fonoteca completa desde la base de datos...";
            TxtTotalCountBadge.Text = "Cargando...";

            _ = Task.Run(async () =>
            {
                try
                {
                    var tracks = await _db.SearchTracksAsync("", 10000);

                    if (token.IsCancellationRequested) return;

                    var batch = new List<SmartAutoCueItem>(50);

                    foreach (var track in tracks)
                    {
                        if (token.IsCancellationRequested) return;
                        // Only tracks whose file is still present are listed, so the shown count
                        // can be lower than the number of database rows.
                        if (File.Exists(track.FilePath))
                        {
                            string fmtCueIn = track.CueInMs > 0 ? FormatMs(track.CueInMs) : "-";
                            string fmtIntro = track.IntroMs > 0 ? FormatMs(track.IntroMs) : "-";
                            string fmtNext = track.NextMs > 0 ? FormatMs(track.NextMs) : "-";
                            string fmtCueOut = track.CueOutMs > 0 ? FormatMs(track.CueOutMs) : "-";

                            bool hasCues = track.CueInMs > 0 || track.IntroMs > 0 || track.NextMs > 0;
                            string badge = hasCues ? (track.IntroMs > 0 ? "🎤 Con Voz" : "🎵 Con Puntos CUE") : "⏳ Pendiente";

                            var item = new SmartAutoCueItem
                            {
                                Track = track,
                                FullPath = track.FilePath,
                                Title = track.Title,
                                Artist = track.Artist,
                                FormattedDuration = track.DurationMs > 0 ? TimeSpan.FromMilliseconds(track.DurationMs).ToString(track.DurationMs >= 3600000 ? @"hh\:mm\:ss" : @"mm\:ss") : "--:--",
                                FormattedCueIn = fmtCueIn,
                                FormattedIntro = fmtIntro,
                                FormattedNext = fmtNext,
                                FormattedCueOut = fmtCueOut,
                                StatusBadge = badge,
                                DetailMessage = hasCues ? "Puntos CUE almacenados en base de datos." : "Listo para análisis."
                            };

                            batch.Add(item);

                            if (batch.Count >= 50)
                            {
                                var chunk = batch.ToList();
                                batch.Clear();
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    if (token.IsCancellationRequested) return;
                                    foreach (var s in chunk) _items.Add(s);
                                    UpdateBadgesCount();
                                });
                            }
                        }
                    }

                    if (!token.IsCancellationRequested)
                    {
                        var chunk = batch.ToList();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            foreach (var s in chunk) _items.Add(s);
                            UpdateBadgesCount();
                            TxtStatus.Text = $"{_items.Count} canciones listas de la fonoteca. Presione '▶ Iniciar Auto-CUE Inteligente'.";
                        });
                    }
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        TxtStatus.Text = "Error al cargar fonoteca: " + ex.Message;
                    });
                }
            }, token);
        }

        /// <summary>
        /// Reads and writes UI elements, so callers run it on the UI thread; the background loops
        /// reach it through the dispatcher.
        /// </summary>
        private void UpdateBadgesCount()
        {
            int total = _items.Count;
            // Counts both the preview badge "Con Voz" and the post-analysis badge "Intro
            // mm:ss.fff" as voiced.
            int vocals = _items.Count(it => it.StatusBadge.Contains("Con Voz") || it.StatusBadge.Contains("Intro"));
            TxtTotalCountBadge.Text = $"{total} canciones";
            TxtVocalCountBadge.Text = $"🎤 {vocals} con voz";
        }

        /// <summary>
        /// Async void event handler; the whole body sits in a try so that any exception still
        /// re-enables the controls.
        /// </summary>
        private async void OnStartAutoCueClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_items.Count == 0)
                {
                    MessageBox.Show(this, "No hay canciones cargadas en la lista para procesar.", "Sin canciones", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Switching source or folder during a run would reload and clear the list, so
                // these controls stay locked until the run ends.
                _isRunning = true;
                BtnStart.IsEnabled = false;
                BtnStop.IsEnabled = true;
                RbTargetFolder.IsEnabled = false;
                RbTargetLibrary.IsEnabled = false;
                BtnBrowseFolder.IsEnabled = false;

                _batchCts = new CancellationTokenSource();
                var token = _batchCts.Token;

                // Options are read on the UI thread before the background task starts and are not
                // re-read during the run.
                bool detectVocals = ChkDetectVocals.IsChecked == true;
                bool silenceTrim = ChkSilenceTrim.IsChecked == true;
                bool autoNext = ChkAutoNext.IsChecked == true;

                // The loop works on this copy, so changes to _items during the run do not shift
                // the indexes being processed.
                var snapshotItems = _items.ToList();
                int total = snapshotItems.Count;

                PbProgress.Value = 0;
                PbProgress.Maximum = total;
                TxtStatus.Text = $"Iniciando Auto-CUE Inteligente en {total} canciones...";

                int processedCount = 0;
                int vocalCount = 0;
                int instrumentalCount = 0;
                int errorCount = 0;

                await Task.Run(async () =>
                {
                    for (int i = 0; i < total; i++)
                    {
                        if (token.IsCancellationRequested) break;

                        var displayItem = snapshotItems[i];
                        string filePath = displayItem.FullPath;

                        // Awaited, so the badge and progress for item i are shown before its
                        // analysis starts.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                displayItem.StatusBadge = "⚡ Analizando...";
                                displayItem.DetailMessage = "Decodificando señal y analizando formantes vocales...";
                                PbProgress.Value = i + 1;
                                TxtStatus.Text = $"Analizando [{i + 1}/{total}]: {Path.GetFileName(filePath)}";

                                // Scroll to current item
                                try { DgCueResults.ScrollIntoView(displayItem); } catch { }
                            }
                            catch { }
                        });

                        try
                        {
                            // The silence-trim option raises the threshold from -60 dB to -45 dB;
                            // the other arguments are passed on as they stand.
                            double dbThreshold = silenceTrim ? -45.0 : -60.0;
                            var result = await _autoCue.AnalyzeTrackAsync(filePath, dbThreshold, 800, detectVocals, token);

                            // A cancellation during analysis drops this result without saving it
                            // or counting it.
                            if (token.IsCancellationRequested) break;

                            // A null result counts as an error and the loop moves on to the next
                            // item.
                            if (result == null)
                            {
                                displayItem.StatusBadge = "❌ Error";
                                displayItem.DetailMessage = "No se pudo decodificar el archivo de audio.";
                                errorCount++;
                                continue;
                            }

                            if (!autoNext)
                            {
                                // With automatic next turned off, the next point is placed on the
                                // cue-out point.
                                result.CuePoints.NextMs = result.CuePoints.CueOutMs;
                            }

                            // Uses the track found at preview time, or else looks it up by path.
                            // An unknown file is inserted first and then read back, so the object
                            // used below is the stored row.
                            var track = displayItem.Track ?? await _db.GetTrackByPathAsync(filePath);
                            if (track == null)
                            {
                                track = new TrackItem
                                {
                                    FilePath = filePath,
                                    FileName = Path.GetFileName(filePath),
                                    Title = displayItem.Title,
                                    Artist = displayItem.Artist,
                                    DurationMs = result.DurationMs,
                                    DateAddedUtc = DateTime.UtcNow
                                };
                                await _db.UpsertTrackAsync(track);
                                track = await _db.GetTrackByPathAsync(filePath);
                            }

                            if (track != null)
                            {
                                track.CueInMs = result.CuePoints.CueInMs;
                                track.IntroMs = result.CuePoints.IntroMs;
                                track.NextMs = result.CuePoints.NextMs;
                                track.CueOutMs = result.CuePoints.CueOutMs;

                                // Cue points and waveform peaks are written by id and path
                                // together.
                                await _db.UpdateTrackCuePointsAsync(track.Id, track.FilePath, result.CuePoints, result.WaveformPeaks);

                                displayItem.Track = track;
                            }

                            displayItem.FormattedCueIn = FormatMs(result.CuePoints.CueInMs);
                            displayItem.FormattedIntro = result.CuePoints.IntroMs > 0 ? FormatMs(result.CuePoints.IntroMs) : "00:00.000";
                            displayItem.FormattedNext = FormatMs(result.CuePoints.NextMs);
                            displayItem.FormattedCueOut = FormatMs(result.CuePoints.CueOutMs);
                            displayItem.DetailMessage = result.DiagnosticMessage;

                            // The badge follows VocalDetected from the analysis, not whether
                            // IntroMs is above zero.
                            if (result.VocalDetected)
                            {
                                displayItem.StatusBadge = "🎤 Intro " + FormatMs(result.CuePoints.IntroMs);
                                vocalCount++;
                            }
                            else
                            {
                                displayItem.StatusBadge = "🎵 Instrumental";
                                instrumentalCount++;
                            }

                            processedCount++;

                            await Dispatcher.InvokeAsync(() =>
                            {
                                try { UpdateBadgesCount(); } catch { }
                            });

                            // Throttle slightly to prevent CPU spikes and keep UI smooth
                            await Task.Delay(10, token);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            displayItem.StatusBadge = "❌ Error";
                            displayItem.DetailMessage = ex.Message;
                            errorCount++;
                        }
                    }
                }, token);

                // The handler resumes here on the UI thread once the await completes, so controls
                // can be set directly.
                _isRunning = false;
                BtnStart.IsEnabled = true;
                BtnStop.IsEnabled = false;
                RbTargetFolder.IsEnabled = true;
                RbTargetLibrary.IsEnabled = true;
                // The browse button is only enabled again in folder mode.
                BtnBrowseFolder.IsEnabled = RbTargetFolder.IsChecked == true;

                // The summary uses the counters; items skipped by cancellation appear in none of
                // them.
                string endMsg = token.IsCancellationRequested
                    ? $"Proceso detenido por el usuario.\n\nPistas procesadas: {processedCount}\nCon voz detectada: {vocalCount}\nInstrumentales: {instrumentalCount}\nErrores: {errorCount}"
                    : $"Auto-CUE Inteligente finalizado con éxito.\n\nTotal procesadas: {processedCount}\nCon punto de voz detectado: {vocalCount}\nInstrumentales / Sin voz: {instrumentalCount}\nErrores: {errorCount}";

                TxtStatus.Text = token.IsCancellationRequested ? "Auto-CUE cancelado." : "Auto-CUE completado con éxito.";
                MessageBox.Show(this, endMsg, "Resumen Auto-CUE Inteligente", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _isRunning = false;
                BtnStart.IsEnabled = true;
                BtnStop.IsEnabled = false;
                RbTargetFolder.IsEnabled = true;
                RbTargetLibrary.IsEnabled = true;
                BtnBrowseFolder.IsEnabled = RbTargetFolder.IsChecked == true;
                TxtStatus.Text = "Error inesperado: " + ex.Message;
                MessageBox.Show(this, "Ocurrió una excepción al procesar Auto-CUE:\n\n" + ex.Message, "Error de Proceso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnStopAutoCueClick(object sender, RoutedEventArgs e)
        {
            // Guards against cancelling twice. The stop button stays disabled until the run's
            // cleanup turns it off again.
            if (_batchCts != null && !_batchCts.IsCancellationRequested)
            {
                _batchCts.Cancel();
                BtnStop.IsEnabled = false;
                TxtStatus.Text = "Deteniendo proceso...";
            }
        }

        private void OnAuditionSelectedClick(object sender, RoutedEventArgs e)
        {
            if (DgCueResults.SelectedItem is not SmartAutoCueItem item || string.IsNullOrEmpty(item.FullPath))
                return;

            if (!File.Exists(item.FullPath))
            {
                MessageBox.Show(this, "El archivo de audio no existe en disco.", "Archivo no encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The same button toggles: while an audition is playing, a click stops it and starts
            // nothing.
            if (_audioEngine.IsAuditioning)
            {
                _audioEngine.StopAudition();
                return;
            }

            // Starts at the intro if set, else at cue-in, else at 0; for example IntroMs 0 and
            // CueInMs 1200 start at 1200.
            double introMs = item.Track?.IntroMs > 0 ? item.Track.IntroMs : (item.Track?.CueInMs ?? 0);
            _audioEngine.PlayAudition(item.FullPath, introMs, 0d);
        }

        private void OnOpenCueEditorClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedInCueEditor();
        }

        private void OnDgCueResultsDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelectedInCueEditor();
        }

        /// <summary>
        /// A file without a database row is opened as an in-memory TrackItem holding only path,
        /// name, title and artist.
        /// </summary>
        private async void OpenSelectedInCueEditor()
        {
            if (DgCueResults.SelectedItem is not SmartAutoCueItem item || string.IsNullOrEmpty(item.FullPath))
                return;

            var track = item.Track ?? await _db.GetTrackByPathAsync(item.FullPath);
            if (track == null)
            {
                track = new TrackItem
                {
                    FilePath = item.FullPath,
                    FileName = Path.GetFileName(item.FullPath),
                    Title = item.Title,
                    Artist = item.Artist
                };
            }

            var cueWindow = new CueEditorWindow(track)
            {
                Owner = this
            };

            // The row is refreshed only when the dialog returns true and a row for the path is
            // then found in the database.
            if (cueWindow.ShowDialog() == true)
            {
                // Refresh item from DB
                var updatedTrack = await _db.GetTrackByPathAsync(track.FilePath);
                if (updatedTrack != null)
                {
                    item.Track = updatedTrack;
                    item.FormattedCueIn = FormatMs(updatedTrack.CueInMs);
                    item.FormattedIntro = FormatMs(updatedTrack.IntroMs);
                    item.FormattedNext = FormatMs(updatedTrack.NextMs);
                    item.FormattedCueOut = FormatMs(updatedTrack.CueOutMs);
                    // Uses the "Intro" badge form, so UpdateBadgesCount counts the edited track as
                    // voiced.
                    item.StatusBadge = updatedTrack.IntroMs > 0 ? "🎤 Intro " + FormatMs(updatedTrack.IntroMs) : "🎵 Con Puntos CUE";
                    item.DetailMessage = "Puntos CUE editados manualmente por el usuario.";
                    UpdateBadgesCount();
                }
            }
        }

        private void OnOpenLocationClick(object sender, RoutedEventArgs e)
        {
            if (DgCueResults.SelectedItem is not SmartAutoCueItem item || string.IsNullOrEmpty(item.FullPath))
                return;

            if (File.Exists(item.FullPath))
            {
                // The /select switch opens the containing folder with the file highlighted.
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{item.FullPath}\"");
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Closing during a run needs confirmation; answering No keeps the window open and the
            // run going.
            if (_isRunning)
            {
                var res = MessageBox.Show(this, "¿Desea detener el análisis de Auto-CUE en curso y cerrar la ventana?",
                    "Confirmar Cierre", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res != MessageBoxResult.Yes) return;

                _batchCts?.Cancel();
            }
            Close();
        }

        /// <summary>
        /// Stops any preview load and analysis run, and stops a playing audition, so nothing keeps
        /// running after the window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _batchCts?.Cancel();
            _batchCts?.Dispose();
            if (_audioEngine.IsAuditioning)
            {
                _audioEngine.StopAudition();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Minutes are whole total minutes, so they can go past 59; for example 83456 ms gives
        /// "01:23.456" and 3723000 ms gives "62:03.000". Zero or negative values give "00:00.000".
        /// </summary>
        private static string FormatMs(double ms)
        {
            if (ms <= 0) return "00:00.000";
            var span = TimeSpan.FromMilliseconds(ms);
            return $"{(int)span.TotalMinutes:D2}:{span.Seconds:D2}.{span.Milliseconds:D3}";
        }
    }
}
