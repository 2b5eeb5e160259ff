/*
 * Reads ZaraRadio scheduling data, meaning a binary .evt event file and text .lst playlist files,
 * into bindable item objects, and carries that data into this application's playlists and
 * commercial blocks. ParseZaraEventsFileAsync scans the event file record by record, and
 * ParseZaraPlaylistFileAsync reads a playlist line by line; both can swap a leading path prefix
 * for another. ConvertToAlmerenPlaylistItems turns parsed playlist entries into scheduled playlist
 * items and fills missing durations from audio tags. ImportEventsToCommercialBlocksAsync turns
 * each parsed event into a saved commercial block, reusing the playlist parser for linked .lst
 * files and writing through the shared DatabaseService instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Representa un evento programado parseado desde un archivo ZaraRadio.evt.
    /// </summary>
    public class ZaraEventItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Only TargetPath and FileExists raise PropertyChanged; the other properties change
        /// silently after construction.
        /// </summary>
        public string TargetPath
        {
            get => _targetPath;
            set { if (_targetPath != value) { _targetPath = value; OnPropertyChanged(); } }
        }
        private string _targetPath = string.Empty;

        public string TimeString { get; set; } = "00:00:00";
        /// <summary>
        /// The parser fills this with Sunday at index 0 through Saturday at index 6.
        /// </summary>
        public bool[] Days { get; set; } = new bool[7];
        /// <summary>
        /// Bit 1 is Monday and bit 64 is Sunday, so the default 127 means every day.
        /// </summary>
        public int DaysMask { get; set; } = 127;
        public bool Immediate { get; set; }
        /// <summary>
        /// This default stays when an event record ends before its trailing control bytes.
        /// </summary>
        public int WaitSeconds { get; set; } = 60;
        public string DaysDisplay { get; set; } = "Todos";
        public string EventTypeDisplay { get; set; } = "Tanda Comercial";
        
        private bool _fileExists;
        public bool FileExists
        {
            get => _fileExists;
            set { if (_fileExists != value) { _fileExists = value; OnPropertyChanged(); } }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Representa un elemento individual de la rotación/playlist de ZaraRadio.
    /// </summary>
    public class ZaraPlaylistItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A one-based position that counts only the lines of the playlist file that became items.
        /// </summary>
        public int Index { get; set; }
        
        public string RawPath
        {
            get => _rawPath;
            set { if (_rawPath != value) { _rawPath = value; OnPropertyChanged(); } }
        }
        private string _rawPath = string.Empty;

        public double DurationMs { get; set; }
        public PlaylistItemType ItemType { get; set; } = PlaylistItemType.Track;
        
        public string DisplayTitle
        {
            get => _displayTitle;
            set { if (_displayTitle != value) { _displayTitle = value; OnPropertyChanged(); } }
        }
        private string _displayTitle = string.Empty;
        
        private bool _exists;
        public bool Exists
        {
            get => _exists;
            set { if (_exists != value) { _exists = value; OnPropertyChanged(); } }
        }

        public string FormattedDuration
        {
            get
            {
                // An hour or more shows its hours: 3,725,000 ms (1 h 2 min 5 s) shows as "01:02:05".
                if (DurationMs <= 0) return "--:--";
                var time = TimeSpan.FromMilliseconds(DurationMs);
                return time.ToString(time.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Servicio orquestador de importación y traspaso de datos desde ZaraRadio hacia alreTia.Studio.
    /// </summary>
    public class ZaraRadioMigrationService
    {
        /// <summary>
        /// Lazy creates the single instance on first access in its default thread-safe mode, and
        /// the private constructor prevents any other instance.
        /// </summary>
        public static ZaraRadioMigrationService Instance => _instance.Value;
        private static readonly Lazy<ZaraRadioMigrationService> _instance = new(() => new ZaraRadioMigrationService());
        /// <summary>
        /// This is captured once when the singleton is built, and every database write in the
        /// import goes through it.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;

        private ZaraRadioMigrationService() { }

        /// <summary>
        /// Lee y decodifica un archivo binario ZaraRadio.evt.
        /// </summary>
        public async Task<List<ZaraEventItem>> ParseZaraEventsFileAsync(string evtPath, string? pathPrefixReplacement = null, string? newPrefix = null)
        {
            // The read and parse run on a thread-pool thread. A missing file, a file shorter than
            // 16 bytes, or one whose first bytes do not start with EVT yields an empty list rather
            // than an error.
            return await Task.Run(() =>
            {
                var events = new List<ZaraEventItem>();
                if (!File.Exists(evtPath)) return events;

                byte[] bytes = File.ReadAllBytes(evtPath);
                if (bytes.Length < 16) return events;

                // Verificar si empieza con "EVT"
                string header = Encoding.ASCII.GetString(bytes, 0, Math.Min(5, bytes.Length));
                if (!header.StartsWith("EVT")) return events;

                // Records are searched from byte 5, right after the header bytes that were
                // checked.
                int offset = 5;
                while (offset < bytes.Length)
                {
                    // Estructura robusta: Buscar secuencias de 7 bytes de días de la semana (cada uno es 0 o 1),
                    // seguidos de un Int32 que indica la longitud del PathName
                    if (offset + 12 > bytes.Length) break;

                    int startPos = -1;
                    // Escaneamos byte a byte dentro de un margen pequeño de padding (0..12 bytes)
                    for (int i = offset; i <= Math.Min(offset + 12, bytes.Length - 15); i++)
                    {
                        bool validDaysArray = true;
                        for (int d = 0; d < 7; d++)
                        {
                            if (bytes[i + d] != 0 && bytes[i + d] != 1) { validDaysArray = false; break; }
                        }

                        if (validDaysArray && i + 7 + 4 <= bytes.Length)
                        {
                            int pathNameLen = BitConverter.ToInt32(bytes, i + 7);
                            if (pathNameLen > 0 && pathNameLen < 350 && i + 11 + pathNameLen <= bytes.Length)
                            {
                                startPos = i;
                                break;
                            }
                        }
                    }

                    // If no position in the window matches, parsing ends, so anything after the
                    // last recognized record is ignored.
                    if (startPos == -1) break;

                    // Extraer días de la semana desde startPos
                    bool[] sunSat = new bool[7];
                    for (int d = 0; d < 7; d++) sunSat[d] = bytes[startPos + d] == 1;

                    int localOffset = startPos + 7;
                    if (localOffset + 4 > bytes.Length) break;
                    // This is reread from the position the scan accepted, so it equals the
                    // validated pathNameLen.
                    int pathLen = BitConverter.ToInt32(bytes, localOffset);
                    localOffset += 4;

                    if (localOffset + pathLen > bytes.Length) break;
                    string targetPath = Encoding.GetEncoding("iso-8859-1").GetString(bytes, localOffset, pathLen);
                    localOffset += pathLen;

                    // Time .NET string
                    if (localOffset + 4 > bytes.Length) break;
                    int timeLen = BitConverter.ToInt32(bytes, localOffset);
                    localOffset += 4;
                    // Each length prefix is checked against the bytes that remain. A negative or
                    // oversized length stops parsing and keeps only the events already added.
                    if (timeLen < 0 || timeLen > bytes.Length - localOffset) break;
                    string timeRaw = Encoding.GetEncoding("iso-8859-1").GetString(bytes, localOffset, timeLen);
                    localOffset += timeLen;

                    // Extra string
                    if (localOffset + 4 > bytes.Length) break;
                    int extLen = BitConverter.ToInt32(bytes, localOffset);
                    localOffset += 4;
                    if (extLen < 0 || extLen > bytes.Length - localOffset) break;
                    string extraFlags = Encoding.GetEncoding("iso-8859-1").GetString(bytes, localOffset, extLen);
                    localOffset += extLen;

                    // Valores de control finales (14 bytes: Immediate en +4, espera en segundos en +5)
                    bool immediate = false;
                    int waitSec = 60;
                    // If fewer than 14 bytes remain, the defaults stay (not immediate, 60 seconds)
                    // and the offset is not advanced. A negative wait is clamped to 0.
                    if (localOffset + 14 <= bytes.Length)
                    {
                        immediate = bytes[localOffset + 4] == 1;
                        waitSec = Math.Max(0, BitConverter.ToInt32(bytes, localOffset + 5));
                        localOffset += 14;
                    }

                    // Reemplazar prefijo de rutas de red si se solicita
                    if (!string.IsNullOrWhiteSpace(pathPrefixReplacement) && !string.IsNullOrWhiteSpace(newPrefix))
                    {
                        // The match ignores case and only the start is replaced: with prefix
                        // X:\Media and new prefix D:\Audio, X:\MEDIA\a.mp3 becomes D:\Audio\a.mp3.
                        if (targetPath.StartsWith(pathPrefixReplacement, StringComparison.OrdinalIgnoreCase))
                        {
                            targetPath = newPrefix + targetPath.Substring(pathPrefixReplacement.Length);
                        }
                    }

                    // Parsear hora del time string (ej: "06-07-2020 06:35:00")
                    string timeStr = "00:00:00";
                    // With a space present, the second space-separated part is the time; with only
                    // colons, the whole trimmed string is used; anything else keeps 00:00:00.
                    if (timeRaw.Contains(" "))
                    {
                        var parts = timeRaw.Split(' ');
                        if (parts.Length > 1) timeStr = parts[1];
                    }
                    else if (timeRaw.Contains(":"))
                    {
                        timeStr = timeRaw.Trim();
                    }

                    // Construir máscara unificada (Lunes=1...Domingo=64)
                    int daysMask = 0;
                    // The file's days are Sunday-first, so index 0 maps to bit 64 and indices 1 to
                    // 6 map to bits 1 to 32. For example, bytes 0,1,1,1,1,1,0 give 1+2+4+8+16 =
                    // 31.
                    if (sunSat[1]) daysMask |= 1;   // Monday
                    if (sunSat[2]) daysMask |= 2;   // Tuesday
                    if (sunSat[3]) daysMask |= 4;   // Wednesday
                    if (sunSat[4]) daysMask |= 8;   // Thursday
                    if (sunSat[5]) daysMask |= 16;  // Friday
                    if (sunSat[6]) daysMask |= 32;  // Saturday
                    if (sunSat[0]) daysMask |= 64;  // Sunday

                    string daysDisplay = "";
                    // Common masks get fixed labels. Any other mask lists the day abbreviations
                    // starting from Monday, and an event with no days gets an empty label.
                    if (daysMask == 127) daysDisplay = "Todos los días";
                    else if (daysMask == 31) daysDisplay = "Lunes a Viernes";
                    else if (daysMask == 32) daysDisplay = "Solo Sábados";
                    else if (daysMask == 64) daysDisplay = "Solo Domingos";
                    else if (daysMask == 96) daysDisplay = "Sábados y Domingos";
                    else
                    {
                        var dayNames = new List<string>();
                        if (sunSat[1]) dayNames.Add("Lun");
                        if (sunSat[2]) dayNames.Add("Mar");
                        if (sunSat[3]) dayNames.Add("Mié");
                        if (sunSat[4]) dayNames.Add("Jue");
                        if (sunSat[5]) dayNames.Add("Vie");
                        if (sunSat[6]) dayNames.Add("Sáb");
                        if (sunSat[0]) dayNames.Add("Dom");
                        daysDisplay = string.Join(", ", dayNames);
                    }

                    // Both files and folders are checked, so a folder target also counts as
                    // present.
                    bool fileExists = File.Exists(targetPath) || Directory.Exists(targetPath);

                    string eventType = "Tanda Comercial";
                    // The initial label is always replaced: .lst and .dir each get their own
                    // label, and any other path counts as direct audio.
                    if (targetPath.EndsWith(".lst", StringComparison.OrdinalIgnoreCase)) eventType = "Tanda Comercial (.lst)";
                    else if (targetPath.EndsWith(".dir", StringComparison.OrdinalIgnoreCase)) eventType = "Rotación Carpeta (.dir)";
                    else eventType = "Audio / Programa Directo";

                    // The next scan starts right after this record's last consumed byte.
                    offset = localOffset;

                    events.Add(new ZaraEventItem
                    {
                        TargetPath = targetPath,
                        TimeString = timeStr,
                        Days = sunSat,
                        DaysMask = daysMask,
                        Immediate = immediate,
                        WaitSeconds = waitSec,
                        FileExists = fileExists,
                        DaysDisplay = daysDisplay,
                        EventTypeDisplay = eventType
                    });
                }

                return events;
            });
        }

        /// <summary>
        /// Lee y decodifica un listado .lst líneas de ZaraRadio.
        /// </summary>
        public async Task<List<ZaraPlaylistItem>> ParseZaraPlaylistFileAsync(string lstPath, string? pathPrefixReplacement = null, string? newPrefix = null)
        {
            // This runs on the thread pool and decodes the file as ISO-8859-1; a missing file
            // yields an empty list.
            return await Task.Run(() =>
            {
                var playlist = new List<ZaraPlaylistItem>();
                if (!File.Exists(lstPath)) return playlist;

                string[] lines = File.ReadAllLines(lstPath, Encoding.GetEncoding("iso-8859-1"));
                int index = 1;
                foreach (var rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Omitir líneas que solo contienen un número
                    if (int.TryParse(line, out _) && !line.Contains('\t') && !line.Contains(' ')) continue;

                    // Parsear columnas delimitadas por tabulador o espacios múltiples
                    // Formato típico: "227641   C:\Media\Musica\Disco\canción.mp3"
                    // O bien solo la ruta: "C:\Media\Locuciones\#time"
                    string durationPart = "-1";
                    string filePart = line;

                    // A tab takes precedence over spaces, and only the first separator splits, so
                    // spaces inside the path survive. A line with neither separator is taken whole
                    // as the path, with no duration.
                    if (line.Contains('\t'))
                    {
                        var parts = line.Split(new[] { '\t' }, 2);
                        durationPart = parts[0].Trim();
                        filePart = parts[1].Trim();
                    }
                    else if (line.Contains("   ")) // 3+ espacios o similar
                    {
                        var parts = line.Split(new[] { "   " }, 2, StringSplitOptions.RemoveEmptyEntries);
                        durationPart = parts[0].Trim();
                        filePart = parts[1].Trim();
                    }

                    double durationMs = 0;
                    // The first column is read as milliseconds. An unparsable, zero or negative
                    // value leaves 0, which later shows as --:-- and lets conversion read the
                    // duration from tags.
                    if (double.TryParse(durationPart, out double parsedMs) && parsedMs > 0)
                    {
                        durationMs = parsedMs;
                    }

                    // Reemplazar prefijo de red si se solicita
                    if (!string.IsNullOrWhiteSpace(pathPrefixReplacement) && !string.IsNullOrWhiteSpace(newPrefix))
                    {
                        if (filePart.StartsWith(pathPrefixReplacement, StringComparison.OrdinalIgnoreCase))
                        {
                            filePart = newPrefix + filePart.Substring(pathPrefixReplacement.Length);
                        }
                    }

                    var type = PlaylistItemType.Track;
                    string displayTitle = Path.GetFileNameWithoutExtension(filePart);
                    bool exists = false;

                    // .time and .stop are markers rather than files, so they are always marked as
                    // existing.
                    if (filePart.Equals(".time", StringComparison.OrdinalIgnoreCase))
                    {
                        type = PlaylistItemType.TimeAnnouncement;
                        displayTitle = "Locución de Hora Automática (.time)";
                        exists = true;
                    }
                    else if (filePart.Equals(".stop", StringComparison.OrdinalIgnoreCase))
                    {
                        type = PlaylistItemType.StopMarker;
                        displayTitle = "Parada de Emisión (.stop)";
                        exists = true;
                    }
                    else if (filePart.EndsWith(".dir", StringComparison.OrdinalIgnoreCase))
                    {
                        type = PlaylistItemType.FolderRandom;
                        // Removing the four-character .dir suffix gives the folder to check; for
                        // example, D:\Music\Pop.dir checks D:\Music\Pop.
                        string folder = filePart.Substring(0, filePart.Length - 4);
                        displayTitle = $"[Rotación Carpeta] {Path.GetFileName(folder)}";
                        exists = Directory.Exists(folder);
                    }
                    else if (filePart.EndsWith(".lst", StringComparison.OrdinalIgnoreCase))
                    {
                        // A linked .lst keeps the Track type and is told apart only by its title
                        // prefix.
                        type = PlaylistItemType.Track; // En almeRen lo cargamos como carga de lista/tanda
                        displayTitle = $"[Lista Enlazada ZaraRadio] {Path.GetFileName(filePart)}";
                        exists = File.Exists(filePart);
                    }
                    else
                    {
                        exists = File.Exists(filePart);
                    }

                    // The title falls back to the full path when the file-name part is blank, for
                    // example for a path ending in a separator.
                    playlist.Add(new ZaraPlaylistItem
                    {
                        Index = index++,
                        RawPath = filePart,
                        DurationMs = durationMs,
                        ItemType = type,
                        DisplayTitle = string.IsNullOrWhiteSpace(displayTitle) ? filePart : displayTitle,
                        Exists = exists
                    });
                }

                return playlist;
            });
        }

        /// <summary>
        /// Convierte los elementos de ZaraRadio en elementos de playlist de Studio.
        /// </summary>
        public List<PlaylistItem> ConvertToAlmerenPlaylistItems(List<ZaraPlaylistItem> zaraItems)
        {
            var list = new List<PlaylistItem>();
            foreach (var z in zaraItems)
            {
                // The .dir suffix is stripped again so the target is the folder itself, and every
                // item starts in the Scheduled state.
                var item = new PlaylistItem
                {
                    ItemType = z.ItemType,
                    TargetPath = z.RawPath.EndsWith(".dir", StringComparison.OrdinalIgnoreCase)
                        ? z.RawPath.Substring(0, z.RawPath.Length - 4)
                        : z.RawPath,
                    Title = z.DisplayTitle,
                    DurationMs = z.DurationMs,
                    PlayState = ItemPlayState.Scheduled
                };

                // Si la duración es cero y el archivo existe, leer duración exacta mediante tag reader
                if (item.ItemType == PlaylistItemType.Track && item.DurationMs <= 0 && File.Exists(item.TargetPath))
                {
                    // Only tracks with no known duration and an existing file are read. Any TagLib
                    // failure is swallowed, and the item keeps the title and duration it already
                    // had.
                    try
                    {
                        using var tagFile = TagLib.File.Create(item.TargetPath);
                        item.DurationMs = tagFile.Properties.Duration.TotalMilliseconds;
                        // The tag title and artist replace the current values only when they are
                        // not blank.
                        if (!string.IsNullOrWhiteSpace(tagFile.Tag.Title)) item.Title = tagFile.Tag.Title;
                        if (!string.IsNullOrWhiteSpace(tagFile.Tag.FirstPerformer)) item.Artist = tagFile.Tag.FirstPerformer;
                    }
                    catch { }
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Traspase completo asíncrono de eventos parseados de ZaraRadio.evt a Tandas Comerciales de alreTia.Studio.
        /// </summary>
        public async Task<int> ImportEventsToCommercialBlocksAsync(List<ZaraEventItem> events, string? pathPrefixReplacement = null, string? newPrefix = null)
        {
            // Counts events whose block was saved. An event that throws is skipped and what was
            // already saved for it is removed again; the first error is then thrown with the count.
            int importedCount = 0;
            Exception? firstError = null;

            foreach (var ev in events)
            {
                CommercialBlock? block = null;
                try
                {
                    // 1. Crear Bloque equivalente
                    string blockName = Path.GetFileNameWithoutExtension(ev.TargetPath);
                    // A target with a blank file name, such as an empty path, is named after its
                    // trigger time instead.
                    if (string.IsNullOrWhiteSpace(blockName)) blockName = $"Pauta {ev.TimeString}";

                    // Immediate events get the pausing behavior and all others the fading one,
                    // with a 1500 ms fade. Every block is capped at 300 seconds and starts active.
                    block = new CommercialBlock
                    {
                        Name = blockName,
                        TriggerTime = ev.TimeString,
                        DaysMask = ev.DaysMask,
                        Behavior = ev.Immediate ? CommercialBlockBehavior.PauseMasterThenResume : CommercialBlockBehavior.FadeOutMasterThenResume,
                        FadeOutMs = 1500,
                        MaxDurationSeconds = 300,
                        IsActive = true
                    };

                    // Three cases follow. An existing .lst becomes a block of spots, a missing
                    // .lst becomes a block that stores the playlist path, and anything else
                    // becomes a block with at most one spot for the target file.
                    if (ev.TargetPath.EndsWith(".lst", StringComparison.OrdinalIgnoreCase) && File.Exists(ev.TargetPath))
                    {
                        block.BlockType = ScheduleBlockType.CommercialSpots;
                        // Parsear la lista .lst para asignar automáticamente cuñas comerciales y locuciones de hora
                        var lstItems = await ParseZaraPlaylistFileAsync(ev.TargetPath, pathPrefixReplacement, newPrefix);
                        // One counter numbers spots and time announcements together in list order.
                        // Entries that are neither an existing track nor a time announcement take
                        // no number, so the order stays 1, 2, 3 without gaps.
                        int order = 1;
                        foreach (var entry in lstItems)
                        {
                            // Each existing track gets its own spot, saved immediately and before
                            // the block, so a later failure can leave spots behind that the catch
                            // block then deletes.
                            if (entry.ItemType == PlaylistItemType.Track && File.Exists(entry.RawPath))
                            {
                                // The spot's window runs in UTC from one day before the import to
                                // one year after it, so the window already covers the moment of
                                // import.
                                var spot = new CommercialSpot
                                {
                                    CampaignTitle = Path.GetFileNameWithoutExtension(entry.RawPath),
                                    ClientName = "Anunciante ZaraRadio",
                                    FilePath = entry.RawPath,
                                    DaysMask = ev.DaysMask,
                                    StartDateUtc = DateTime.UtcNow.AddDays(-1),
                                    EndDateUtc = DateTime.UtcNow.AddYears(1),
                                    IsActive = true
                                };
                                var saved = await _db.UpsertCommercialSpotAsync(spot);
                                block.Assignments.Add(new CommercialBlockAssignment
                                {
                                    SpotId = saved.Id,
                                    Spot = saved,
                                    OrderIndex = order++,
                                    FixedPosition = FixedPositionType.Rotative
                                });
                            }
                            else if (entry.ItemType == PlaylistItemType.TimeAnnouncement)
                            {
                                block.Assignments.Add(new CommercialBlockAssignment
                                {
                                    ItemType = "TimeAnnouncement",
                                    CustomTitle = "Locución de la Hora",
                                    OrderIndex = order++,
                                    FixedPosition = FixedPositionType.Rotative
                                });
                            }
                        }
                    }
                    else if (ev.TargetPath.EndsWith(".lst", StringComparison.OrdinalIgnoreCase))
                    {
                        // The playlist file does not exist now, so only its path is stored on the
                        // block.
                        block.BlockType = ScheduleBlockType.PlaylistFile;
                        block.TargetPlaylistPath = ev.TargetPath;
                    }
                    else
                    {
                        block.BlockType = ScheduleBlockType.CommercialSpots;
                        // A target that is not an existing file, including a .dir folder, leaves
                        // the block with no assignments.
                        if (File.Exists(ev.TargetPath))
                        {
                            var spot = new CommercialSpot
                            {
                                CampaignTitle = Path.GetFileNameWithoutExtension(ev.TargetPath),
                                ClientName = "Programa / Especial ZaraRadio",
                                FilePath = ev.TargetPath,
                                DaysMask = ev.DaysMask,
                                StartDateUtc = DateTime.UtcNow.AddDays(-1),
                                EndDateUtc = DateTime.UtcNow.AddYears(1),
                                IsActive = true
                            };
                            var saved = await _db.UpsertCommercialSpotAsync(spot);
                            block.Assignments.Add(new CommercialBlockAssignment
                            {
                                SpotId = saved.Id,
                                Spot = saved,
                                OrderIndex = 1,
                                FixedPosition = FixedPositionType.Rotative
                            });
                        }
                    }

                    // 2. Persistir en alreTia.Studio SQLite Repository
                    var savedBlock = await _db.UpsertCommercialBlockAsync(block);
                    // Assignments are saved under the Id returned for the saved block, and only
                    // when there are any.
                    if (block.Assignments.Any())
                    {
                        await _db.SaveBlockAssignmentsAsync(savedBlock.Id, block.Assignments);
                    }

                    importedCount++;
                }
                catch (Exception ex)
                {
                    // Spots are deleted by the Ids already recorded on the assignments, skipping
                    // any without a positive SpotId. The block itself is deleted only if it
                    // carries an Id.
                    if (block != null)
                    {
                        foreach (var assignment in block.Assignments.Where(x => x.SpotId > 0)) await _db.DeleteCommercialSpotAsync(assignment.SpotId);
                        if (block.Id > 0) await _db.DeleteCommercialBlockAsync(block.Id);
                    }
                    // Later errors still count as failures, but only the first one is kept as the
                    // inner exception.
                    firstError ??= ex;
                }
            }

            // Every event is attempted before this point, so blocks that were imported
            // successfully stay saved even when the method throws.
            if (firstError != null)
                throw new InvalidOperationException($"Se importaron {importedCount} de {events.Count} eventos. {firstError.Message}", firstError);
            return importedCount;
        }
    }
}
