/*
 * Finds duplicate audio files, either among tracks already stored in the database or among audio
 * files under a folder on disk. Both scans run on the thread pool and build one DuplicateTrackItem
 * per file, holding its size, bitrate, duration and tags. They then hand that list to
 * GroupAndFilterDuplicates. That method puts items into buckets by up to three keys, merges every
 * bucket of two or more through a union-find keyed by file path so that matches chain across keys,
 * and flags the top-ranked copy of each group to keep and the rest for deletion.
 * DeleteSelectedTracksAsync later removes the chosen files from disk and their rows from the
 * database.
 */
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
    /// <summary>
    /// Servicio de detección y limpieza de archivos de audio duplicados.
    /// Analiza tanto la base de datos de SQLite como las carpetas físicas del disco duro.
    /// Evalúa coincidencias mediante tres algoritmos: metadatos (Artista/Título), 
    /// nombre de archivo + duración, y tamaño exacto de archivo físico.
    /// </summary>
    public class DuplicateDetectorService
    {
        /// <summary>
        /// Lazy singleton whose default thread-safety mode builds the instance only once, even on
        /// concurrent first access; the constructor is private, so Instance is the only way to get
        /// one.
        /// </summary>
        private static readonly Lazy<DuplicateDetectorService> _instance = new Lazy<DuplicateDetectorService>(() => new DuplicateDetectorService());
        public static DuplicateDetectorService Instance => _instance.Value;

        /// <summary>
        /// Taken from DatabaseService.Instance when this singleton is built; every scan and
        /// deletion below goes through it.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;

        /// <summary>
        /// Used only by the folder scan; Path.GetExtension returns the dot-prefixed extension, and
        /// the comparer ignores case, so ".MP3" also matches.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma"
        };

        private DuplicateDetectorService()
        {
        }

        /// <summary>
        /// Analiza la base de datos de SQLite (canciones ya importadas/analizadas).
        /// </summary>
        public async Task<List<DuplicateTrackItem>> ScanDatabaseForDuplicatesAsync(
            bool matchArtistTitle, 
            bool matchFileNameDuration, 
            bool matchFileSize,
            IProgress<DuplicateScanProgress>? progress, 
            CancellationToken ct)
        {
            // The token passed to Task.Run only stops a run that has not started yet; inside,
            // ThrowIfCancellationRequested ends the task as cancelled between tracks.
            return await Task.Run(async () =>
            {
                progress?.Report(new DuplicateScanProgress { StatusText = "Consultando fonoteca de canciones registradas..." });
                // Only the tracks this query returns are compared; files on disk that are not in
                // the database are never seen by this scan.
                var tracks = await _db.GetAllTracksAsync("", "", "", 100000);
                
                if (tracks.Count == 0)
                {
                    // An empty library returns at once, with no grouping and no final progress
                    // report.
                    return new List<DuplicateTrackItem>();
                }

                var rawItems = new List<DuplicateTrackItem>();
                int total = tracks.Count;
                
                for (int i = 0; i < tracks.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var track = tracks[i];
                    
                    // Size stays 0 when the file is missing or unreadable, so such items can never
                    // join a size bucket, which needs more than 200 KB.
                    long size = 0;
                    try
                    {
                        if (File.Exists(track.FilePath))
                        {
                            size = new FileInfo(track.FilePath).Length;
                        }
                    }
                    catch { }

                    var item = new DuplicateTrackItem
                    {
                        Id = track.Id,
                        FilePath = track.FilePath,
                        Artist = track.Artist,
                        Title = track.Title,
                        DurationMs = track.DurationMs,
                        Bitrate = track.Bitrate,
                        FileSizeBytes = size,
                        DateAddedUtc = track.DateAddedUtc
                    };
                    rawItems.Add(item);

                    // Reports on the first item, every 250th, and the last; for 600 tracks the
                    // counts shown are 1, 251, 501 and 600.
                    if (i % 250 == 0 || i == total - 1)
                    {
                        progress?.Report(new DuplicateScanProgress
                        {
                            ProcessedFiles = i + 1,
                            TotalFiles = total,
                            CurrentFile = track.FileName,
                            StatusText = $"Indexando metadatos ({i + 1}/{total})..."
                        });
                    }
                }

                // Ejecutar algoritmos de detección
                return GroupAndFilterDuplicates(rawItems, matchArtistTitle, matchFileNameDuration, matchFileSize, progress, ct);
            }, ct);
        }

        /// <summary>
        /// Escanea una carpeta física (ej. C:\Musica) recursiva o superficialmente en tiempo real.
        /// </summary>
        public async Task<List<DuplicateTrackItem>> ScanFolderForDuplicatesAsync(
            string folderPath,
            bool includeSubfolders,
            bool matchArtistTitle, 
            bool matchFileNameDuration, 
            bool matchFileSize,
            IProgress<DuplicateScanProgress>? progress, 
            CancellationToken ct)
        {
            return await Task.Run(async () =>
            {
                // A missing folder yields an empty list without any progress report.
                if (!Directory.Exists(folderPath))
                {
                    return new List<DuplicateTrackItem>();
                }

                progress?.Report(new DuplicateScanProgress { StatusText = "Buscando archivos de audio en la carpeta seleccionada..." });

                // AttributesToSkip = 0 includes hidden and system files, which enumeration skips
                // by default; IgnoreInaccessible skips unreadable subfolders instead of throwing.
                var searchOption = new EnumerationOptions { RecurseSubdirectories = includeSubfolders, IgnoreInaccessible = true, AttributesToSkip = 0 };
                // The listing is materialized first so that the total is known before any progress
                // report.
                var allFiles = Directory.EnumerateFiles(folderPath, "*.*", searchOption)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
                    .ToList();

                int total = allFiles.Count;
                var rawItems = new List<DuplicateTrackItem>();

                for (int i = 0; i < allFiles.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    string path = allFiles[i];

                    long size = 0;
                    int bitrate = 0;
                    try
                    {
                        // A failed FileInfo read leaves size at 0, which keeps the file out of
                        // size matching and out of the bitrate estimate.
                        size = new FileInfo(path).Length;
                    }
                    catch { }

                    // Intentar recuperar info de la DB para usar metadatos limpios
                    var trackDb = await _db.GetTrackByPathAsync(path);
                    string artist;
                    string title;
                    double duration;
                    // Stays 0 for files not found in the database; at deletion only the path-based
                    // delete then applies.
                    long dbId = 0;

                    // Stored database values take precedence over reading tags from the file.
                    if (trackDb != null)
                    {
                        dbId = trackDb.Id;
                        artist = trackDb.Artist;
                        title = trackDb.Title;
                        duration = trackDb.DurationMs;
                        bitrate = trackDb.Bitrate;
                    }
                    else
                    {
                        // Extraer metadata rápida con TagLib si no está en db
                        var meta = AudioMetadataHelper.ReadAudioMetadataWithMusicalAttributes(path);
                        artist = meta.Artist;
                        title = meta.Title;
                        duration = meta.DurationMs;
                        // A second TagLib open is used only to get the bitrate; any failure leaves
                        // bitrate at 0.
                        try
                        {
                            using var file = TagLib.File.Create(path);
                            bitrate = file.Properties.AudioBitrate;
                        }
                        catch { }
                        
                        // Estimates kbps from size and duration: 5,000,000 bytes over 250,000 ms
                        // gives 40,000,000 bits / 250 s = 160,000 bps, so 160. The duration guard
                        // avoids dividing by zero.
                        if (bitrate <= 0 && duration > 0 && size > 0)
                        {
                            bitrate = (int)((size * 8.0d) / (duration / 1000.0d) / 1000.0d);
                        }
                    }

                    // DateAddedUtc is null for files that have no database row.
                    var item = new DuplicateTrackItem
                    {
                        Id = dbId,
                        FilePath = path,
                        Artist = artist,
                        Title = title,
                        DurationMs = duration,
                        Bitrate = bitrate,
                        FileSizeBytes = size,
                        DateAddedUtc = trackDb?.DateAddedUtc
                    };
                    rawItems.Add(item);

                    // Reports every 50 files here; for 120 files the counts shown are 1, 51, 101
                    // and 120.
                    if (i % 50 == 0 || i == total - 1)
                    {
                        progress?.Report(new DuplicateScanProgress
                        {
                            ProcessedFiles = i + 1,
                            TotalFiles = total,
                            CurrentFile = Path.GetFileName(path),
                            StatusText = $"Extrayendo metadatos ({i + 1}/{total})..."
                        });
                    }
                }

                // Grouping runs inside the same Task.Run, so it also stays off the caller's
                // thread.
                return GroupAndFilterDuplicates(rawItems, matchArtistTitle, matchFileNameDuration, matchFileSize, progress, ct);
            }, ct);
        }

        /// <summary>
        /// Agrupación de coincidencias y selección de la mejor copia de cada grupo.
        /// </summary>
        private List<DuplicateTrackItem> GroupAndFilterDuplicates(
            List<DuplicateTrackItem> rawItems,
            bool matchArtistTitle,
            bool matchFileNameDuration,
            bool matchFileSize,
            IProgress<DuplicateScanProgress>? progress,
            CancellationToken ct)
        {
            // This message carries no counts; only StatusText is set.
            progress?.Report(new DuplicateScanProgress { StatusText = "Agrupando y comparando posibles duplicados..." });

            // 1. Diccionarios de agrupación
            var byArtistTitle = new Dictionary<string, List<DuplicateTrackItem>>(StringComparer.OrdinalIgnoreCase);
            var byFileNameDuration = new Dictionary<string, List<DuplicateTrackItem>>(StringComparer.OrdinalIgnoreCase);
            // Keys are exact byte lengths, so only files of identical length share a bucket.
            var bySize = new Dictionary<long, List<DuplicateTrackItem>>();

            foreach (var item in rawItems)
            {
                ct.ThrowIfCancellationRequested();

                // A) Artista + Título
                if (matchArtistTitle)
                {
                    // The signature comes from RotationEngineService, and the file path is passed
                    // along with artist and title.
                    string songSignature = RotationEngineService.NormalizeSongSignature(item.Artist, item.Title, item.FilePath);
                    // Ignorar claves vacías o demasiado cortas
                    if (!string.IsNullOrEmpty(songSignature) && songSignature.Length > 3)
                    {
                        if (!byArtistTitle.TryGetValue(songSignature, out var list))
                        {
                            list = new List<DuplicateTrackItem>();
                            byArtistTitle[songSignature] = list;
                        }
                        list.Add(item);
                    }
                }

                // B) Nombre del archivo + Duración
                if (matchFileNameDuration)
                {
                    // Only the file name is used, not the folder, so copies in different folders
                    // can match.
                    string fileBase = Path.GetFileNameWithoutExtension(item.FileName);
                    string cleanFileBase = TagCleanerService.CleanText(fileBase).ToLowerInvariant();
                    
                    // Redondear la duración a márgenes de 3 segundos (3000 ms) para absorber variaciones de tolerancia o silencios estáticos
                    int durBucket = (int)Math.Round(item.DurationMs / 3000.0);
                    // Example key: a cleaned name "song" at 180,000 ms gives "song|60".
                    string nameDurationKey = $"{cleanFileBase}|{durBucket}";
                    
                    // Names of two characters or fewer are left out; the key is built before this
                    // test but is used only when it passes.
                    if (!string.IsNullOrEmpty(cleanFileBase) && cleanFileBase.Length > 2)
                    {
                        if (!byFileNameDuration.TryGetValue(nameDurationKey, out var list))
                        {
                            list = new List<DuplicateTrackItem>();
                            byFileNameDuration[nameDurationKey] = list;
                        }
                        list.Add(item);
                    }
                }

                // C) Tamaño de archivo físico exacto
                if (matchFileSize && item.FileSizeBytes > 200 * 1024) // Solo archivos > 200 KB
                {
                    // Only files larger than 204,800 bytes reach this point.
                    if (!bySize.TryGetValue(item.FileSizeBytes, out var list))
                    {
                        list = new List<DuplicateTrackItem>();
                        bySize[item.FileSizeBytes] = list;
                    }
                    list.Add(item);
                }
            }

            // 2. Consolidar Uniones mediante estructura Disjoint-Set (Union-Find)
            var unionFind = new DisjointSet<string>(StringComparer.OrdinalIgnoreCase);

            // Unions every member with the first member, so the whole bucket ends in one set.
            // Because sets persist across the three passes, A matching B by size and B matching C
            // by name puts A, B and C in one group.
            void MergeBucket(IEnumerable<DuplicateTrackItem> bucket)
            {
                // Stays null until the first item, so a bucket's first path becomes the anchor for
                // the rest.
                string? firstKey = null;
                foreach (var item in bucket)
                {
                    if (firstKey == null)
                    {
                        firstKey = item.FilePath;
                    }
                    else
                    {
                        // File paths are the set keys, compared ignoring case.
                        unionFind.Union(firstKey, item.FilePath);
                    }
                }
            }

            // Buckets holding a single item are skipped, since they have nothing to merge.
            if (matchArtistTitle)
            {
                foreach (var bucket in byArtistTitle.Values.Where(v => v.Count > 1))
                {
                    MergeBucket(bucket);
                }
            }

            if (matchFileNameDuration)
            {
                foreach (var bucket in byFileNameDuration.Values.Where(v => v.Count > 1))
                {
                    MergeBucket(bucket);
                }
            }

            if (matchFileSize)
            {
                foreach (var bucket in bySize.Values.Where(v => v.Count > 1))
                {
                    MergeBucket(bucket);
                }
            }

            // 3. Generar grupos finales
            var groupsDict = new Dictionary<string, List<DuplicateTrackItem>>(StringComparer.OrdinalIgnoreCase);

            // Asignar cada item a su raíz en el union-find
            foreach (var kvp in rawItems.ToDictionary(x => x.FilePath, x => x, StringComparer.OrdinalIgnoreCase))
            {
                // File paths must be unique ignoring case, because ToDictionary throws
                // ArgumentException on a repeated key.
                string filePath = kvp.Key;
                // Find registers a path that was never unioned as its own root, so unmatched items
                // form one-item groups that are dropped below.
                string root = unionFind.Find(filePath);
                
                if (!groupsDict.TryGetValue(root, out var list))
                {
                    list = new List<DuplicateTrackItem>();
                    groupsDict[root] = list;
                }
                list.Add(kvp.Value);
            }

            var finalDuplicates = new List<DuplicateTrackItem>();
            int groupNumber = 1;

            // Only sets with two or more items become duplicate groups.
            foreach (var group in groupsDict.Values.Where(g => g.Count >= 2))
            {
                // Ordenar grupo: El de mejor calidad (Bitrate alto, tamaño alto) va primero
                var sortedGroup = group
                    .OrderByDescending(x => x.Bitrate)
                    .ThenByDescending(x => x.FileSizeBytes)
                    .ThenByDescending(x => (x.Artist?.Length ?? 0) + (x.Title?.Length ?? 0))
                    .ToList();

                // After sorting, the first item has the highest bitrate, then the largest size,
                // then the longest combined artist and title; of two 320 kbps copies of 8 MB and 9
                // MB, the 9 MB one comes first.
                var firstItem = sortedGroup[0];
                string groupName;
                
                // Uses "Artist - Title" unless either part is blank or the artist equals the
                // placeholder "Artista Desconocido"; in that case the file name is used.
                if (!string.IsNullOrWhiteSpace(firstItem.Artist) && !string.IsNullOrWhiteSpace(firstItem.Title) && 
                    !firstItem.Artist.Equals("Artista Desconocido", StringComparison.OrdinalIgnoreCase))
                {
                    groupName = $"{firstItem.Artist} - {firstItem.Title}";
                }
                else
                {
                    groupName = firstItem.FileName;
                }

                // D4 pads the number to four digits, so group 7 becomes "GRP_0007: Artist -
                // Title"; numbers follow the dictionary's enumeration order.
                string groupKey = $"GRP_{groupNumber:D4}: {groupName}";
                groupNumber++;

                // Sets fields on the same item objects built by the scan rather than on copies of
                // them.
                for (int i = 0; i < sortedGroup.Count; i++)
                {
                    var item = sortedGroup[i];
                    item.GroupKey = groupKey;
                    item.GroupTitle = groupName;
                    
                    // Recomendar mantener el primero (mejor calidad), limpiar los demás
                    if (i == 0)
                    {
                        // Only the first-sorted copy is kept; every other member starts selected
                        // for deletion.
                        item.IsBestQuality = true;
                        item.IsSelectedForDeletion = false;
                    }
                    else
                    {
                        item.IsBestQuality = false;
                        item.IsSelectedForDeletion = true;
                    }

                    finalDuplicates.Add(item);
                }
            }

            // groupNumber started at 1 and was incremented once per group, so groupNumber - 1 is
            // the group count.
            progress?.Report(new DuplicateScanProgress
            {
                DuplicatesFound = finalDuplicates.Count,
                StatusText = $"Análisis completado. Encontrados {finalDuplicates.Count} archivos repetidos en {groupNumber - 1} grupos."
            });

            return finalDuplicates;
        }

        /// <summary>
        /// Elimina físicamente del disco duro los archivos seleccionados y borra sus referencias en la base de datos.
        /// </summary>
        public async Task<(int SuccessCount, long FreedBytes, List<string> Errors)> DeleteSelectedTracksAsync(
            IEnumerable<DuplicateTrackItem> itemsToDelete,
            IProgress<string>? progress = null)
        {
            // No cancellation token is used; items are processed one at a time in the given order.
            return await Task.Run(async () =>
            {
                int count = 0;
                long bytes = 0;
                var errors = new List<string>();

                // Each item has its own try, so one failure is logged in errors and the loop goes
                // on.
                foreach (var item in itemsToDelete)
                {
                    try
                    {
                        progress?.Report($"Eliminando: {item.FileName}...");
                        
                        if (File.Exists(item.FilePath))
                        {
                            // Falls back to the size on disk when the scan recorded 0.
                            long fileSize = item.FileSizeBytes;
                            if (fileSize <= 0)
                            {
                                try { fileSize = new FileInfo(item.FilePath).Length; } catch {}
                            }

                            // Bytes are added only after File.Delete returns; a file that is
                            // already gone adds nothing, but its database rows are still removed.
                            File.Delete(item.FilePath);
                            bytes += fileSize;
                        }

                        // Quitar de base de datos SQLite
                        await _db.DeleteTrackByPathAsync(item.FilePath);
                        // Items from the database are removed both by path and by Id; folder items
                        // not in the database have Id 0 and use only the path.
                        if (item.Id > 0)
                        {
                            await _db.DeleteTrackByIdAsync(item.Id);
                        }

                        // Counts every item that raised no exception, including those whose file
                        // was already missing.
                        count++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{item.FileName}: {ex.Message}");
                    }
                }

                // Errors hold "FileName: message" for each item that failed.
                return (count, bytes, errors);
            });
        }
    }

    /// <summary>
    /// Implementación de estructura Union-Find (Disjoint Set) para agrupar relaciones transitivas.
    /// </summary>
    internal class DisjointSet<T>
    {
        /// <summary>
        /// Maps each item to its parent; a root maps to itself.
        /// </summary>
        private readonly Dictionary<T, T> _parent;

        public DisjointSet(IEqualityComparer<T>? comparer = null)
        {
            // The comparer governs dictionary lookups, so string keys can be matched ignoring
            // case.
            _parent = new Dictionary<T, T>(comparer ?? EqualityComparer<T>.Default);
        }

        public T Find(T item)
        {
            // Items are added lazily: the first Find on an unseen item makes it its own root.
            if (!_parent.TryGetValue(item, out var p))
            {
                _parent[item] = item;
                return item;
            }

            if (EqualityComparer<T>.Default.Equals(p, item))
            {
                return item;
            }

            // Path compression
            _parent[item] = Find(p);
            // Path compression: after the recursive call, the item points straight at its root, so
            // later Finds on it take a single step.
            return _parent[item];
        }

        public void Union(T a, T b)
        {
            // Both Find calls register a or b if they are unseen.
            var rootA = Find(a);
            var rootB = Find(b);

            if (!EqualityComparer<T>.Default.Equals(rootA, rootB))
            {
                // Puts A's root under B's root with no rank, so chains can grow; later Finds
                // flatten them.
                _parent[rootA] = rootB;
            }
        }
    }
}
