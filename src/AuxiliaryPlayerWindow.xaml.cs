/*
 * Runs a second audio player in its own window: a playlist of AuxiliaryPlaylistItem rows shown in
 * a data grid, with transport controls that drive the aux-player calls of the shared
 * BassAudioEngine. Playback state is split between the engine, which holds the playing and paused
 * flags and the position, and two window indices, _currentTrackIndex and _markedNextIndex. Every
 * add, remove, shuffle, clear and load path has to keep those indices pointing at the right items.
 * Progress reaches the UI through a 100 ms polling timer and through engine progress events. The
 * track-finished event decides whether to play the next track or stop. Lists are saved as JSON or
 * M3U and loaded from JSON, M3U or .lst.
 */
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace alreTia
{
    public partial class AuxiliaryPlayerWindow : Window
    {
        /// <summary>
        /// The engine is a process-wide singleton that outlives this window. Every handler the
        /// constructor attaches to it must therefore be detached in OnClosing, or the engine would
        /// keep calling into a closed window.
        /// </summary>
        private readonly BassAudioEngine _engine = BassAudioEngine.Instance;
        /// <summary>
        /// Bound as the grid's ItemsSource. Each add, remove or clear refreshes the summary line
        /// through the CollectionChanged handler set in the constructor. The Order of each item is
        /// its 1-based position, and RenumberPlaylist keeps it in step.
        /// </summary>
        public ObservableCollection<AuxiliaryPlaylistItem> Playlist { get; } = new ObservableCollection<AuxiliaryPlaylistItem>();

        /// <summary>
        /// Polls the engine position while a track plays. PlayTrackAtIndex and both resume paths
        /// start it. Pause, StopPlayback and OnClosing stop it.
        /// </summary>
        private readonly DispatcherTimer _playbackTimer;
        /// <summary>
        /// Index in Playlist of the track last given to the engine, or -1 when there is none.
        /// StopPlayback leaves it set, so Play can restart that track. Removing or shuffling items
        /// must move it so that it still points at the same item.
        /// </summary>
        private int _currentTrackIndex = -1;
        /// <summary>
        /// Index of the single item flagged IsNext, or -1. It takes priority over list order on
        /// Next and at track end, and it is reset to -1 once it has been used.
        /// </summary>
        private int _markedNextIndex = -1;
        /// <summary>
        /// When true, a track that ends stops playback and only preselects the following item
        /// instead of playing it.
        /// </summary>
        private bool _isAutoStopActive = false;
        /// <summary>
        /// Set between mouse-down and mouse-up on the progress slider. While it is true, both the
        /// timer tick and the engine progress handler leave the slider alone, so the thumb does not
        /// jump back while the user drags it.
        /// </summary>
        private bool _isUserSeeking = false;
        /// <summary>
        /// Starts from the item's metadata duration and is replaced by the engine's total whenever
        /// a progress event reports one. The timer uses it when the engine position reports no
        /// total.
        /// </summary>
        private double _currentTrackDurationMs = 0;

        /// <summary>
        /// Case-insensitive, so ".MP3" and ".mp3" both match. Path.GetExtension returns the leading
        /// dot, which is why every entry includes it. The folder scan and the .lst loader filter on
        /// this set.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma"
        };

        /// <summary>
        /// The order of steps matters. The grid source and the CollectionChanged hook are in place
        /// before any item can be added. The UI helpers at the end run only after
        /// InitializeComponent has created the named controls they write to.
        /// </summary>
        public AuxiliaryPlayerWindow()
        {
            InitializeComponent();
            DgAuxPlaylist.ItemsSource = Playlist;

            Playlist.CollectionChanged += (_, __) =>
            {
                UpdateListSummary();
            };

            // Render priority places the ticks ahead of lower-priority queued dispatcher work, so
            // the slider and time labels keep moving. A 100 ms interval gives ten updates a
            // second.
            _playbackTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _playbackTimer.Tick += PlaybackTimer_Tick;

            // Both engine handlers queue their work through Dispatcher.BeginInvoke before touching
            // controls, because the engine may raise these events off the UI thread.
            _engine.OnAuxPlayerProgress += Engine_OnAuxPlayerProgress;
            _engine.OnAuxPlayerTrackFinished += Engine_OnAuxPlayerTrackFinished;
            LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

            UpdateAutoStopUi();
            UpdateListSummary();
            UpdateEmptyState();
        }

        /// <summary>
        /// Detaches everything the constructor attached, so the engine and localization singletons
        /// hold no reference to the window afterwards. It then stops the aux track and any audition
        /// started from the Cue menu item, so no sound goes on after the window closes.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            _playbackTimer.Stop();
            _playbackTimer.Tick -= PlaybackTimer_Tick;
            _engine.OnAuxPlayerProgress -= Engine_OnAuxPlayerProgress;
            _engine.OnAuxPlayerTrackFinished -= Engine_OnAuxPlayerTrackFinished;
            LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            
            _engine.StopAuxTrack();
            _engine.StopAudition();
            base.OnClosing(e);
        }

        /// <summary>
        /// The localization service may call this from any thread, so the refresh is queued onto
        /// the dispatcher. The status text is rebuilt from the engine's flags because the window
        /// keeps no playing or paused field of its own.
        /// </summary>
        private void OnLanguageChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Title = LocalizationService.Instance.GetString("AuxPlayer_WindowTitle", "almeRen Studio Radio — Reproductor Auxiliar");
                UpdateAutoStopUi();
                UpdateListSummary();
                if (_engine.IsAuxPlayerPlaying)
                {
                    UpdatePlaybackStatus(true, false);
                }
                else if (_engine.IsAuxPlayerPaused)
                {
                    UpdatePlaybackStatus(false, true);
                }
                else
                {
                    UpdatePlaybackStatus(false, false);
                }
            }));
        }

        /// <summary>
        /// Right-clicking a row selects and focuses it first. The context-menu handlers all act on
        /// DgAuxPlaylist.SelectedItem, so this makes them act on the row that was clicked rather
        /// than on an earlier selection.
        /// </summary>
        private void OnDataGridRowPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                row.IsSelected = true;
                row.Focus();
            }
        }

        // ========================================
        // MENU CONTEXTUAL DE LA LISTA
        // ========================================
        private void OnContextMarkAsNextClick(object sender, RoutedEventArgs e)
        {
            // Clearing every IsNext flag first leaves at most one row marked, matching the single
            // _markedNextIndex. Marking the current track is accepted, but Next and the track-end
            // handler skip a mark equal to the current index.
            if (DgAuxPlaylist.SelectedItem is AuxiliaryPlaylistItem selected)
            {
                int index = Playlist.IndexOf(selected);
                if (index < 0) return;
                
                // Reset previously marked
                foreach (var item in Playlist)
                {
                    item.IsNext = false;
                }
                
                _markedNextIndex = index;
                selected.IsNext = true;
            }
        }

        private void OnContextPlayClick(object sender, RoutedEventArgs e)
        {
            if (DgAuxPlaylist.SelectedItem is AuxiliaryPlaylistItem selected)
            {
                int index = Playlist.IndexOf(selected);
                if (index >= 0)
                {
                    PlayTrackAtIndex(index);
                }
            }
        }

        /// <summary>
        /// Uses the engine's audition calls, not the aux-player ones. The toggle checks only
        /// whether audition is playing. A click while any file is auditioning therefore stops it,
        /// and the next click starts the selected file from 0 seconds.
        /// </summary>
        private void OnContextCueClick(object sender, RoutedEventArgs e)
        {
            if (DgAuxPlaylist.SelectedItem is AuxiliaryPlaylistItem selected)
            {
                if (string.IsNullOrEmpty(selected.FilePath) || !File.Exists(selected.FilePath))
                {
                    MessageBox.Show(this, "El archivo de audio no se encuentra disponible.", "Cue", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Toggle cueing: si el canal de cueo está activo, lo detenemos. Si no, lo cargamos a partir de 0s reproduciéndolo.
                if (_engine.IsAuditionPlaying())
                {
                    _engine.StopAudition();
                }
                else
                {
                    _engine.PlayAudition(selected.FilePath, 0);
                }
            }
        }

        /// <summary>
        /// Goes through RemovePlaylistItem, so the current and marked indices are adjusted the same
        /// way as for the row's remove button.
        /// </summary>
        private void OnContextDeleteClick(object sender, RoutedEventArgs e)
        {
            if (DgAuxPlaylist.SelectedItem is AuxiliaryPlaylistItem selected)
            {
                RemovePlaylistItem(selected);
            }
        }

        // ========================================
        // GESTIÓN DE ARCHIVOS DE LISTA Y CARPETA
        // ========================================
        private void OnAddTracksClick(object sender, RoutedEventArgs e)
        {
            // Multiselect lets several files be added at once. This path does not check
            // AudioExtensions, so a file picked through the "all files" filter is added too,
            // whatever its extension.
            var dialog = new OpenFileDialog
            {
                Title = "Añadir Pistas de Audio al Reproductor Auxiliar",
                Filter = "Archivos de Audio (*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma)|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma|Todos los archivos (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
            {
                foreach (var file in dialog.FileNames)
                {
                    // Files are appended in the order the dialog returns them. Order is taken from
                    // the count before the add: in a list of 3, the new item gets Order 4.
                    if (File.Exists(file))
                    {
                        // The tag title and artist are used when present. Otherwise the title
                        // falls back to the file name without its extension, and the artist to the
                        // literal "Música".
                        var meta = AudioMetadataHelper.ReadAudioMetadata(file);
                        string finalTitle = !string.IsNullOrWhiteSpace(meta.Title) ? meta.Title : Path.GetFileNameWithoutExtension(file);
                        string finalArtist = !string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : "Música";

                        Playlist.Add(new AuxiliaryPlaylistItem
                        {
                            Order = Playlist.Count + 1,
                            Title = finalTitle,
                            Artist = finalArtist,
                            FilePath = file,
                            DurationMs = meta.DurationMs,
                            IsPlaying = false,
                            IsPaused = false,
                            IsNext = false
                        });
                    }
                }
                // RenumberPlaylist rewrites every Order and refreshes the summary.
                // UpdateEmptyState then hides the empty-list placeholder, because
                // CollectionChanged updates only the summary.
                RenumberPlaylist();
                UpdateEmptyState();
            }
        }

        private void OnAddFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Seleccionar Carpeta para Añadir Canciones Aleatorias"
            };

            // Directory.Exists guards against a folder that was removed or renamed between being
            // chosen and being scanned.
            if (dialog.ShowDialog(this) == true && Directory.Exists(dialog.FolderName))
            {
                try
                {
                    var rnd = new Random();
                    // The search is recursive and skips unreadable subfolders, so the rest of the
                    // folder is still added.
                    var audioFiles = Directory.GetFiles(dialog.FolderName, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                                              .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
                                              .ToList();

                    // Only files whose extension is in AudioExtensions are counted. A folder with
                    // none shows a notice and leaves the list as it was.
                    if (audioFiles.Count == 0)
                    {
                        MessageBox.Show(this, "No se encontraron archivos de audio compatibles en la carpeta seleccionada.", "Añadir Carpeta", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Ordering by a fresh random key puts the found files in random order. They
                    // are then appended after the existing items, which keep their positions and
                    // indices.
                    var shuffled = audioFiles.OrderBy(a => rnd.Next()).ToList();
                    foreach (var file in shuffled)
                    {
                        var meta = AudioMetadataHelper.ReadAudioMetadata(file);
                        string finalTitle = !string.IsNullOrWhiteSpace(meta.Title) ? meta.Title : Path.GetFileNameWithoutExtension(file);
                        string finalArtist = !string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : "Música";

                        Playlist.Add(new AuxiliaryPlaylistItem
                        {
                            Order = Playlist.Count + 1,
                            Title = finalTitle,
                            Artist = finalArtist,
                            FilePath = file,
                            DurationMs = meta.DurationMs,
                            IsPlaying = false,
                            IsPaused = false,
                            IsNext = false
                        });
                    }

                    RenumberPlaylist();
                    UpdateEmptyState();
                }
                catch (Exception ex)
                {
                    // An error from the directory scan or from reading tags ends the loop and is
                    // reported here. Items added before the error stay in the list.
                    MessageBox.Show(this, $"Error al explorar la carpeta: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OnShuffleClick(object sender, RoutedEventArgs e)
        {
            // A list of zero or one items has nothing to reorder.
            if (Playlist.Count <= 1) return;

            // The current and marked items are captured as references before the reorder. Their
            // indices no longer mean anything once the list has been rebuilt.
            AuxiliaryPlaylistItem? currentTrack = _currentTrackIndex >= 0 && _currentTrackIndex < Playlist.Count
                ? Playlist[_currentTrackIndex]
                : null;
            AuxiliaryPlaylistItem? markedTrack = _markedNextIndex >= 0 && _markedNextIndex < Playlist.Count
                ? Playlist[_markedNextIndex]
                : null;

            var rnd = new Random();
            var shuffledList = Playlist.OrderBy(_ => rnd.Next()).ToList();

            // Clearing and re-adding keeps the grid bound to the same ObservableCollection
            // instance. Each step raises CollectionChanged, which refreshes the summary.
            Playlist.Clear();
            foreach (var item in shuffledList)
            {
                Playlist.Add(item);
            }

            RenumberPlaylist();
            // Looking the captured items up again restores the indices. For example, if the marked
            // item moves from index 2 to index 5, _markedNextIndex becomes 5, and the item's own
            // IsNext flag still shows the mark.
            _markedNextIndex = markedTrack != null ? Playlist.IndexOf(markedTrack) : -1;

            // Selecting the current track's new row keeps the highlight on it. The engine is not
            // touched, so playback goes on uninterrupted.
            if (currentTrack != null)
            {
                _currentTrackIndex = Playlist.IndexOf(currentTrack);
                if (_currentTrackIndex >= 0)
                {
                    DgAuxPlaylist.SelectedIndex = _currentTrackIndex;
                }
            }
        }

        private void OnNewListClick(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when there is something to lose.
            if (Playlist.Count > 0)
            {
                var res = MessageBox.Show(this, "¿Desea vaciar la lista actual del reproductor auxiliar para crear una nueva?", "Nueva Lista Auxiliar", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res != MessageBoxResult.Yes) return;
            }

            // StopPlayback runs before Clear so it can still reset the flags on the current item.
            // Both indices are then set to -1 because no items remain for them to point to.
            StopPlayback();
            Playlist.Clear();
            _currentTrackIndex = -1;
            _markedNextIndex = -1;
            ResetNowPlayingUi();
            UpdateEmptyState();
        }

        private void OnSaveListClick(object sender, RoutedEventArgs e)
        {
            // An empty list is refused before any dialog opens, so no empty file is written.
            if (Playlist.Count == 0)
            {
                MessageBox.Show(this, "La lista auxiliar está vacía. Añada canciones o cuñas antes de guardar.", "Guardar Playlist", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Guardar Lista de Emisión almeRen",
                Filter = "Playlists almeRen (*.ebosslist)|*.ebosslist|Lista JSON (*.json)|*.json|Lista de Reproducción M3U (*.m3u)|*.m3u",
                DefaultExt = ".ebosslist",
                FileName = $"Pauta_almeRen_{DateTime.Now:yyyyMMdd_HHmm}.ebosslist"
            };

            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                    // The format is chosen from the file name's extension, not from the filter the
                    // user picked. .m3u8 is written the same way as .m3u, and every other
                    // extension is written as JSON.
                    if (ext == ".m3u" || ext == ".m3u8")
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("#EXTM3U");
                        foreach (var item in Playlist)
                        {
                            // EXTINF takes whole seconds, truncated. A track of 215 900 ms gives
                            // the line "#EXTINF:215,Artist - Title", followed by its path on the
                            // next line.
                            int dur = (int)(item.DurationMs / 1000.0);
                            sb.AppendLine($"#EXTINF:{dur},{item.Artist} - {item.Title}");
                            // Paths are written as stored in the items. The loader resolves
                            // relative ones against the playlist's folder, and rooted ones are
                            // used as they are.
                            sb.AppendLine(item.FilePath);
                        }
                        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                    }
                    else
                    {
                        // Por defecto o .json / .ebosslist
                        var saveList = new List<PlaylistItem>();
                        // Each row becomes a PlaylistItem with a nested TrackItem, the shape the
                        // loader reads back. TargetPath and CurrentTrack.FilePath hold the same
                        // path, so the loader finds it through either field.
                        foreach (var item in Playlist)
                        {
                            var track = new TrackItem
                            {
                                FilePath = item.FilePath,
                                Title = item.Title,
                                Artist = item.Artist,
                                DurationMs = item.DurationMs
                            };

                            saveList.Add(new PlaylistItem
                            {
                                Title = item.Title,
                                Artist = item.Artist,
                                TargetPath = item.FilePath,
                                DurationMs = item.DurationMs,
                                CurrentTrack = track,
                                ItemType = PlaylistItemType.Track,
                                PlayState = ItemPlayState.Scheduled
                            });
                        }

                        // Indented output keeps the file readable. The loader deserializes with
                        // default options, so the property names written here are the ones it
                        // matches.
                        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                        string json = JsonSerializer.Serialize(saveList, jsonOptions);
                        File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
                    }
                    // Shown after either branch succeeds. A write error skips it and goes to the
                    // catch below.
                    MessageBox.Show(this, "Lista de emisión almeRen guardada con éxito.", "almeRen Studio Radio", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Error al guardar la lista: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// async void because the .lst branch awaits the parser. Exceptions thrown after that await
        /// still land in the try/catch inside this method.
        /// </summary>
        private async void OnLoadListClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Cargar Lista de Emisión almeRen",
                Filter = "Playlists almeRen (*.ebosslist;*.json)|*.ebosslist;*.json|Todas las Listas (*.ebosslist;*.json;*.m3u;*.m3u8;*.lst)|*.ebosslist;*.json;*.m3u;*.m3u8;*.lst|Todos los archivos (*.*)|*.*",
                DefaultExt = ".ebosslist",
                Multiselect = false
            };

            if (dialog.ShowDialog(this) == true && File.Exists(dialog.FileName))
            {
                try
                {
                    // The current list is stopped and cleared before the file is read. A load that
                    // fails partway therefore leaves whatever entries were added before the error.
                    StopPlayback();
                    Playlist.Clear();
                    _currentTrackIndex = -1;
                    _markedNextIndex = -1;

                    // The branch is chosen by extension. Any other extension, which the "all
                    // files" filter lets through, adds nothing and leaves the list empty.
                    string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                    if (ext == ".ebosslist" || ext == ".json")
                    {
                        string rawText = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                        var loaded = JsonSerializer.Deserialize<List<PlaylistItem>>(rawText);
                        if (loaded != null && loaded.Count > 0)
                        {
                            foreach (var item in loaded)
                            {
                                // TargetPath is preferred, then CurrentTrack.FilePath, then an
                                // empty string. File.Exists returns false for the empty string, so
                                // such an entry is skipped.
                                string filePath = string.IsNullOrEmpty(item.TargetPath) ? item.CurrentTrack?.FilePath ?? "" : item.TargetPath;
                                if (File.Exists(filePath))
                                {
                                    // Each field falls back in turn: the item's own value, then
                                    // the nested track's value, then a default taken from the file
                                    // name or the literal "Música".
                                    string title = string.IsNullOrWhiteSpace(item.Title) ? (item.CurrentTrack?.Title ?? Path.GetFileNameWithoutExtension(filePath)) : item.Title;
                                    string artist = string.IsNullOrWhiteSpace(item.Artist) ? (item.CurrentTrack?.Artist ?? "Música") : item.Artist;
                                    // Duration comes from the item, then from the nested track. If
                                    // both are 0 or missing, the file's tags are read, so an entry
                                    // saved with DurationMs 0 gets its length from the audio file.
                                    double dur = item.DurationMs > 0 ? item.DurationMs : (item.CurrentTrack?.DurationMs ?? 0);
                                    
                                    if (dur <= 0)
                                    {
                                        var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
                                        dur = meta.DurationMs;
                                    }

                                    Playlist.Add(new AuxiliaryPlaylistItem
                                    {
                                        Order = Playlist.Count + 1,
                                        Title = title,
                                        Artist = artist,
                                        FilePath = filePath,
                                        DurationMs = dur,
                                        IsPlaying = false,
                                        IsPaused = false,
                                        IsNext = false
                                    });
                                }
                            }
                        }
                    }
                    else if (ext == ".m3u" || ext == ".m3u8")
                    {
                        string[] lines = File.ReadAllLines(dialog.FileName);
                        string? lastArtist = null;
                        string? lastTitle = null;

                        // An #EXTINF line sets a pending artist and title for the next path line
                        // only. Both are cleared after every path line, whether or not that file
                        // exists, so they never carry over to a later entry.
                        foreach (string line in lines)
                        {
                            string cleanLine = line.Trim();
                            if (string.IsNullOrWhiteSpace(cleanLine)) continue;

                            if (cleanLine.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
                            {
                                // The display text is what follows the first comma; a line ending
                                // at the comma gives none. "#EXTINF:215,Band - Song - Live" splits
                                // at the first " - " into artist "Band" and title "Song - Live".
                                // Without " - ", the whole text becomes the title.
                                int commaIdx = cleanLine.IndexOf(',');
                                if (commaIdx >= 0 && commaIdx < cleanLine.Length - 1)
                                {
                                    string info = cleanLine.Substring(commaIdx + 1).Trim();
                                    if (info.Contains(" - "))
                                    {
                                        string[] parts = info.Split(new[] { " - " }, 2, StringSplitOptions.None);
                                        lastArtist = parts[0].Trim();
                                        lastTitle = parts[1].Trim();
                                    }
                                    else
                                    {
                                        lastTitle = info;
                                    }
                                }
                            }
                            else if (!cleanLine.StartsWith("#"))
                            {
                                // Other lines starting with # are directives and are ignored. A
                                // relative path is joined to the playlist's folder: "music\a.mp3"
                                // in a list stored in C:\lists becomes C:\lists\music\a.mp3.
                                string filePath = cleanLine;
                                if (!Path.IsPathRooted(filePath))
                                {
                                    string dir = Path.GetDirectoryName(dialog.FileName) ?? "";
                                    filePath = Path.Combine(dir, filePath);
                                }

                                if (File.Exists(filePath))
                                {
                                    // The EXTINF seconds are not kept, so the duration always
                                    // comes from the file's tags. Tag values fill in only where
                                    // the EXTINF line left a field empty.
                                    var meta = AudioMetadataHelper.ReadAudioMetadata(filePath);
                                    string title = !string.IsNullOrWhiteSpace(lastTitle) ? lastTitle : meta.Title;
                                    string artist = !string.IsNullOrWhiteSpace(lastArtist) ? lastArtist : (!string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : "Música");

                                    Playlist.Add(new AuxiliaryPlaylistItem
                                    {
                                        Order = Playlist.Count + 1,
                                        Title = title,
                                        Artist = artist,
                                        FilePath = filePath,
                                        DurationMs = meta.DurationMs,
                                        IsPlaying = false,
                                        IsPaused = false,
                                        IsNext = false
                                    });
                                }

                                lastArtist = null;
                                lastTitle = null;
                            }
                        }
                    }
                    else if (ext == ".lst")
                    {
                        // ZaraRadio lists are read with the migration's parser; entries that are
                        // not existing audio files (markers, folders, linked lists) are skipped.
                        var entries = await ZaraRadioMigrationService.Instance.ParseZaraPlaylistFileAsync(dialog.FileName);
                        // Only entries that exist and whose extension is in AudioExtensions are
                        // added. The tag duration is preferred, and the duration the list stores
                        // is used only when the tags give 0 or less.
                        foreach (var entry in entries.Where(x => x.Exists && AudioExtensions.Contains(Path.GetExtension(x.RawPath))))
                        {
                            var meta = AudioMetadataHelper.ReadAudioMetadata(entry.RawPath);
                            Playlist.Add(new AuxiliaryPlaylistItem
                            {
                                Order = Playlist.Count + 1,
                                Title = !string.IsNullOrWhiteSpace(meta.Title) ? meta.Title : Path.GetFileNameWithoutExtension(entry.RawPath),
                                Artist = !string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : "Música",
                                FilePath = entry.RawPath,
                                DurationMs = meta.DurationMs > 0 ? meta.DurationMs : entry.DurationMs,
                                IsPlaying = false,
                                IsPaused = false,
                                IsNext = false
                            });
                        }
                    }

                    // Runs after every branch, including an unrecognised extension, so Order, the
                    // summary and the placeholder all match what was loaded.
                    RenumberPlaylist();
                    UpdateEmptyState();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Error al cargar la lista: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Each row's remove button carries its item in Tag, so the clicked row is removed whatever
        /// the grid selection is.
        /// </summary>
        private void OnRemoveTrackClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is AuxiliaryPlaylistItem item)
            {
                RemovePlaylistItem(item);
            }
        }

        /// <summary>
        /// The indices are adjusted before Remove, while idx is still the item's old position.
        /// Removing the current track stops playback. Removing an item above it shifts it down one:
        /// with current 5, removing index 2 leaves current 4. The marked index follows the same
        /// rule, but on a direct hit it is only cleared and playback goes on.
        /// </summary>
        private void RemovePlaylistItem(AuxiliaryPlaylistItem item)
        {
            int idx = Playlist.IndexOf(item);
            
            if (idx == _currentTrackIndex)
            {
                StopPlayback();
                _currentTrackIndex = -1;
            }
            else if (idx < _currentTrackIndex)
            {
                _currentTrackIndex--;
            }

            if (idx == _markedNextIndex)
            {
                _markedNextIndex = -1;
            }
            else if (idx < _markedNextIndex)
            {
                _markedNextIndex--;
            }

            Playlist.Remove(item);
            RenumberPlaylist();
            UpdateEmptyState();
        }

        /// <summary>
        /// Double-clicking a row plays it from the start, even if it is the track already playing.
        /// </summary>
        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DgAuxPlaylist.SelectedItem is AuxiliaryPlaylistItem selected)
            {
                int index = Playlist.IndexOf(selected);
                if (index >= 0)
                {
                    PlayTrackAtIndex(index);
                }
            }
        }

        // ========================================
        // CONTROLES DE TRANSPORTE
        // ========================================
        private void OnPlayTrackClick(object sender, RoutedEventArgs e)
        {
            // When the engine is paused, Play resumes in place and ignores the selection.
            // Otherwise it starts from the selected row, else from the last current track, else
            // from index 0. With nothing selected after stopping on index 3, Play restarts index 3
            // from the beginning.
            if (Playlist.Count == 0) return;

            if (_engine.IsAuxPlayerPaused)
            {
                _engine.ResumeAuxTrack();
                _playbackTimer.Start();
                UpdatePlaybackStatus(true, false);
                return;
            }

            int startIndex = DgAuxPlaylist.SelectedIndex >= 0 ? DgAuxPlaylist.SelectedIndex : (_currentTrackIndex >= 0 ? _currentTrackIndex : 0);
            PlayTrackAtIndex(startIndex);
        }

        private void OnPauseTrackClick(object sender, RoutedEventArgs e)
        {
            // Works as a pause/resume toggle read from the engine's flags. When nothing is loaded,
            // it does nothing.
            if (_engine.IsAuxPlayerPlaying)
            {
                _engine.PauseAuxTrack();
                _playbackTimer.Stop();
                UpdatePlaybackStatus(false, true);
            }
            else if (_engine.IsAuxPlayerPaused)
            {
                _engine.ResumeAuxTrack();
                _playbackTimer.Start();
                UpdatePlaybackStatus(true, false);
            }
        }

        private void OnStopTrackClick(object sender, RoutedEventArgs e)
        {
            StopPlayback();
        }

        private void OnPrevTrackClick(object sender, RoutedEventArgs e)
        {
            if (Playlist.Count == 0) return;

            // Past 3 seconds, Prev restarts the current track; within them, it plays the previous
            // item. At 40 s on index 4 it seeks back to 0. At 2.5 s on index 4 it plays index 3.
            // On index 0, or with no current track, it plays index 0.
            var pos = _engine.GetAuxPlayerPosition();
            if (pos.CurrentMs > 3000 && _currentTrackIndex >= 0)
            {
                _engine.SeekAuxTrack(0);
                SliderProgress.Value = 0;
            }
            else if (_currentTrackIndex > 0)
            {
                PlayTrackAtIndex(_currentTrackIndex - 1);
            }
            else if (Playlist.Count > 0)
            {
                PlayTrackAtIndex(0);
            }
        }

        private void OnNextTrackClick(object sender, RoutedEventArgs e)
        {
            if (Playlist.Count == 0) return;

            // A valid mark that is not the current track wins and is consumed. Otherwise the next
            // item plays, and past the last item playback stops. With no current track (-1), Next
            // starts index 0.
            if (_markedNextIndex >= 0 && _markedNextIndex < Playlist.Count && _markedNextIndex != _currentTrackIndex)
            {
                int target = _markedNextIndex;
                _markedNextIndex = -1; // consume it
                PlayTrackAtIndex(target);
                return;
            }

            if (_currentTrackIndex + 1 < Playlist.Count)
            {
                PlayTrackAtIndex(_currentTrackIndex + 1);
            }
            else
            {
                StopPlayback();
            }
        }

        private void OnToggleAutoStopClick(object sender, RoutedEventArgs e)
        {
            // Only the flag and its button change. The new setting takes effect the next time a
            // track finishes.
            _isAutoStopActive = !_isAutoStopActive;
            UpdateAutoStopUi();
        }

        private void PlayTrackAtIndex(int index)
        {
            // Every play path goes through here. Out-of-range indices are ignored. The previous
            // item's flags are cleared first, so only one row shows as playing.
            if (index < 0 || index >= Playlist.Count) return;

            if (_currentTrackIndex >= 0 && _currentTrackIndex < Playlist.Count)
            {
                Playlist[_currentTrackIndex].IsPlaying = false;
                Playlist[_currentTrackIndex].IsPaused = false;
            }

            _currentTrackIndex = index;
            var track = Playlist[_currentTrackIndex];
            
            // Whatever item is started loses its IsNext flag. The mark index is cleared only if it
            // pointed at this item.
            track.IsNext = false;
            if (_markedNextIndex == index)
            {
                _markedNextIndex = -1;
            }

            // The metadata duration sets the slider range. A value of 0 uses a maximum of 100
            // instead, until the timer or a progress event supplies the engine's total.
            _currentTrackDurationMs = track.DurationMs;

            bool success = _engine.PlayAuxTrack(track.FilePath);
            if (success)
            {
                track.IsPlaying = true;
                track.IsPaused = false;
                DgAuxPlaylist.SelectedIndex = _currentTrackIndex;
                DgAuxPlaylist.ScrollIntoView(track);

                TxtNowPlayingTitle.Text = track.Title;
                TxtNowPlayingArtist.Text = track.Artist;
                TxtDuration.Text = track.DurationFormatted;
                SliderProgress.Maximum = _currentTrackDurationMs > 0 ? _currentTrackDurationMs : 100;
                SliderProgress.Value = 0;

                UpdatePlaybackStatus(true, false);
                _playbackTimer.Start();
            }
            else
            {
                // The index has already moved to the failed item, so StopPlayback clears that
                // item's flags, and a later Next continues from the item after it.
                MessageBox.Show(this, $"No se pudo reproducir el archivo:\n{track.FilePath}", "Aviso de Reproducción", MessageBoxButton.OK, MessageBoxImage.Warning);
                StopPlayback();
            }
        }

        private void StopPlayback()
        {
            // The timer stops first, so no tick runs between stopping the engine and resetting the
            // labels. _currentTrackIndex is kept, and the now-playing title and artist stay on
            // screen.
            _playbackTimer.Stop();
            _engine.StopAuxTrack();
            
            if (_currentTrackIndex >= 0 && _currentTrackIndex < Playlist.Count)
            {
                Playlist[_currentTrackIndex].IsPlaying = false;
                Playlist[_currentTrackIndex].IsPaused = false;
            }

            UpdatePlaybackStatus(false, false);
            SliderProgress.Value = 0;
            TxtElapsed.Text = "00:00";
            TxtRemaining.Text = "  (-00:00)";
        }

        private void SelectTrackIndex(int index)
        {
            // Moves the current index and fills the now-playing panel without starting playback.
            // Play then starts the highlighted row, because it prefers the grid selection.
            // Out-of-range indices change nothing.
            if (index >= 0 && index < Playlist.Count)
            {
                _currentTrackIndex = index;
                DgAuxPlaylist.SelectedIndex = index;
                DgAuxPlaylist.ScrollIntoView(Playlist[index]);
                
                TxtNowPlayingTitle.Text = Playlist[index].Title;
                TxtNowPlayingArtist.Text = Playlist[index].Artist;
                TxtDuration.Text = Playlist[index].DurationFormatted;
                SliderProgress.Maximum = Playlist[index].DurationMs > 0 ? Playlist[index].DurationMs : 100;
                SliderProgress.Value = 0;
            }
        }

        // ========================================
        // BARRA DE PROGRESO Y POSICIÓN
        // ========================================
        private void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            // The engine's total is used when positive; otherwise the stored duration is used, and
            // with neither the labels stay as they are. At 83 500 ms of 215 000, the labels show
            // 01:23 and (-02:11).
            if (_isUserSeeking) return;

            if (_engine.IsAuxPlayerPlaying)
            {
                var pos = _engine.GetAuxPlayerPosition();
                double currentMs = pos.CurrentMs;
                double totalMs = pos.TotalMs;

                if (totalMs <= 0 && _currentTrackDurationMs > 0)
                    totalMs = _currentTrackDurationMs;

                if (totalMs > 0)
                {
                    SliderProgress.Maximum = totalMs;
                    SliderProgress.Value = Math.Min(currentMs, totalMs);

                    var elapsed = TimeSpan.FromMilliseconds(currentMs);
                    var remaining = TimeSpan.FromMilliseconds(Math.Max(0, totalMs - currentMs));
                    var total = TimeSpan.FromMilliseconds(totalMs);

                    TxtElapsed.Text = $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
                    TxtDuration.Text = $"{total.Minutes:D2}:{total.Seconds:D2}";
                    TxtRemaining.Text = $"  (-{remaining.Minutes:D2}:{remaining.Seconds:D2})";
                }
            }
        }

        /// <summary>
        /// Gives the same display as the tick, driven by engine events. A positive total also
        /// replaces _currentTrackDurationMs, so the timer's fallback uses the engine's figure. The
        /// timer and this handler both write the same labels, and whichever runs last is what
        /// shows.
        /// </summary>
        private void Engine_OnAuxPlayerProgress(double currentMs, double totalMs)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isUserSeeking) return;

                if (totalMs > 0)
                {
                    _currentTrackDurationMs = totalMs;
                    SliderProgress.Maximum = totalMs;
                    SliderProgress.Value = Math.Min(currentMs, totalMs);

                    var elapsed = TimeSpan.FromMilliseconds(currentMs);
                    var remaining = TimeSpan.FromMilliseconds(Math.Max(0, totalMs - currentMs));
                    var total = TimeSpan.FromMilliseconds(totalMs);

                    TxtElapsed.Text = $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
                    TxtDuration.Text = $"{total.Minutes:D2}:{total.Seconds:D2}";
                    TxtRemaining.Text = $"  (-{remaining.Minutes:D2}:{remaining.Seconds:D2})";
                }
            }));
        }

        private void Engine_OnAuxPlayerTrackFinished()
        {
            // With Auto-Stop on, the mark is only selected, not consumed. It stays pending until
            // Play starts it through PlayTrackAtIndex, which then clears it. With Auto-Stop off,
            // the same rule as Next applies: a mark other than the current track first, then the
            // next item, then stop at the end of the list.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isAutoStopActive)
                {
                    // Auto-Stop detiene en seco
                    StopPlayback();
                    
                    // Seleccionamos la siguiente pista en caso de que el operador reactive el PLAY manualmente
                    if (_markedNextIndex >= 0 && _markedNextIndex < Playlist.Count)
                    {
                        SelectTrackIndex(_markedNextIndex);
                    }
                    else if (_currentTrackIndex + 1 < Playlist.Count)
                    {
                        SelectTrackIndex(_currentTrackIndex + 1);
                    }
                }
                else
                {
                    // Reproducción continua de la lista
                    if (_markedNextIndex >= 0 && _markedNextIndex < Playlist.Count && _markedNextIndex != _currentTrackIndex)
                    {
                        int target = _markedNextIndex;
                        _markedNextIndex = -1;
                        PlayTrackAtIndex(target);
                    }
                    else if (_currentTrackIndex + 1 < Playlist.Count)
                    {
                        PlayTrackAtIndex(_currentTrackIndex + 1);
                    }
                    else
                    {
                        StopPlayback();
                    }
                }
            }));
        }

        // ========================================
        // BARRA DE PROGRESO INTERACTIVA
        // ========================================
        private void OnSliderProgressMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a drag; the timer and progress handler leave the thumb alone until mouse-up.
            _isUserSeeking = true;
        }

        private void OnSliderProgressMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isUserSeeking)
            {
                _isUserSeeking = false;
                // The slider holds milliseconds, while SeekAuxTrack takes seconds: a thumb at 90
                // 000 seeks to 90.0.
                double seekSec = SliderProgress.Value / 1000.0;
                _engine.SeekAuxTrack(seekSec);
            }
        }

        private void OnSliderProgressValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // During a drag only the elapsed label follows the thumb. When not dragging, the timer
            // and progress events set these labels themselves.
            if (_isUserSeeking)
            {
                var elapsed = TimeSpan.FromMilliseconds(e.NewValue);
                TxtElapsed.Text = $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }
        }

        // ========================================
        // VOLUMEN DEL REPRODUCTOR AUXILIAR
        // ========================================
        private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's 0–100 range maps to an engine volume of 0.0–1.0, so 75 gives 0.75. The
            // null check covers the case where this fires while InitializeComponent is still
            // setting initial values, before TxtVolume is assigned.
            float vol = (float)(e.NewValue / 100.0);
            _engine.SetAuxPlayerVolume(vol);
            if (TxtVolume != null)
            {
                TxtVolume.Text = $"{(int)e.NewValue}%";
            }
        }

        // ========================================
        // HELPERS DE ACTUALIZACIÓN DE INTERFAZ VISUAL
        // ========================================
        private void UpdatePlaybackStatus(bool isPlaying, bool isPaused)
        {
            // isPlaying takes precedence over isPaused, and passing false for both shows the
            // stopped state. The texts come from the localization service, with the Spanish
            // literals as fallbacks, and new brushes are built from hex strings on every call.
            if (isPlaying)
            {
                TxtPlaybackStatus.Text = LocalizationService.Instance.GetString("AuxPlayer_Status_Playing", "▶ REPRODUCIENDO");
                TxtPlaybackStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10b981"));
                BdPlaybackStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10b981"));
                BdPlaybackStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064e3b"));
            }
            else if (isPaused)
            {
                TxtPlaybackStatus.Text = LocalizationService.Instance.GetString("AuxPlayer_Status_Paused", "❚❚ EN PAUSA");
                TxtPlaybackStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                BdPlaybackStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                BdPlaybackStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#451a03"));
            }
            else
            {
                TxtPlaybackStatus.Text = LocalizationService.Instance.GetString("AuxPlayer_Status_Stopped", "⏹ DETENIDO");
                TxtPlaybackStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94a3b8"));
                BdPlaybackStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
                BdPlaybackStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1e293b"));
            }
        }

        private void UpdateAutoStopUi()
        {
            // Shows the current value of _isAutoStopActive. It runs on construction, on each
            // toggle and on a language change, so the label is always in the current language.
            if (_isAutoStopActive)
            {
                TxtAutoStopLabel.Text = LocalizationService.Instance.GetString("AuxPlayer_Btn_AutoStop_On", "Auto-Stop: ON");
                TxtAutoStopLabel.Foreground = Brushes.White;
                TxtAutoStopIcon.Foreground = Brushes.White;
                BtnAutoStop.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7f1d1d"));
                BtnAutoStop.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ef4444"));
            }
            else
            {
                TxtAutoStopLabel.Text = LocalizationService.Instance.GetString("AuxPlayer_Btn_AutoStop_Off", "Auto-Stop: OFF");
                TxtAutoStopLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94a3b8"));
                TxtAutoStopIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94a3b8"));
                BtnAutoStop.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1e293b"));
                BtnAutoStop.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
            }
        }

        private void ResetNowPlayingUi()
        {
            // Restores the idle texts, zeroes the time labels and slider, and shows the stopped
            // status. It is used when a new list is started.
            TxtNowPlayingTitle.Text = LocalizationService.Instance.GetString("AuxPlayer_NowPlaying_Idle", "Sin pista en reproducción");
            TxtNowPlayingArtist.Text = LocalizationService.Instance.GetString("AuxPlayer_NowPlaying_Prompt", "Seleccione una canción y presione Play");
            TxtElapsed.Text = "00:00";
            TxtDuration.Text = "00:00";
            TxtRemaining.Text = "  (-00:00)";
            SliderProgress.Value = 0;
            UpdatePlaybackStatus(false, false);
        }

        private void RenumberPlaylist()
        {
            // Order is 1-based: index 0 gets 1. This must run after any reorder, insert or removal
            // so the Order column matches each row's position.
            for (int i = 0; i < Playlist.Count; i++)
            {
                Playlist[i].Order = i + 1;
            }
            UpdateListSummary();
        }

        private void UpdateListSummary()
        {
            int totalTracks = Playlist.Count;
            var totalDurMs = Playlist.Sum(x => x.DurationMs);
            var ts = TimeSpan.FromMilliseconds(totalDurMs);
            // Switches to h:mm:ss once the total reaches an hour, using whole hours: 4 500 000 ms
            // shows 1:15:00 and 754 000 ms shows 12:34.
            string durStr = ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
            TxtListSummary.Text = $"Pistas: {totalTracks} • Duración Total: {durStr}";
        }

        private void UpdateEmptyState()
        {
            // The placeholder is shown only for an empty list. It is called explicitly after adds,
            // removals and clears, because CollectionChanged updates only the summary.
            PanelEmptyState.Visibility = Playlist.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
