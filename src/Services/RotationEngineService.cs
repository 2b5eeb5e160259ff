using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Rotation and Auto DJ: picks tracks honouring track and artist separation.
    /// </summary>
    public class RotationEngineService
    {
        private static readonly Regex FeaturingPart = new Regex(@"\s*[\(\[]?\b(feat\.?|ft\.?|featuring)\s.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly HashSet<string> AudioExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma"
        };

        private static readonly Lazy<RotationEngineService> _instance = new Lazy<RotationEngineService>(() => new RotationEngineService());

        public static RotationEngineService Instance => _instance.Value;

        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly object _lock = new object();
        // Last play (UTC) by file path and song signature, and by single artist name.
        private readonly Dictionary<string, DateTime> _trackPlays = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _artistPlays = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Random folders play each file once per round; sequential folders go on after the last file played.
        private readonly Dictionary<string, HashSet<string>> _folderRounds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _folderCursors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Random (true) or sequential, by folder, for the folders a stored rule plays in its own mode.
        private readonly Dictionary<string, bool> _ruleModes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private string? _splitterKeywords;
        private Regex _artistSplitter = new Regex("(?!)");

        public RotationRules Rules { get; }

        private RotationEngineService()
        {
            Rules = _db.GetRotationRules() ?? new RotationRules();
        }

        public void CommitTrackPlayed(string folderPath, string trackPath, bool isRandom)
        {
            lock (_lock)
            {
                // A folder rule's playback mode wins over the queued item's.
                if (_ruleModes.TryGetValue(folderPath, out bool ruleRandom)) isRandom = ruleRandom;
                if (!isRandom)
                {
                    _folderCursors[folderPath] = trackPath;
                    return;
                }
                if (!_folderRounds.TryGetValue(folderPath, out var round))
                    _folderRounds[folderPath] = round = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                round.Add(trackPath);
            }
        }

        public void RecordTrackPlayed(TrackItem track)
        {
            if (track == null) return;
            DateTime now = DateTime.UtcNow;
            lock (_lock)
            {
                foreach (var key in TrackKeys(track.FilePath, track.Artist, track.Title)) _trackPlays[key] = now;
                foreach (var artist in SplitArtists(track.Artist)) _artistPlays[artist] = now;
            }
        }

        /// <summary>
        /// The track the folder would play next; nothing is committed. A rule stored for the
        /// folder sets its playback mode and whether subfolders count, and its own separations
        /// when it overrides the global ones; other folders follow the global separation rules.
        /// </summary>
        public async Task<TrackItem?> PeekNextTrackFromFolderAsync(string folderPath, bool shuffle)
        {
            string key = Path.TrimEndingDirectorySeparator(folderPath);
            var rule = (await _db.GetFolderSeparationRulesAsync())
                .LastOrDefault(r => string.Equals(Path.TrimEndingDirectorySeparator(r.FolderPath), key, StringComparison.OrdinalIgnoreCase));
            if (rule == null)
            {
                lock (_lock) _ruleModes.Remove(folderPath);
                return await PickFromFolderAsync(folderPath, shuffle, Rules.TrackSeparationMinutes, Rules.ArtistSeparationMinutes);
            }
            bool random = rule.PlaybackMode == DeckPlaybackMode.Random;
            lock (_lock) _ruleModes[folderPath] = random;
            return await PickFromFolderAsync(folderPath, random,
                rule.OverrideGlobalRules ? rule.TrackSeparationMinutes : Rules.TrackSeparationMinutes,
                rule.OverrideGlobalRules ? rule.ArtistSeparationMinutes : Rules.ArtistSeparationMinutes, rule.IncludeSubfolders);
        }

        /// <summary>
        /// Next track of a folder (subfolders included unless told otherwise), not committed.
        /// Sequential folders go on after the last file played; random ones pick among the files
        /// not yet played this round that keep the given track and artist separation (a folder's
        /// own rule may pass its own).
        /// </summary>
        private async Task<TrackItem?> PickFromFolderAsync(string folderPath, bool shuffle, int trackSeparationMinutes, int artistSeparationMinutes, bool includeSubfolders = true)
        {
            var files = GetAudioFiles(folderPath, includeSubfolders);
            if (files.Count == 0) return null;
            var library = await _db.GetTracksMapByFolderAsync(folderPath);

            string? pick;
            if (!shuffle)
            {
                string? last;
                lock (_lock) _folderCursors.TryGetValue(folderPath, out last);
                int at = last == null ? -1 : files.FindIndex(f => string.Equals(f, last, StringComparison.OrdinalIgnoreCase));
                pick = files[(at + 1) % files.Count];
            }
            else
            {
                List<string> fresh;
                lock (_lock)
                {
                    _folderRounds.TryGetValue(folderPath, out var round);
                    fresh = files.Where(f => round == null || !round.Contains(f)).ToList();
                    if (fresh.Count == 0)
                    {
                        round!.Clear();
                        fresh = files;
                    }
                }
                pick = PickSeparated(fresh, library, trackSeparationMinutes, artistSeparationMinutes);
            }
            return pick == null ? null : LoadTrack(pick, library);
        }

        /// <summary>
        /// Appends one Auto DJ track from the watched folders to the queue; false when there is
        /// nothing to pick.
        /// </summary>
        public async Task<bool> GenerateAndInjectAutoDjTrackAsync()
        {
            var files = new List<string>();
            var library = new Dictionary<string, TrackItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in await _db.GetAllWatchedFoldersAsync())
            {
                files.AddRange(GetAudioFiles(folder.FolderPath));
                foreach (var row in await _db.GetTracksMapByFolderAsync(folder.FolderPath)) library[row.Key] = row.Value;
            }

            string? pick = PickSeparated(files.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), library, Rules.TrackSeparationMinutes, Rules.ArtistSeparationMinutes);
            if (pick == null) return false;

            var track = LoadTrack(pick, library);
            var item = new PlaylistItem
            {
                ItemType = PlaylistItemType.Track,
                TargetPath = track.FilePath,
                Title = track.Title,
                Artist = track.Artist,
                DurationMs = track.DurationMs,
                IsAutoDjGenerated = true
            };
            var playlist = PlaylistManagerService.Instance;
            playlist.RunOnUi(() => playlist.Queue.Add(item));
            playlist.NotifyQueueModified();
            return true;
        }

        internal static List<string> GetAudioFiles(string folderPath, bool includeSubfolders = true)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return new List<string>();
            return Directory.EnumerateFiles(folderPath, "*", new EnumerationOptions { RecurseSubdirectories = includeSubfolders })
                .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A random file whose track and artists were not heard within the separation times; what
        /// is on air or queued counts as heard now. With none left, the contingency fallback takes
        /// the one heard longest ago.
        /// </summary>
        private string? PickSeparated(List<string> files, Dictionary<string, TrackItem> library, int trackSeparationMinutes, int artistSeparationMinutes)
        {
            if (files.Count == 0) return null;
            var queuedTracks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queuedArtists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Where each path was last queued: the fallback takes the one queued least recently.
            var queuedAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int position = 0;
            foreach (var item in PlaylistManagerService.Instance.Snapshot().Where(i => i.PlayState != ItemPlayState.Played))
            {
                var folderTrack = PlaylistManagerService.IsFolder(item) ? item.PreparedNextTrack ?? item.CurrentTrack : null;
                string path = folderTrack?.FilePath ?? item.TargetPath, artist = folderTrack?.Artist ?? item.Artist, title = folderTrack?.Title ?? item.Title;
                queuedTracks.UnionWith(TrackKeys(path, artist, title));
                queuedArtists.UnionWith(SplitArtists(artist));
                queuedAt[path] = position++;
            }

            DateTime now = DateTime.UtcNow;
            var heardTracks = new HashSet<string>(queuedTracks, StringComparer.OrdinalIgnoreCase);
            var heardArtists = new HashSet<string>(queuedArtists, StringComparer.OrdinalIgnoreCase);
            var lastPlays = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            lock (_lock)
            {
                heardTracks.UnionWith(_trackPlays.Where(p => now - p.Value < TimeSpan.FromMinutes(trackSeparationMinutes)).Select(p => p.Key));
                heardArtists.UnionWith(_artistPlays.Where(p => now - p.Value < TimeSpan.FromMinutes(artistSeparationMinutes)).Select(p => p.Key));
                foreach (var f in files) lastPlays[f] = _trackPlays.TryGetValue(f, out var at) ? at : DateTime.MinValue;
            }

            var candidates = files.Select(f =>
            {
                var row = library.TryGetValue(f, out var t) && !string.IsNullOrWhiteSpace(t.Artist) ? (t.Artist, t.Title, t.DurationMs) : AudioMetadataHelper.ReadAudioMetadata(f);
                return (Path: f, Keys: TrackKeys(f, row.Artist, row.Title), Artists: SplitArtists(row.Artist));
            }).ToList();
            var allowed = candidates.Where(c => !c.Keys.Any(heardTracks.Contains) && !c.Artists.Any(heardArtists.Contains)).ToList();
            if (allowed.Count > 0) return allowed[Random.Shared.Next(allowed.Count)].Path;
            if (!Rules.EnableContingencyFallback) return null;

            return candidates.OrderBy(c => c.Keys.Any(queuedTracks.Contains)).ThenBy(c => lastPlays[c.Path])
                .ThenBy(c => queuedAt.GetValueOrDefault(c.Path, -1)).First().Path;
        }

        private static TrackItem LoadTrack(string path, Dictionary<string, TrackItem> library)
        {
            if (library.TryGetValue(path, out var row))
            {
                if (row.DurationMs <= 0) row.DurationMs = AudioMetadataHelper.GetAudioDurationMs(path);
                return row;
            }
            var meta = AudioMetadataHelper.ReadAudioMetadata(path);
            return new TrackItem { FilePath = path, FileName = Path.GetFileName(path), Artist = meta.Artist, Title = meta.Title, DurationMs = meta.DurationMs };
        }

        private static string[] TrackKeys(string path, string artist, string title)
        {
            string signature = NormalizeSongSignature(artist, title, path);
            return new[] { path ?? string.Empty, signature }.Where(k => k.Length > 0).ToArray();
        }

        /// <summary>
        /// The single artists of a credit, split at the multi-artist keywords ("A feat. B" gives
        /// "a" and "b"); only the first with UseOnlyPrimaryArtist.
        /// </summary>
        private string[] SplitArtists(string artist)
        {
            if (string.IsNullOrWhiteSpace(artist)) return Array.Empty<string>();
            string keywords = Rules.MultiArtistKeywords ?? string.Empty;
            if (keywords != _splitterKeywords)
            {
                var parts = keywords.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(k => char.IsLetterOrDigit(k[0]) ? @"\s+" + Regex.Escape(k) + @"\s+" : @"\s*" + Regex.Escape(k) + @"\s*");
                _artistSplitter = new Regex(parts.Any() ? string.Join("|", parts) : "(?!)", RegexOptions.IgnoreCase);
                _splitterKeywords = keywords;
            }
            var names = _artistSplitter.Split(artist).Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0);
            return (Rules.UseOnlyPrimaryArtist ? names.Take(1) : names).ToArray();
        }

        /// <summary>
        /// "artist|title" in lower case without accents, featuring credits or punctuation, so two
        /// copies of one song give the same key. Empty tags are taken from the file name.
        /// </summary>
        public static string NormalizeSongSignature(string artist, string title, string filePath)
        {
            var resolved = TagCleanerService.CleanSongMetadata(artist, title, Path.GetFileNameWithoutExtension(filePath ?? string.Empty));
            string a = Fold(FeaturingPart.Replace(TagCleanerService.CleanText(resolved.Artist), string.Empty));
            string t = Fold(FeaturingPart.Replace(TagCleanerService.CleanText(resolved.Title), string.Empty));
            if (a.Length == 0 && t.Length == 0) return string.Empty;
            return a + "|" + t;
        }

        private static string Fold(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            return sb.ToString().Trim();
        }
    }
}
