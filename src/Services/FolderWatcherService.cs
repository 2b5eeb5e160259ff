using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    public class FolderWatcherService : IDisposable
    {
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly BlockingCollection<string> _indexQueue = new BlockingCollection<string>(new ConcurrentQueue<string>());
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Thread _workerThread;

        public event Action<string, int> OnIndexingProgress;
        /// <summary>
        /// Dispara cuando una canción termina de indexarse en segundo plano (metadata completa).
        /// Permite refrescar la UI en caliente sin botones manuales.
        /// </summary>
        public event Action<TrackItem> OnTrackIndexed;

        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma"
        };

        public FolderWatcherService()
        {
            // This single background thread drains the queue, so files are indexed one at a time
            // in arrival order. Because it is a background thread, it does not keep the process
            // alive.
            _workerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest, // Prioridad mínima para no afectar mezclas
                Name = "almeRenBackgroundIndexer"
            };
            _workerThread.Start();
        }

        /// <summary>
        /// Inicia el seguimiento de la carpeta de música.
        /// </summary>
        public void WatchFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return;
            }

            // Escanear de forma asíncrona la carpeta y sus archivos
            _ = Task.Run(() => ScanDirectoryRecursive(folderPath), _cts.Token);
            // A folder already watched gets no second watcher; the scan above still reindexes it.
            if (_watchers.Any(w => string.Equals(w.Path, folderPath, StringComparison.OrdinalIgnoreCase))) return;

            try
            {
                var watcher = new FileSystemWatcher(folderPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };

                // These handlers run on watcher threads; BlockingCollection lets them add to the
                // queue while the worker takes from it.
                watcher.Created += (_, e) => QueueFile(e.FullPath);
                // Changed can fire several times while a file is still being written, so the same
                // path may be queued repeatedly; each pass re-reads and upserts it.
                watcher.Changed += (_, e) => QueueFile(e.FullPath);
                watcher.Renamed += (_, e) => QueueFile(e.FullPath);

                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch
            {
                // Ignorar errores de acceso de red/unidad
            }
        }

        /// <summary>
        /// Fuerza la indexación completa manual de la carpeta.
        /// </summary>
        public async Task IndexFolderManualAsync(string folderPath)
        {
            // Nothing is awaited; the returned task completes before the scan has queued any
            // files. A folder already watched keeps its one watcher.
            WatchFolder(folderPath); // Esto ya dispara el escaneo asíncrono de forma integral
            await Task.CompletedTask;
        }

        public void QueueFile(string filePath)
        {
            string ext = Path.GetExtension(filePath);
            if (SupportedExtensions.Contains(ext))
            {
                // TryAdd on an unbounded collection only fails once adding is completed or the
                // collection is disposed. In that case the path is dropped without error.
                _indexQueue.TryAdd(filePath);
            }
        }

        private void ScanDirectoryRecursive(string path)
        {
            try
            {
                var files = Directory.EnumerateFiles(path, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
                foreach (var file in files)
                {
                    if (_cts.Token.IsCancellationRequested)
                        break;

                    string ext = Path.GetExtension(file);
                    if (SupportedExtensions.Contains(ext))
                    {
                        _indexQueue.TryAdd(file);
                    }
                }
            }
            catch
            {
                // Unreadable subfolders are skipped above; other folder errors are ignored
            }
        }

        private void ProcessQueue()
        {
            int processedCount = 0;

            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // 1. Bloquear y esperar por un archivo en la cola (espera máxima de 250 ms para revisar CancellationToken)
                    if (_indexQueue.TryTake(out string filePath, 250, _cts.Token))
                    {
                        // The file may have been deleted or renamed between queuing and
                        // processing.
                        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                            continue;

                        // Indexar archivo
                        var indexedTrack = IndexSingleFile(filePath);
                        
                        if (indexedTrack != null)
                        {
                            processedCount++;
                            // The second value is the queue length after this take, which is the
                            // work still pending.
                            OnIndexingProgress?.Invoke(indexedTrack.Title, _indexQueue.Count);
                            // Disparar el evento por cada canción indexada, con la metadata ya
                            // completa (todos los campos musicales). La UI puede refrescar en caliente.
                            OnTrackIndexed?.Invoke(indexedTrack);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Ignore unhandled worker loop exceptions
                }
            }
        }

        /// <summary>
        /// Analiza un archivo, y si todo pasa bien en base de datos, retorna el TrackItem indexado; 
        /// en caso de duplicado o error retorna null.
        /// </summary>
        public TrackItem IndexSingleFile(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists)
                    return null;

                // A file whose hash cannot be computed is not indexed at all.
                string hash = QuickHashService.ComputeQuickHash(filePath);
                if (string.IsNullOrEmpty(hash))
                    return null;

                // 1. Extraer metadatos físicos robustos con TagLib#, limpiando caracteres asiáticos
                string artist = "", title = "", album = "", genre = "Variado";
                int year = 0;
                double duration = 0;
                int bitrate = 0, sampleRate = 44100, channels = 2;

                try
                {
                    using var file = TagLib.File.Create(filePath);
                    artist = TagCleanerService.PurgeAsianCharacters(file.Tag.FirstPerformer ?? "");
                    title = TagCleanerService.PurgeAsianCharacters(file.Tag.Title ?? "");
                    album = TagCleanerService.PurgeAsianCharacters(file.Tag.Album ?? "");
                    genre = TagCleanerService.PurgeAsianCharacters(file.Tag.FirstGenre ?? "Variado");
                    year = (int)file.Tag.Year;
                    // Years outside 1920–2030 are stored as 0, which treats implausible tag values
                    // as unknown.
                    if (year < 1920 || year > 2030) year = 0;

                    duration = file.Properties.Duration.TotalMilliseconds;
                    bitrate = file.Properties.AudioBitrate;
                    sampleRate = file.Properties.AudioSampleRate;
                    channels = file.Properties.AudioChannels;
                }
                catch
                {
                    // On a tag read failure, the duration is zeroed; fields already assigned keep
                    // their values.
                    duration = 0;
                }

                // 2. Fallback a nombre de archivo si la canción no tiene etiquetas ID3
                string fileNameBase = Path.GetFileNameWithoutExtension(filePath);
                // When tags are empty, the artist and title are derived from the file name without
                // its extension.
                var resolved = TagCleanerService.CleanSongMetadata(artist, title, fileNameBase);

                var track = new TrackItem
                {
                    FilePath = filePath,
                    FileHash = hash,
                    FileName = fileInfo.Name,
                    Artist = resolved.Artist,
                    Title = resolved.Title,
                    Album = album,
                    Genre = genre,
                    Year = year,
                    DurationMs = duration,
                    Bitrate = bitrate,
                    SampleRate = sampleRate > 0 ? sampleRate : 44100,
                    Channels = channels > 0 ? channels : 2,
                    DateAddedUtc = DateTime.UtcNow
                };

                // 3. Guardar en base de datos SQLite (UPSERT por hash rápido)
                return DatabaseService.Instance.UpsertTrack(track);
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Cancelling first lets the worker leave its wait before the queue and token source
            // are disposed.
            _cts.Cancel();
            foreach (var w in _watchers)
            {
                try { w.Dispose(); } catch {}
            }
            _watchers.Clear();
            _indexQueue.Dispose();
            _cts.Dispose();
        }
    }
}
