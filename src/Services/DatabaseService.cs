/*
 * Persists the station's data in one SQLite file and maps rows to model objects by reflection.
 * Every public member passes a lambda to Run. Run opens the connection and creates the schema on
 * first use, then executes the lambda under a single lock, so statements from different threads
 * never interleave. The async variants only move that blocking work to the thread pool.
 * Column-list constants serve the schema, INSERT parameters and property lookup at once. ToDb and
 * Query convert DateTime to UTC ticks and enums to integers, and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using alreTia.Models;
using Microsoft.Data.Sqlite;

namespace alreTia.Services
{
    /// <summary>
    /// The station's SQLite database (LocalApplicationData/alreTia/alreTia.db): library, play
    /// history, commercial traffic, saved streams, AutoDJ folders, encoders and settings rows.
    /// One connection, opened on first use and used under a lock; async members run on the
    /// thread pool. Dates are stored as UTC ticks.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Lazy creates exactly one instance even when it is first touched from several threads.
        /// </summary>
        private static readonly Lazy<DatabaseService> _instance = new Lazy<DatabaseService>(() => new DatabaseService());
        public static DatabaseService Instance => _instance.Value;

        /// <summary>
        /// Each name here becomes a column, a $parameter and a property AddFields requires on
        /// TrackItem. CREATE TABLE IF NOT EXISTS will not add a new name to an existing database
        /// file.
        /// </summary>
        private const string TrackCols = "FilePath, FileName, FileHash, Artist, Title, Album, Genre, Year, DurationMs, Bitrate, SampleRate, Channels, DateAddedUtc, CoverArtUrl";
        // Cue points and the leveller's playback gain.
        private const string CueCols = "CueInMs, IntroMs, NextMs, CueOutMs, GainDb";
        /// <summary>
        /// History rows copy artist, title, path and duration at play time, so they keep their text
        /// after the library row is edited or deleted.
        /// </summary>
        private const string HistoryCols = "TrackId, PlayedAtUtc, Category, Artist, Title, FilePath, DurationMs, CoverPath";
        private const string SpotCols = "ClientName, CampaignTitle, CategoryRubro, FilePath, DurationMs, StartDateUtc, EndDateUtc, DaysMask, Priority, IsActive";
        private const string BlockCols = "Name, MinuteOffset, TriggerTime, DaysMask, IsActive, BlockType, Behavior, FadeOutMs, MaxDurationSeconds, TargetPlaylistPath, ReplaceCurrentPlaylist, MusicalClockDefinitionJson";
        private const string AssignmentCols = "BlockId, SpotId, OrderIndex, FixedPosition, ItemType, CustomTitle";
        private const string ProofCols = "SpotId, ClientName, CampaignTitle, CategoryRubro, FilePath, PlayedDate, PlayedTime, DurationMsExpected, DurationMsPlayed, Status, BlockName, OperatorUser";
        private const string FolderRuleCols = "FolderPath, IncludeSubfolders, Priority, PlaybackMode, OverrideGlobalRules, TrackSeparationMinutes, ArtistSeparationMinutes";

        /// <summary>
        /// Columns have no declared types, so SQLite keeps each value with the type it was bound
        /// as. Query converts values back through the property types.
        /// </summary>
        private const string Schema = $@"
CREATE TABLE IF NOT EXISTS Tracks (Id INTEGER PRIMARY KEY, {TrackCols}, {CueCols}, WaveformPeaks, UNIQUE (FilePath));
CREATE INDEX IF NOT EXISTS IX_Tracks_FileHash ON Tracks (FileHash);
CREATE TABLE IF NOT EXISTS PlayHistory (Id INTEGER PRIMARY KEY, {HistoryCols});
CREATE INDEX IF NOT EXISTS IX_PlayHistory_PlayedAtUtc ON PlayHistory (PlayedAtUtc);
CREATE INDEX IF NOT EXISTS IX_PlayHistory_TrackId ON PlayHistory (TrackId);
CREATE TABLE IF NOT EXISTS StreamStations (Id INTEGER PRIMARY KEY, Name, StreamUrl UNIQUE, Genre, DurationSec, ReadMetadata, CustomName, DateAddedUtc);
CREATE TABLE IF NOT EXISTS CommercialSpots (Id INTEGER PRIMARY KEY, {SpotCols});
CREATE TABLE IF NOT EXISTS CommercialBlocks (Id INTEGER PRIMARY KEY, {BlockCols});
CREATE TABLE IF NOT EXISTS BlockAssignments (Id INTEGER PRIMARY KEY, {AssignmentCols});
CREATE TABLE IF NOT EXISTS ProofOfPlay (Id INTEGER PRIMARY KEY, {ProofCols});
CREATE TABLE IF NOT EXISTS WatchedFolders (FolderPath PRIMARY KEY, Mode, Priority);
CREATE TABLE IF NOT EXISTS FolderSeparationRules (Id INTEGER PRIMARY KEY, {FolderRuleCols});
CREATE TABLE IF NOT EXISTS StreamingEncoders (Id PRIMARY KEY, Json);
CREATE TABLE IF NOT EXISTS Settings (Key PRIMARY KEY, Json);";

        // Files under the folder $prefix (ending in a separator); direct children only unless $subs.
        private const string InFolder = "substr(FilePath, 1, length($prefix)) = $prefix COLLATE NOCASE AND ($subs OR instr(substr(FilePath, length($prefix) + 1), $sep) = 0)";
        /// <summary>
        /// An empty $q matches every row. Otherwise it is a case-folded substring search over
        /// artist, title and file name joined by spaces.
        /// </summary>
        private const string MatchesQuery = "($q = '' OR instr(lower(Artist || ' ' || Title || ' ' || FileName), lower($q)) > 0)";

        /// <summary>
        /// Guards both the lazy creation of the connection and every use of it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Stays null until the first Run succeeds in opening the file.
        /// </summary>
        private SqliteConnection? _connection;

        private DatabaseService() { }

        // ---------------------------------------------------------------- tracks

        public Task<List<TrackItem>> SearchTracksAsync(string query, int limit) => RunAsync(c =>
            Query<TrackItem>(Cmd(c, $"SELECT Id, {TrackCols}, {CueCols} FROM Tracks WHERE {MatchesQuery} ORDER BY Id LIMIT $limit",
                ("$q", query ?? ""), ("$limit", limit))));

        /// <summary>
        /// Library rows of the given artist, title and genre (case-insensitive); an empty value
        /// matches every row.
        /// </summary>
        public Task<List<TrackItem>> GetAllTracksAsync(string artist, string title, string genre, int limit) => RunAsync(c =>
            Query<TrackItem>(Cmd(c, $@"SELECT Id, {TrackCols}, {CueCols} FROM Tracks
                WHERE ($artist = '' OR Artist = $artist COLLATE NOCASE) AND ($title = '' OR Title = $title COLLATE NOCASE) AND ($genre = '' OR Genre = $genre COLLATE NOCASE)
                ORDER BY Id LIMIT $limit",
                ("$artist", artist ?? ""), ("$title", title ?? ""), ("$genre", genre ?? ""), ("$limit", limit))));

        /// <summary>
        /// The path comparison here is exact and case-sensitive, unlike the NOCASE folder filter.
        /// </summary>
        public Task<TrackItem?> GetTrackByPathAsync(string filePath) => RunAsync(c =>
            Query<TrackItem>(Cmd(c, $"SELECT Id, {TrackCols}, {CueCols} FROM Tracks WHERE FilePath = $p", ("$p", filePath))).FirstOrDefault());

        /// <summary>
        /// Every library track under the folder, subfolders included, keyed by full path.
        /// </summary>
        public Task<Dictionary<string, TrackItem>> GetTracksMapByFolderAsync(string folderPath) => RunAsync(c =>
        {
            // Keys ignore case to match the NOCASE folder filter. A later row whose path differs
            // only in case overwrites an earlier one.
            var map = new Dictionary<string, TrackItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in Query<TrackItem>(Cmd(c, $"SELECT Id, {TrackCols}, {CueCols} FROM Tracks WHERE {InFolder}", FolderArgs(folderPath, true))))
                map[t.FilePath] = t;
            return map;
        });

        /// <summary>
        /// Inserts the track, or updates the row with the same FilePath; blank or zero values keep
        /// what is stored, and cue points, peaks and DateAddedUtc are left as they are. Sets Id.
        /// </summary>
        public Task UpsertTrackAsync(TrackItem track) => RunAsync(c => UpsertByPath(c, track));

        /// <summary>
        /// Indexer upsert keyed by the quick hash: the row holding the same audio is updated (and
        /// follows the file if it was moved or renamed). Returns null when that audio is already
        /// indexed under another file that still exists.
        /// </summary>
        public TrackItem? UpsertTrack(TrackItem track) => Run(c =>
        {
            // These are the rows already holding the same audio hash. FileHash is indexed for this
            // lookup.
            var holders = Query<TrackItem>(Cmd(c, "SELECT Id, FilePath FROM Tracks WHERE FileHash = $h", ("$h", track.FileHash)));
            // Only when the hash is held under other paths. If this path already holds it, the
            // plain upsert below is enough.
            if (holders.Count > 0 && !holders.Any(t => t.FilePath == track.FilePath))
            {
                // A holder file still on disk means this file is a duplicate copy, and it is not
                // indexed.
                if (holders.Any(t => File.Exists(t.FilePath)))
                    return null;
                // The file was moved. Any row already at the new path is deleted first so FilePath
                // stays unique. The first holder's row then takes the new path and keeps its Id,
                // cues, gain and history links.
                Exec(c, "DELETE FROM Tracks WHERE FilePath = $p; UPDATE Tracks SET FilePath = $p WHERE Id = $id", ("$p", track.FilePath), ("$id", holders[0].Id));
            }
            // Updates the row now found at this path, or inserts a new one for audio never seen
            // before.
            UpsertByPath(c, track);
            return track;
        });

        public Task DeleteTrackByPathAsync(string filePath) => RunAsync(c => Exec(c, "DELETE FROM Tracks WHERE FilePath = $p", ("$p", filePath)));

        public Task DeleteTrackByIdAsync(long id) => RunAsync(c => Exec(c, "DELETE FROM Tracks WHERE Id = $id", ("$id", id)));

        /// <summary>
        /// Logs a play in the history (now, UTC). The library row found by id or path supplies the
        /// track id and the category (its genre; "Music" without one).
        /// </summary>
        public Task MarkTrackPlayedAsync(long trackId, string filePath, string artist, string title, double durationMs) => RunAsync(c =>
        {
            // The row can be found by id or by path. If neither matches, the given id is logged
            // and the category falls back to "Music".
            var lib = Query<TrackItem>(Cmd(c, "SELECT Id, Genre FROM Tracks WHERE Id = $id OR FilePath = $p", ("$id", trackId), ("$p", filePath))).FirstOrDefault();
            Insert(c, "PlayHistory", HistoryCols, 0, new SongPlayHistoryRecord
            {
                TrackId = lib?.Id ?? trackId,
                PlayedAtUtc = DateTime.UtcNow,
                Category = string.IsNullOrWhiteSpace(lib?.Genre) ? "Music" : lib.Genre,
                Artist = artist,
                Title = title,
                FilePath = filePath,
                DurationMs = durationMs
            });
        });

        /// <summary>
        /// OR REPLACE means that if newPath already belongs to a different row, that row is deleted
        /// to keep FilePath unique. Null strings are stored as empty text.
        /// </summary>
        public Task UpdateTrackIdentificationAsync(long trackId, string oldPath, string newPath, string artist, string title, string album, string coverUrl) => RunAsync(c =>
            Exec(c, "UPDATE OR REPLACE Tracks SET FilePath = $new, FileName = $name, Artist = $artist, Title = $title, Album = $album, CoverArtUrl = $cover WHERE Id = $id OR FilePath = $old",
                ("$new", newPath), ("$name", Path.GetFileName(newPath)), ("$artist", artist ?? ""), ("$title", title ?? ""), ("$album", album ?? ""),
                ("$cover", coverUrl ?? ""), ("$id", trackId), ("$old", oldPath)));

        /// <summary>
        /// All four cue points and the peaks are overwritten; a null peaks array stores NULL.
        /// </summary>
        public Task UpdateTrackCuePointsAsync(long trackId, string filePath, CuePoints cues, byte[]? peaks) => RunAsync(c =>
            Exec(c, "UPDATE Tracks SET CueInMs = $in, IntroMs = $intro, NextMs = $next, CueOutMs = $out, WaveformPeaks = $peaks WHERE Id = $id OR FilePath = $p",
                ("$in", cues.CueInMs), ("$intro", cues.IntroMs), ("$next", cues.NextMs), ("$out", cues.CueOutMs), ("$peaks", peaks), ("$id", trackId), ("$p", filePath)));

        /// <summary>
        /// Stores the playback gain of the library row with the id or path; false when there is none.
        /// </summary>
        public Task<bool> UpdateTrackGainAsync(long trackId, string filePath, double gainDb) => RunAsync(c =>
        {
            // ExecuteNonQuery returns the number of changed rows, which is 0 when neither id nor
            // path matches.
            using var cmd = Cmd(c, "UPDATE Tracks SET GainDb = $gain WHERE Id = $id OR FilePath = $p", ("$gain", gainDb), ("$id", trackId), ("$p", filePath));
            return cmd.ExecuteNonQuery() > 0;
        });

        public Task<byte[]?> GetWaveformPeaksAsync(long trackId, string filePath) => RunAsync(c =>
        {
            using var cmd = Cmd(c, "SELECT WaveformPeaks FROM Tracks WHERE Id = $id OR FilePath = $p", ("$id", trackId), ("$p", filePath));
            // Returns null when no row matches or the column holds no blob.
            return cmd.ExecuteScalar() as byte[];
        });

        // ---------------------------------------------------------------- saved internet streams

        public Task<List<TrackItem>> GetStreamStationsAsync() => RunAsync(c =>
            Query<SavedStreamItem>(Cmd(c, "SELECT * FROM StreamStations ORDER BY Id")).Select(s => s.ToTrackItem()).ToList());

        /// <summary>
        /// Saves the station (a station with the same URL is replaced); sets Id.
        /// </summary>
        public Task SaveStreamStationAsync(SavedStreamItem station) => RunAsync(c =>
            station.Id = Insert(c, "StreamStations", "Name, StreamUrl, Genre, DurationSec, ReadMetadata, CustomName, DateAddedUtc", station.Id, station));

        public Task DeleteStreamStationAsync(string streamUrl) => RunAsync(c => Exec(c, "DELETE FROM StreamStations WHERE StreamUrl = $u", ("$u", streamUrl)));

        // ---------------------------------------------------------------- station branding

        public StationBranding GetStationBranding() => Run(c => GetSetting<StationBranding>(c, "StationBranding")) ?? new StationBranding();

        public void SaveStationBranding(StationBranding branding) => Run(c => SaveSetting(c, "StationBranding", branding));

        // ---------------------------------------------------------------- commercial traffic

        public Task<List<CommercialBlock>> GetAllCommercialBlocksAsync() => RunAsync(c => Query<CommercialBlock>(Cmd(c, "SELECT * FROM CommercialBlocks ORDER BY Id")));

        public Task<CommercialBlock?> GetCommercialBlockByIdAsync(long id) => RunAsync(c =>
            Query<CommercialBlock>(Cmd(c, "SELECT * FROM CommercialBlocks WHERE Id = $id", ("$id", id))).FirstOrDefault());

        public Task<CommercialBlock> UpsertCommercialBlockAsync(CommercialBlock block) => RunAsync(c =>
        {
            // Id 0 inserts a new row. A positive Id replaces that row, with all its columns
            // rewritten.
            block.Id = Insert(c, "CommercialBlocks", BlockCols, block.Id, block);
            return block;
        });

        /// <summary>
        /// Deletes the block and its assignments.
        /// </summary>
        public Task DeleteCommercialBlockAsync(long id) => RunAsync(c =>
            Exec(c, "DELETE FROM BlockAssignments WHERE BlockId = $id; DELETE FROM CommercialBlocks WHERE Id = $id", ("$id", id)));

        public Task<List<CommercialSpot>> GetAllCommercialSpotsAsync() => RunAsync(c => Query<CommercialSpot>(Cmd(c, "SELECT * FROM CommercialSpots ORDER BY Id")));

        public Task<CommercialSpot> UpsertCommercialSpotAsync(CommercialSpot spot) => RunAsync(c =>
        {
            spot.Id = Insert(c, "CommercialSpots", SpotCols, spot.Id, spot);
            return spot;
        });

        /// <summary>
        /// Deletes the spot and takes it out of every block.
        /// </summary>
        public Task DeleteCommercialSpotAsync(long id) => RunAsync(c =>
            Exec(c, "DELETE FROM BlockAssignments WHERE SpotId = $id AND ItemType = 'Spot'; DELETE FROM CommercialSpots WHERE Id = $id", ("$id", id)));

        /// <summary>
        /// The block's assignments in OrderIndex order, each with its spot (null when the
        /// assignment has none, e.g. a time announcement).
        /// </summary>
        public Task<List<CommercialBlockAssignment>> GetBlockAssignmentsAsync(long blockId) => RunAsync(c =>
        {
            // Ordering by Id after OrderIndex keeps insertion order among equal indexes.
            var list = Query<CommercialBlockAssignment>(Cmd(c, "SELECT * FROM BlockAssignments WHERE BlockId = $b ORDER BY OrderIndex, Id", ("$b", blockId)));
            // One query fetches every spot the block references. An assignment with no match gets
            // the sentinel spot, or null.
            var spots = Query<CommercialSpot>(Cmd(c, "SELECT * FROM CommercialSpots WHERE Id IN (SELECT SpotId FROM BlockAssignments WHERE BlockId = $b)", ("$b", blockId)))
                .ToDictionary(s => s.Id);
            // Sets each assignment's Spot from its SpotId before the list is returned.
            foreach (var a in list)
                a.Spot = spots.GetValueOrDefault(a.SpotId) ?? SystemSpot(a);
            return list;
        });

        /// <summary>
        /// Time announcements and jingles placed in a block have no spot row: they get the sentinel
        /// spot the traffic service plays them by, valid every day.
        /// </summary>
        private static CommercialSpot? SystemSpot(CommercialBlockAssignment a)
        {
            // Only these two item types have sentinel paths; any other type without a spot row
            // gets no spot.
            string? path = a.ItemType == "TimeAnnouncement" ? "[TIME_ANNOUNCEMENT]" : a.ItemType == "Jingle" ? "[JINGLE_SWEEPER]" : null;
            return path == null ? null : new CommercialSpot
            {
                FilePath = path,
                CampaignTitle = a.CustomTitle,
                StartDateUtc = DateTime.MinValue,
                EndDateUtc = DateTime.MaxValue
            };
        }

        /// <summary>
        /// Replaces the block's whole assignment list.
        /// </summary>
        public Task SaveBlockAssignmentsAsync(long blockId, List<CommercialBlockAssignment> assignments) => RunAsync(c =>
        {
            // The old rows are deleted and each item is re-inserted with Id 0, so every assignment
            // receives a new Id.
            Exec(c, "DELETE FROM BlockAssignments WHERE BlockId = $b", ("$b", blockId));
            foreach (var a in assignments)
            {
                // BlockId is overwritten, so the list may come from another block.
                a.BlockId = blockId;
                a.Id = Insert(c, "BlockAssignments", AssignmentCols, 0, a);
            }
        });

        /// <summary>
        /// Always inserts a new row. The new Id is stored on the record and returned.
        /// </summary>
        public Task<long> InsertProofOfPlayAsync(CommercialProofOfPlay record) => RunAsync(c => record.Id = Insert(c, "ProofOfPlay", ProofCols, 0, record));

        /// <summary>
        /// Records whose PlayedDate ("yyyy-MM-dd") lies in the range, of one client or all (null),
        /// in insertion order.
        /// </summary>
        public Task<List<CommercialProofOfPlay>> GetProofOfPlayRecordsAsync(string fromDate, string toDate, string? clientName) => RunAsync(c =>
            Query<CommercialProofOfPlay>(Cmd(c, "SELECT * FROM ProofOfPlay WHERE PlayedDate >= $from AND PlayedDate <= $to AND ($client IS NULL OR ClientName = $client) ORDER BY Id",
                ("$from", fromDate), ("$to", toDate), ("$client", clientName))));

        public Task<IEnumerable<string>> GetDistinctClientsAsync() => RunAsync<IEnumerable<string>>(c =>
        {
            var list = new List<string>();
            // Empty client names are left out. BINARY ordering puts uppercase names before
            // lowercase ones.
            using var cmd = Cmd(c, "SELECT DISTINCT ClientName FROM ProofOfPlay WHERE ClientName <> '' ORDER BY ClientName");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        });

        // ---------------------------------------------------------------- music audit

        public Task<MusicAuditTotals> GetMusicAuditSummaryTotalsAsync() => RunAsync(c =>
            Query<MusicAuditTotals>(Cmd(c, "SELECT (SELECT COUNT(*) FROM Tracks) AS Tracks, COUNT(*) AS Plays, ifnull(SUM(DurationMs), 0) / 3600000.0 AS Hours FROM PlayHistory"))[0]);

        /// <summary>
        /// Library tracks with their play counts, most played first. folder is "ALL" or a folder
        /// path; limit 0 = all.
        /// </summary>
        public Task<List<SongPlayStatItem>> GetSongRankingStatsAsync(string filter, int limit, string folder, bool includeSubfolders) => RunAsync(c =>
        {
            // "ALL" becomes an empty prefix with subfolders on, which makes InFolder match every
            // path.
            bool all = folder == "ALL";
            // LIMIT -1 means no limit in SQLite and is used when limit is 0 or negative.
            var args = FolderArgs(all ? "" : folder, includeSubfolders || all).Concat(new (string, object?)[] { ("$q", filter ?? ""), ("$limit", limit > 0 ? limit : -1) }).ToArray();
            // Tracks are filtered first in the subquery, then LEFT JOINed to history. Tracks never
            // played are therefore kept, with PlayCount 0 and a NULL LastPlayedUtc that Query
            // skips.
            return Query<SongPlayStatItem>(Cmd(c, $@"SELECT t.Id AS TrackId, t.FilePath, t.Artist, t.Title, t.DurationMs, COUNT(h.Id) AS PlayCount, MAX(h.PlayedAtUtc) AS LastPlayedUtc
                FROM (SELECT Id, FilePath, Artist, Title, DurationMs FROM Tracks WHERE {MatchesQuery} AND {InFolder}) t
                LEFT JOIN PlayHistory h ON h.TrackId = t.Id
                GROUP BY t.Id ORDER BY PlayCount DESC, t.Title LIMIT $limit", args));
        });

        /// <summary>
        /// History rows played between the UTC bounds (inclusive), newest first, optionally
        /// matching artist, title, path or category.
        /// </summary>
        public Task<List<SongPlayHistoryRecord>> GetMusicPlayHistoryRangeAsync(DateTime fromUtc, DateTime toUtc, string filter, int limit) => RunAsync(c =>
            Query<SongPlayHistoryRecord>(Cmd(c, @"SELECT * FROM PlayHistory WHERE PlayedAtUtc BETWEEN $from AND $to
                AND ($q = '' OR instr(lower(Artist || ' ' || Title || ' ' || FilePath || ' ' || Category), lower($q)) > 0)
                ORDER BY PlayedAtUtc DESC LIMIT $limit",
                ("$from", fromUtc), ("$to", toUtc), ("$q", filter ?? ""), ("$limit", limit > 0 ? limit : -1))));

        /// <summary>
        /// A null cover path is stored as empty text.
        /// </summary>
        public Task UpdatePlayHistoryCoverAsync(long historyId, string coverPath) => RunAsync(c =>
            Exec(c, "UPDATE PlayHistory SET CoverPath = $cover WHERE Id = $id", ("$cover", coverPath ?? ""), ("$id", historyId)));

        // ---------------------------------------------------------------- AutoDJ / rotation

        public Task<IEnumerable<WatchedFolderInfo>> GetAllWatchedFoldersAsync() => RunAsync<IEnumerable<WatchedFolderInfo>>(c =>
        {
            // rowid order follows insertion. Re-adding a folder with INSERT OR REPLACE gives it a
            // new rowid, which moves it to the end.
            var list = Query<WatchedFolderInfo>(Cmd(c, "SELECT FolderPath FROM WatchedFolders ORDER BY rowid"));
            // The name is the last path segment with any trailing separator trimmed. A root has no
            // segment, so the full path is used instead.
            foreach (var f in list)
                f.FolderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(f.FolderPath)) is { Length: > 0 } name ? name : f.FolderPath;
            return list;
        });

        public Task AddWatchedFolderAsync(string folderPath, string mode, int priority) => RunAsync(c =>
            Exec(c, "INSERT OR REPLACE INTO WatchedFolders (FolderPath, Mode, Priority) VALUES ($p, $mode, $prio)", ("$p", folderPath), ("$mode", mode), ("$prio", priority)));

        public Task RemoveWatchedFolderAsync(string folderPath) => RunAsync(c => Exec(c, "DELETE FROM WatchedFolders WHERE FolderPath = $p", ("$p", folderPath)));

        public Task<List<FolderSeparationRule>> GetFolderSeparationRulesAsync() => RunAsync(c =>
            Query<FolderSeparationRule>(Cmd(c, "SELECT * FROM FolderSeparationRules ORDER BY Id")));

        public Task<FolderSeparationRule> SaveFolderSeparationRuleAsync(FolderSeparationRule rule) => RunAsync(c =>
        {
            // Same id rule as the other upserts: 0 inserts and a positive Id replaces.
            rule.Id = Insert(c, "FolderSeparationRules", FolderRuleCols, rule.Id, rule);
            return rule;
        });

        public Task DeleteFolderSeparationRuleAsync(long id) => RunAsync(c => Exec(c, "DELETE FROM FolderSeparationRules WHERE Id = $id", ("$id", id)));

        /// <summary>
        /// Returns null when rules were never saved, so callers choose the defaults.
        /// </summary>
        public RotationRules? GetRotationRules() => Run(c => GetSetting<RotationRules>(c, "RotationRules"));

        public Task SaveRotationRulesAsync(RotationRules rules) => RunAsync(c => SaveSetting(c, "RotationRules", rules));

        // ---------------------------------------------------------------- streaming encoders

        public List<StreamingEncoderItem> GetStreamingEncoders() => Run(c =>
        {
            var list = new List<StreamingEncoderItem>();
            // Each encoder is stored whole as JSON. rowid keeps the order in which encoders were
            // first added.
            using var cmd = Cmd(c, "SELECT Json FROM StreamingEncoders ORDER BY rowid");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(JsonSerializer.Deserialize<StreamingEncoderItem>(r.GetString(0))!);
            return list;
        });

        /// <summary>
        /// Upsert by Id: an existing encoder keeps its row and position, and only its JSON changes.
        /// </summary>
        public void SaveStreamingEncoder(StreamingEncoderItem encoder) => Run(c =>
            Exec(c, "INSERT INTO StreamingEncoders (Id, Json) VALUES ($id, $json) ON CONFLICT (Id) DO UPDATE SET Json = excluded.Json",
                ("$id", encoder.Id), ("$json", JsonSerializer.Serialize(encoder))));

        public void DeleteStreamingEncoder(string encoderId) => Run(c => Exec(c, "DELETE FROM StreamingEncoders WHERE Id = $id", ("$id", encoderId)));

        // ---------------------------------------------------------------- plumbing

        private T Run<T>(Func<SqliteConnection, T> work)
        {
            // Opening and all statements share one lock, so the connection is used by one thread
            // at a time.
            lock (_lock)
            {
                if (_connection == null)
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia");
                    Directory.CreateDirectory(dir);
                    var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dir, "alreTia.db") }.ToString());
                    conn.Open();
                    // WAL mode and the whole schema script run the first time each process opens
                    // the file. IF NOT EXISTS makes repeated runs harmless.
                    Exec(conn, "PRAGMA journal_mode = WAL;" + Schema);
                    // The field is assigned only after setup succeeds, so a failure leaves it null
                    // and the next call tries again.
                    _connection = conn;
                }
                return work(_connection);
            }
        }

        private void Run(Action<SqliteConnection> work) => Run(c => { work(c); return 0; });

        /// <summary>
        /// Moves the locked, blocking work off the caller's thread. Callers still wait on the same
        /// lock.
        /// </summary>
        private Task<T> RunAsync<T>(Func<SqliteConnection, T> work) => Task.Run(() => Run(work));

        private Task RunAsync(Action<SqliteConnection> work) => Task.Run(() => Run(work));

        private static void UpsertByPath(SqliteConnection c, TrackItem track)
        {
            // Updates every track column except the key and the insert date.
            // coalesce(nullif(nullif(new, ''), 0), old) keeps the stored value when the incoming
            // one is empty text or zero. Example: a rescan with Bitrate 0 and Title "Song" changes
            // Title and keeps Bitrate. Cue and gain columns are not in TrackCols and are never
            // touched here.
            string updates = string.Join(", ", Cols(TrackCols).Where(col => col != "FilePath" && col != "DateAddedUtc")
                .Select(col => $"{col} = coalesce(nullif(nullif(excluded.{col}, ''), 0), {col})"));
            // RETURNING Id yields the row's Id on both insert and update.
            using var cmd = Cmd(c, $"INSERT INTO Tracks ({TrackCols}) VALUES ({Params(TrackCols)}) ON CONFLICT (FilePath) DO UPDATE SET {updates} RETURNING Id");
            AddFields(cmd, track, TrackCols);
            track.Id = (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Inserts the item's columns, replacing the row with the given id when id > 0; returns
        /// the row id.
        /// </summary>
        private static long Insert(SqliteConnection c, string table, string cols, long id, object item)
        {
            // A null $Id lets SQLite assign a new rowid. With a positive id the old row is deleted
            // and re-inserted, so any column not in cols loses its value.
            using var cmd = Cmd(c, $"INSERT OR REPLACE INTO {table} (Id, {cols}) VALUES ($Id, {Params(cols)}) RETURNING Id", ("$Id", id > 0 ? id : null));
            AddFields(cmd, item, cols);
            return (long)cmd.ExecuteScalar()!;
        }

        private static T? GetSetting<T>(SqliteConnection c, string key) where T : class
        {
            using var cmd = Cmd(c, "SELECT Json FROM Settings WHERE Key = $k", ("$k", key));
            // A missing key gives null; otherwise the stored JSON is deserialized as T.
            return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<T>(json) : null;
        }

        /// <summary>
        /// Serializing by runtime type keeps the properties of a derived object.
        /// </summary>
        private static void SaveSetting(SqliteConnection c, string key, object value) =>
            Exec(c, "INSERT INTO Settings (Key, Json) VALUES ($k, $json) ON CONFLICT (Key) DO UPDATE SET Json = excluded.Json",
                ("$k", key), ("$json", JsonSerializer.Serialize(value, value.GetType())));

        /// <summary>
        /// The trailing separator stops folder "Music" from matching files in "Music2". An empty
        /// folder stays empty and matches everything.
        /// </summary>
        private static (string, object?)[] FolderArgs(string folder, bool includeSubfolders) => new (string, object?)[]
        {
            ("$prefix", folder == "" || Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar),
            ("$subs", includeSubfolders),
            ("$sep", Path.DirectorySeparatorChar.ToString())
        };

        /// <summary>
        /// Splits on ", ", so the column constants must keep exactly that separator.
        /// </summary>
        private static string[] Cols(string cols) => cols.Split(", ");

        private static string Params(string cols) => string.Join(", ", Cols(cols).Select(col => "$" + col));

        /// <summary>
        /// Every argument goes through ToDb, so DateTime and enum values are bound the same way
        /// everywhere. The caller disposes the command.
        /// </summary>
        private static SqliteCommand Cmd(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in args)
                cmd.Parameters.AddWithValue(name, ToDb(value));
            return cmd;
        }

        private static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
        {
            using var cmd = Cmd(c, sql, args);
            cmd.ExecuteNonQuery();
        }

        private static void AddFields(SqliteCommand cmd, object item, string cols)
        {
            foreach (var col in Cols(cols))
            {
                var p = item.GetType().GetProperty(col)!;
                // The item must have a property named like each column, or GetProperty returns
                // null and the access throws. Null strings are bound as empty text and other nulls
                // as NULL.
                cmd.Parameters.AddWithValue("$" + col, ToDb(p.GetValue(item) ?? (p.PropertyType == typeof(string) ? "" : null)));
            }
        }

        /// <summary>
        /// Local times are converted to UTC before taking ticks. Utc and Unspecified values keep
        /// their ticks unchanged.
        /// </summary>
        private static object ToDb(object? value) => value switch
        {
            null => DBNull.Value,
            DateTime d => (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).Ticks,
            Enum e => Convert.ToInt32(e),
            _ => value
        };

        /// <summary>
        /// Takes ownership of the command and disposes it. Columns are matched to writable
        /// properties by name; unknown columns and NULL values are skipped, leaving the property's
        /// default.
        /// </summary>
        private static List<T> Query<T>(SqliteCommand command) where T : new()
        {
            var list = new List<T>();
            using var cmd = command;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var item = new T();
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var p = typeof(T).GetProperty(r.GetName(i));
                    if (p == null || !p.CanWrite || r.IsDBNull(i)) continue;
                    var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    object v = r.GetValue(i);
                    // Ticks become a Utc DateTime and integers become enum values. Everything else
                    // goes through Convert.ChangeType with the invariant culture; for example, an
                    // INTEGER 1 becomes true for a bool property.
                    p.SetValue(item, type == typeof(DateTime) ? new DateTime((long)v, DateTimeKind.Utc)
                        : type.IsEnum ? Enum.ToObject(type, Convert.ToInt32(v))
                        : Convert.ChangeType(v, type, CultureInfo.InvariantCulture));
                }
                list.Add(item);
            }
            return list;
        }
    }
}
